using System;

namespace Secret
{
    /// <summary>SecretSchemaFlags.</summary>
    [Flags]
    public enum SchemaFlags : uint
    {
        None = 0,
        DontMatchName = 2
    }
}
