namespace Allelin;

/// Whether this Allelin build's cloud sections are shown: the menus, account rows, toolbar
/// rows and protocol verbs.
static class CloudFeature
{
    /// True for the `cloud` feature while this build hides the cloud sections.
    public static bool Holds(string feature) => feature == "cloud" && !Shown;

    /// This build's one statement of whether the cloud sections are shown. Everything a user
    /// can reach — the menus, the preferences window's account rows, the toolbar's cloud
    /// rows, the protocol verbs — keys off this single decision, so there is no second switch
    /// anywhere else to keep in step with it.
    public static readonly bool Shown = true;
}
