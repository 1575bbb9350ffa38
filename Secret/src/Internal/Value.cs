/*
 * Gives the SecretValue GType, which the boxed copy and free calls need.
 */
using System.Runtime.InteropServices;

namespace Secret.Internal
{
    public class Value
    {
        [DllImport(ImportResolver.Library, EntryPoint = "secret_value_get_type")]
        public static extern nuint GetGType();
    }
}
