// Replaces JavaScriptCore.Value of GirCore's JavaScriptCore-6.0 binding (JSCValue of the real
// libjavascriptcoregtk-6.0): a value a script returned or a page posted.
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace JavaScriptCore;

public class Value : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal Value(GObject.Internal.ObjectHandle handle) : base(handle)
    {
    }

    public static new GObject.Type GetGType() => jsc_value_get_type();

    static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
        Native.Cached(new Value(new GObject.Internal.ObjectHandle(ptr)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public bool IsString() => jsc_value_is_string(Ptr);

    /// <summary>The value as JavaScript's String() gives it.</summary>
    public override string ToString() => Native.Taken(jsc_value_to_string(Ptr)) ?? "";

    /// <summary>The value as JSON.stringify gives it, indented by that many spaces (0: none).</summary>
    public string? ToJson(uint indent) => Native.Taken(jsc_value_to_json(Ptr, indent));

    [DllImport(Native.JavaScriptCore)]
    private static extern nuint jsc_value_get_type();
    [DllImport(Native.JavaScriptCore)]
    private static extern bool jsc_value_is_string(IntPtr value);
    [DllImport(Native.JavaScriptCore)]
    private static extern IntPtr jsc_value_to_string(IntPtr value);
    [DllImport(Native.JavaScriptCore)]
    private static extern IntPtr jsc_value_to_json(IntPtr value, uint indent);
}
