namespace Secret
{
    /// <summary>The class structure of the SecretRetrievable interface.</summary>
    public sealed class RetrievableInterface
    {
        public Internal.RetrievableInterfaceHandle Handle { get; }

        public RetrievableInterface(Internal.RetrievableInterfaceHandle handle)
        {
            Handle = handle;
        }
    }
}
