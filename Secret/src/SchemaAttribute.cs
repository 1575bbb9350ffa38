namespace Secret
{
    /// <summary>One attribute of a schema: its name and value type (SecretSchemaAttribute).</summary>
    public sealed class SchemaAttribute
    {
        public Internal.SchemaAttributeHandle Handle { get; }

        public SchemaAttribute(Internal.SchemaAttributeHandle handle)
        {
            Handle = handle;
        }
    }
}
