using System.Diagnostics;
using System.Net.Http;

namespace Allelin;

/// <summary>
/// The Windows program's own update check (the Linux program's is ../src/Updater.cs): first 15
/// seconds after start, then hourly, at most once a day. A newer version is offered; its package
/// is downloaded and installed only when it matches its checksum and the release key's signature.
/// </summary>
internal sealed class Updater : IDisposable
{
    /// <summary>The version this build is running as, so a feed read tells you whether it's newer.</summary>
    public static Version CurrentVersion =>
        UpdateFeed.Normalize(typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>How long a check is good for: the hourly tick only checks again once this has passed.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly MultiWindowContext _context;
    private readonly System.Windows.Forms.Timer _first = new() { Interval = 15_000 };
    private readonly System.Windows.Forms.Timer _hourly = new() { Interval = 3_600_000 };
    private bool _checking;
    private bool _showing;

    public Updater(MultiWindowContext context)
    {
        _context = context;
        // The hourly timer starts only after the first check, so hourly ticks count from 15
        // seconds after launch.
        _first.Tick += (_, _) =>
        {
            _first.Stop();
            OnTick();
            _hourly.Start();
        };
        _hourly.Tick += (_, _) => OnTick();
        _first.Start();
    }

    private async void OnTick()
    {
        if (!AppSettings.AutoCheckUpdates || !UpdateFeed.Configured)
            return;
        // Within a day of the last recorded check the tick does nothing: one automatic check a day.
        if (AppSettings.LastUpdateCheck is { } last && DateTimeOffset.UtcNow - last < CheckInterval)
            return;
        await CheckAsync(null);
    }

    /// <summary>
    /// One check of the feed. <paramref name="owner"/> is set when the user asked (Check for
    /// Updates…): then a skipped version is offered anyway, and "up to date" or a failure is said.
    /// The timer's check offers only a newer version not skipped, and stays quiet otherwise.
    /// </summary>
    public async Task CheckAsync(Form? owner)
    {
        if (_checking || _showing) return;
        _checking = true;
        UpdateInfo update;
        try
        {
            var feed = UpdateFeed.FeedUrl(CurrentVersion, Edition.Name, Environment.OSVersion.Version);
            update = UpdateFeed.Parse(await Http.GetStringAsync(feed), feed);
            AppSettings.LastUpdateCheck = DateTimeOffset.UtcNow;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException)
        {
            if (owner != null) Say(owner, "Couldn't check for updates", e.Message);
            return;
        }
        finally { _checking = false; }

        // A version this Windows can't run is never offered.
        var newer = UpdateFeed.IsNewer(update.Version, CurrentVersion)
                    && UpdateFeed.Normalize(Environment.OSVersion.Version) >= UpdateFeed.Normalize(update.MinimumOS);
        if (newer && (owner != null || update.VersionText != AppSettings.SkippedUpdateVersion))
        {
            _showing = true;
            try { await OfferAsync(owner, update); }
            finally { _showing = false; }
        }
        else if (owner != null)
            Say(owner, "Allelin PDF is up to date", $"Version {UpdateFeed.Label(CurrentVersion)} is the newest.");
    }

    private async Task OfferAsync(Form? owner, UpdateInfo update)
    {
        var install = new TaskDialogButton(update.UsesInstaller ? "Install and Restart" : "Download");
        var skip = new TaskDialogButton("Skip This Version");
        var later = new TaskDialogButton("Not Now");
        var page = new TaskDialogPage
        {
            Caption = "Allelin PDF",
            Heading = $"Allelin PDF {UpdateFeed.Label(update.Version)} is available",
            Text = $"You have version {UpdateFeed.Label(CurrentVersion)}." + (update.Notes.Length > 0 ? "\n\n" + update.Notes : ""),
            Buttons = { install, skip, later },
            DefaultButton = install,
            AllowCancel = true,
        };
        var choice = TaskDialog.ShowDialog(owner, page);
        if (choice == skip) AppSettings.SkippedUpdateVersion = update.VersionText;
        else if (choice == install) await InstallAsync(owner, update);
    }

    /// <summary>Downloads the package and checks it. An installer runs once every window has
    /// closed (the files they hold can then be replaced); a portable update is shown in Explorer
    /// to unpack over this copy.</summary>
    private async Task InstallAsync(Form? owner, UpdateInfo update)
    {
        var package = update.Download;
        var file = Path.Combine(Path.GetTempPath(),
            "Allelin-" + UpdateFeed.Label(update.Version) + (update.UsesInstaller ? ".exe" : ".zip"));
        try
        {
            using (var body = await Http.GetStreamAsync(package.Url))
            using (var to = File.Create(file))
                await body.CopyToAsync(to);
            using var check = File.OpenRead(file);
            UpdateFeed.Verify(check, package, UpdateFeed.PublicKey);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
                                      or UnauthorizedAccessException or UpdateVerificationException
                                      or NotImplementedException) // Mono has no ECDsa to check the signature
        {
            Say(owner, "The update wasn't installed", e.Message);
            return;
        }

        if (!update.UsesInstaller)
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
            return;
        }
        var documents = _context.OpenDocuments;
        // A window that refuses to close (unsaved changes kept) stops the install.
        if (!_context.CloseAllForUpdate()) return;
        var installing = false;
        try
        {
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            installing = true;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Say(owner, "The update wasn't installed", e.Message);
        }
        finally
        {
            _context.FinishUpdate(installing, documents);
        }
    }

    private static void Say(IWin32Window? owner, string heading, string text) =>
        TaskDialog.ShowDialog(owner, new TaskDialogPage
        {
            Caption = "Allelin PDF", Heading = heading, Text = text, Buttons = { TaskDialogButton.OK },
            Icon = TaskDialogIcon.Information,
        });

    public void Dispose()
    {
        _first.Dispose();
        _hourly.Dispose();
    }
}
