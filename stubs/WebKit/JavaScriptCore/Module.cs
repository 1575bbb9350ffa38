// Replaces JavaScriptCore.Module of GirCore's JavaScriptCore-6.0 binding.
namespace JavaScriptCore;

public static class Module
{
    private static bool IsInitialized;

    public static void Initialize()
    {
        if (IsInitialized)
            return;
        GObject.Module.Initialize();
        // Only Value is registered here, while GirCore's module registers every class of the
        // binding.
        WebKit.Internal.Native.Register<Value>();
        IsInitialized = true;
    }
}
