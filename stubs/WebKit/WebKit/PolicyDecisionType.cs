// Replaces WebKit.PolicyDecisionType of GirCore's WebKit-6.0 binding (WebKitPolicyDecisionType).
namespace WebKit;

public enum PolicyDecisionType
{
    NavigationAction = 0,
    Response = 2,
}
