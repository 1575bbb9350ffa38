using System.Runtime.CompilerServices;

namespace Allelin.Tests;

// GirCore's Module.Initialize may not run on two threads at once: the web-view tests' GTK
// thread and the keyring tests would race to set the same import resolvers. The bindings are
// set up once, here, before any test runs, as the program does on its main thread.
internal static class GirInit
{
    [ModuleInitializer]
    internal static void Start() => Gtk.Module.Initialize();
}
