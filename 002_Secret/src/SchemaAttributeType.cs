namespace Secret
{
    /// <summary>The type of one schema attribute's value (SecretSchemaAttributeType).</summary>
    public enum SchemaAttributeType
    {
        String = 0,
        Integer = 1,
        Boolean = 2
    }
}
