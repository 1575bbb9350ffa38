using Adw;
using GLib;
using Gtk;

namespace Allelin;

/// <summary>
/// The application's windows and sheets, behind the host's shell interface.
/// </summary>
internal sealed class McpWindows : IMcpShell
{
    public IReadOnlyList<IMcpWindow> Windows =>
        App.Current.Windows.Select(window => window.McpWindow).ToList();

    public IMcpHiddenPage CreateHiddenPage() => new McpHiddenPage();

    public IMcpApproval ShowApproval(
        McpApprovalRequest request, Action<bool, bool> answer)
    {
        // The asked window first, then the active one, then the most recent,
        // and one is opened as a last resort.
        var app = App.Current;
        var window = MainWindow.WindowOf(request.Window)
            ?? app.ActiveWindow
            ?? app.Windows.LastOrDefault()
            ?? app.NewEmptyWindow();
        // With no window at all, the approval is shown without a parent.
        return McpApprovalDialog.Show(window?.Window, request, answer);
    }
}
