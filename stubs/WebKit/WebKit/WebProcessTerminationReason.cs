// Replaces WebKit.WebProcessTerminationReason of GirCore's WebKit-6.0 binding
// (WebKitWebProcessTerminationReason).
namespace WebKit;

public enum WebProcessTerminationReason
{
    Crashed = 0,
    ExceededMemoryLimit = 1,
    TerminatedByApi = 2,
}
