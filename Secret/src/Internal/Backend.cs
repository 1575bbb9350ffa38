/*
 * Asks libsecret, through the resolved "Secret" import, for the SecretBackend GType.
 */
using System.Runtime.InteropServices;

namespace Secret.Internal
{
    public class Backend
    {
        [DllImport(ImportResolver.Library, EntryPoint = "secret_backend_get_type")]
        public static extern nuint GetGType();
    }
}
