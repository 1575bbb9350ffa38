// Replaces the import plumbing of GirCore's WebKit-6.0, JavaScriptCore-6.0 and Soup-3.0 bindings:
// the real libraries' names, string marshalling, and the GType registration that lets GirCore
// wrap a native instance (a signal argument, a returned object) as the C# class of its GType.
using System;
using System.Runtime.InteropServices;

namespace WebKit.Internal;

internal static class Native
{
    public const string WebKit = "libwebkitgtk-6.0.so.4";
    public const string JavaScriptCore = "libjavascriptcoregtk-6.0.so.1";
    public const string Soup = "libsoup-3.0.so.0";
    private const string GLib = "libglib-2.0.so.0";

    [DllImport(GLib)]
    private static extern void g_free(IntPtr mem);

    /// <summary>A string the callee keeps.</summary>
    public static string? Borrowed(IntPtr utf8) => Marshal.PtrToStringUTF8(utf8);

    /// <summary>A string handed over to the caller, freed once read.</summary>
    public static string? Taken(IntPtr utf8)
    {
        try { return Marshal.PtrToStringUTF8(utf8); }
        finally { if (utf8 != IntPtr.Zero) g_free(utf8); }
    }

    /// <summary>Makes GirCore wrap instances of T's GType (and of its subtypes without a class
    /// of their own) as T, as the generated TypeRegistration does.</summary>
    public static void Register<T>() where T : GObject.InstanceFactory, GObject.GTypeProvider =>
        GObject.Internal.DynamicInstanceFactory.Register(T.GetGType(), T.Create);

    /// <summary>Starts the toggle reference of a new wrapper, as the generated classes do.</summary>
    public static T Cached<T>(T instance) where T : GObject.Object
    {
        GObject.Internal.InstanceCache.AddToggleRef(instance);
        return instance;
    }

    /// <summary>An object handed over to the caller (a full reference), as its C# class.</summary>
    public static T Own<T>(IntPtr ptr) where T : GObject.Object, GObject.InstanceFactory, GObject.GTypeProvider =>
        (T)GObject.Internal.InstanceWrapper.WrapHandle<T>(ptr, true);

    /// <summary>An object the callee keeps, as its C# class.</summary>
    public static T Borrow<T>(IntPtr ptr) where T : GObject.Object, GObject.InstanceFactory, GObject.GTypeProvider =>
        (T)GObject.Internal.InstanceWrapper.WrapHandle<T>(ptr, false);
}
