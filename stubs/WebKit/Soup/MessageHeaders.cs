// Replaces Soup.MessageHeaders of GirCore's Soup-3.0 binding (the boxed, reference-counted
// SoupMessageHeaders of the real libsoup-3.0): the headers of a request or a response.
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace Soup;

public sealed class MessageHeaders : GLib.BoxedRecord
{
    private readonly IntPtr _ptr;

    // Holds one reference of its own, dropped when the wrapper is collected.
    private MessageHeaders(IntPtr ownedPtr) => _ptr = ownedPtr;

    ~MessageHeaders() => soup_message_headers_unref(_ptr);

    public static MessageHeaders New(MessageHeadersType type) => new(soup_message_headers_new(type));

    internal static MessageHeaders? Borrow(IntPtr ptr) =>
        ptr == IntPtr.Zero ? null : new(soup_message_headers_ref(ptr));

    public IntPtr GetHandle() => _ptr;

    /// <summary>A new reference, for a callee that takes one.</summary>
    internal IntPtr Ref()
    {
        var ptr = soup_message_headers_ref(_ptr);
        GC.KeepAlive(this);
        return ptr;
    }

    public void Append(string name, string value)
    {
        soup_message_headers_append(_ptr, name, value);
        GC.KeepAlive(this);
    }

    public string? GetOne(string name)
    {
        var value = Native.Borrowed(soup_message_headers_get_one(_ptr, name));
        GC.KeepAlive(this);
        return value;
    }

    [DllImport(Native.Soup)]
    private static extern IntPtr soup_message_headers_new(MessageHeadersType type);
    [DllImport(Native.Soup)]
    private static extern IntPtr soup_message_headers_ref(IntPtr headers);
    [DllImport(Native.Soup)]
    private static extern void soup_message_headers_unref(IntPtr headers);
    [DllImport(Native.Soup)]
    private static extern void soup_message_headers_append(IntPtr headers,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(Native.Soup)]
    private static extern IntPtr soup_message_headers_get_one(IntPtr headers, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
}
