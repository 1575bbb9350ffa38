// Replaces WebKit.NavigationPolicyDecision of GirCore's WebKit-6.0 binding
// (WebKitNavigationPolicyDecision): a decision about a navigation or a new window.
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

public class NavigationPolicyDecision : PolicyDecision, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal NavigationPolicyDecision(GObject.Internal.ObjectHandle handle) : base(handle)
    {
    }

    public static new GObject.Type GetGType() => webkit_navigation_policy_decision_get_type();

    static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
        Native.Cached(new NavigationPolicyDecision(new GObject.Internal.ObjectHandle(ptr)));

    /// <summary>The action the decision is about; the decision keeps it.</summary>
    public NavigationAction GetNavigationAction() =>
        new(webkit_navigation_policy_decision_get_navigation_action(Handle.DangerousGetHandle()), this);

    [DllImport(Native.WebKit)]
    private static extern nuint webkit_navigation_policy_decision_get_type();
    [DllImport(Native.WebKit)]
    private static extern IntPtr webkit_navigation_policy_decision_get_navigation_action(IntPtr decision);
}
