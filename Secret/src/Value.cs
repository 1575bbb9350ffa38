namespace Secret
{
    /// <summary>A secret's bytes and content type (SecretValue, a boxed, reference-counted record).</summary>
    public sealed class Value
    {
        public Internal.ValueHandle Handle { get; }

        public Value(Internal.ValueHandle handle)
        {
            Handle = handle;
        }
    }
}
