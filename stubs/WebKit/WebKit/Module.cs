// Replaces WebKit.Module of GirCore's WebKit-6.0 binding: starts GTK and the bindings this one
// rests on, and registers the WebKit types so GirCore wraps them as their C# classes.
namespace WebKit;

public static class Module
{
    private static bool IsInitialized;

    public static void Initialize()
    {
        if (IsInitialized)
            return;
        Gtk.Module.Initialize();
        JavaScriptCore.Module.Initialize();
        Soup.Module.Initialize();
        Internal.Native.Register<WebView>();
        Internal.Native.Register<WebContext>();
        Internal.Native.Register<Settings>();
        Internal.Native.Register<SecurityManager>();
        Internal.Native.Register<UserContentManager>();
        Internal.Native.Register<URISchemeRequest>();
        Internal.Native.Register<URISchemeResponse>();
        Internal.Native.Register<URIRequest>();
        Internal.Native.Register<PolicyDecision>();
        Internal.Native.Register<NavigationPolicyDecision>();
        IsInitialized = true;
    }
}
