/*
 * Module.Initialize registers Resolve for this assembly, so every DllImport naming "Secret" loads
 * the platform's libsecret file on first use and reuses that handle afterwards.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Secret.Internal
{
    /// <summary>Maps the "Secret" imports to the platform's libsecret, loaded once.</summary>
    internal static class ImportResolver
    {
        public const string Library = "Secret";

        private const string WindowsLibraryName = "libsecret-1-0.dll";
        private const string LinuxLibraryName = "libsecret-1.so.0";
        private const string OsxLibraryName = "libsecret-1.0.dylib";

        private static IntPtr TargetLibraryPointer = IntPtr.Zero;

        public static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Returning zero hands any other library name back to the runtime's default lookup.
            if (libraryName != Library)
                return IntPtr.Zero;

            // Later imports reuse the first loaded handle instead of loading the library again.
            if (TargetLibraryPointer != IntPtr.Zero)
                return TargetLibraryPointer;

            TargetLibraryPointer = NativeLibrary.Load(GetOsDependentLibraryName(), assembly, searchPath);
            return TargetLibraryPointer;
        }

        private static string GetOsDependentLibraryName()
        {
            // Windows is checked first, then macOS, then Linux; on any other OS the first
            // libsecret import throws.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return WindowsLibraryName;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return OsxLibraryName;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return LinuxLibraryName;

            throw new Exception("Unknown platform");
        }
    }
}
