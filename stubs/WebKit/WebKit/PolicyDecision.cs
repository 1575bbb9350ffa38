// Replaces WebKit.PolicyDecision of GirCore's WebKit-6.0 binding (WebKitPolicyDecision): the
// decision a decide-policy handler takes.
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

/// <summary>
/// Only Use and Ignore are bound here, while GirCore's class also binds UseWithPolicies.
/// </summary>
public class PolicyDecision : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal PolicyDecision(GObject.Internal.ObjectHandle handle) : base(handle)
    {
    }

    public static new GObject.Type GetGType() => webkit_policy_decision_get_type();

    static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
        Native.Cached(new PolicyDecision(new GObject.Internal.ObjectHandle(ptr)));

    public void Use() => webkit_policy_decision_use(Handle.DangerousGetHandle());

    public void Ignore() => webkit_policy_decision_ignore(Handle.DangerousGetHandle());

    [DllImport(Native.WebKit)]
    private static extern nuint webkit_policy_decision_get_type();
    [DllImport(Native.WebKit)]
    private static extern void webkit_policy_decision_use(IntPtr decision);
    [DllImport(Native.WebKit)]
    private static extern void webkit_policy_decision_ignore(IntPtr decision);
}
