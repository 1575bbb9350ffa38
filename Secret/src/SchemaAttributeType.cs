namespace Secret
{
    /// <summary>The type of one schema attribute's value (SecretSchemaAttributeType).</summary>
    public enum SchemaAttributeType
    {
    }
}
