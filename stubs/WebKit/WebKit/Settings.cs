// Replaces WebKit.Settings of GirCore's WebKit-6.0 binding (WebKitSettings): the settings the
// Linux program sets on its views.
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

/// <summary>
/// Only these three setters are bound here, with no getters or properties, while GirCore's class
/// binds all of WebKitSettings.
/// </summary>
public class Settings : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal Settings(GObject.Internal.ObjectHandle handle) : base(handle)
    {
    }

    public static new GObject.Type GetGType() => webkit_settings_get_type();

    static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
        Native.Cached(new Settings(new GObject.Internal.ObjectHandle(ptr)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void SetEnableDeveloperExtras(bool enabled) => webkit_settings_set_enable_developer_extras(Ptr, enabled);

    public void SetJavascriptCanOpenWindowsAutomatically(bool enabled) =>
        webkit_settings_set_javascript_can_open_windows_automatically(Ptr, enabled);

    public void SetEnableBackForwardNavigationGestures(bool enabled) =>
        webkit_settings_set_enable_back_forward_navigation_gestures(Ptr, enabled);

    [DllImport(Native.WebKit)]
    private static extern nuint webkit_settings_get_type();
    [DllImport(Native.WebKit)]
    private static extern void webkit_settings_set_enable_developer_extras(IntPtr settings, bool enabled);
    [DllImport(Native.WebKit)]
    private static extern void webkit_settings_set_javascript_can_open_windows_automatically(IntPtr settings, bool enabled);
    [DllImport(Native.WebKit)]
    private static extern void webkit_settings_set_enable_back_forward_navigation_gestures(IntPtr settings, bool enabled);
}
