namespace Secret
{
    /// <summary>The schemas libsecret defines itself (SecretSchemaType).</summary>
    public enum SchemaType
    {
    }
}
