namespace Secret
{
    /// <summary>The schemas libsecret defines itself (SecretSchemaType).</summary>
    public enum SchemaType
    {
        Note = 0,
        CompatNetwork = 1
    }
}
