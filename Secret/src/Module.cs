using System.Runtime.InteropServices;

namespace Secret
{
    /// <summary>
    /// Sets up the binding: GLib, GObject and Gio first, then the resolver that finds
    /// libsecret for the "Secret" imports. Call it once before any other member.
    /// </summary>
    public static class Module
    {
        private static bool IsInitialized;

        public static void Initialize()
        {
            if (IsInitialized)
                return;

            Gio.Module.Initialize();
            NativeLibrary.SetDllImportResolver(typeof(Module).Assembly, Internal.ImportResolver.Resolve);
            IsInitialized = true;
        }
    }
}
