using System;
using System.Runtime.InteropServices;

namespace Secret.Internal
{
    /// <summary>The layout of SecretRetrievableInterface: the GTypeInterface and two virtual functions.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RetrievableInterfaceData
    {
        public GObject.Internal.TypeInterfaceData ParentIface;
        public IntPtr RetrieveSecret;
        public IntPtr RetrieveSecretFinish;
    }
}
