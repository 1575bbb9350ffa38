// Replaces WebKit.SecurityManager of GirCore's WebKit-6.0 binding (WebKitSecurityManager).
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

/// <summary>
/// Only the secure and CORS-enabled registrations are bound here, while GirCore's class also binds
/// the local, no-access, display-isolated and empty-document registrations and the checks for each.
/// </summary>
public class SecurityManager : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal SecurityManager(GObject.Internal.ObjectHandle handle) : base(handle)
    {
    }

    public static new GObject.Type GetGType() => webkit_security_manager_get_type();

    static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
        Native.Cached(new SecurityManager(new GObject.Internal.ObjectHandle(ptr)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void RegisterUriSchemeAsSecure(string scheme) => webkit_security_manager_register_uri_scheme_as_secure(Ptr, scheme);

    public void RegisterUriSchemeAsCorsEnabled(string scheme) =>
        webkit_security_manager_register_uri_scheme_as_cors_enabled(Ptr, scheme);

    [DllImport(Native.WebKit)]
    private static extern nuint webkit_security_manager_get_type();
    [DllImport(Native.WebKit)]
    private static extern void webkit_security_manager_register_uri_scheme_as_secure(IntPtr manager,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string scheme);
    [DllImport(Native.WebKit)]
    private static extern void webkit_security_manager_register_uri_scheme_as_cors_enabled(IntPtr manager,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string scheme);
}
