using System;

namespace Secret
{
    /// <summary>SecretSearchFlags.</summary>
    [Flags]
    public enum SearchFlags : uint
    {
    }
}
