namespace Secret
{
    /// <summary>
    /// The name and attributes that a kind of secret is stored under (SecretSchema, a boxed
    /// record). A null schema in the password functions matches on the attributes alone.
    /// </summary>
    public sealed class Schema
    {
        public Internal.SchemaHandle Handle { get; }

        public Schema(Internal.SchemaHandle handle)
        {
            Handle = handle;
        }
    }
}
