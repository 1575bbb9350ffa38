using System;

namespace Secret
{
    /// <summary>SecretSearchFlags.</summary>
    [Flags]
    public enum SearchFlags : uint
    {
        None = 0,
        All = 2,
        Unlock = 4,
        LoadSecrets = 8
    }
}
