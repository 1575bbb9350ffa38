using System;

namespace Secret
{
    /// <summary>SecretSchemaFlags.</summary>
    [Flags]
    public enum SchemaFlags : uint
    {
    }
}
