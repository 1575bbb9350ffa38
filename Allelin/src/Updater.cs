using System.Net.Http;

namespace Allelin;

/// <summary>
/// Allelin's own update check on Linux: first 15 seconds after start, then hourly, at most once a day. A newer version
/// is described and offered with a download link or the command for the user's package manager; the package manager
/// does the updating.
/// </summary>
internal sealed partial class Updater
{
    /// <summary>The version this build is running as, so a feed read tells you whether it's newer.</summary>
    public static Version CurrentVersion =>
        UpdateFeed.Normalize(typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>How long a check is good for: the hourly tick only checks again once this has passed since the last one.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// A single client is shared by all checks, and each request gives up after 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly UiTimer _first;
    private readonly UiTimer _hourly;
    private bool _checking;
    private bool _showing;

    public Updater()
    {
        // The hourly timer starts only after the first check, so hourly ticks count from 15
        // seconds after launch.
        _hourly = new UiTimer(TimeSpan.FromHours(1), OnTick, true);
        _first = new UiTimer(TimeSpan.FromSeconds(15), () =>
        {
            OnTick();
            _hourly.Start();
        });
        _first.Start();
    }

    private async void OnTick()
    {
        if (!AppSettings.AutoCheckUpdates)
            return;
        // Hourly ticks within a day of the last recorded check do nothing, which limits automatic
        // checks to one a day.
        if (AppSettings.LastUpdateCheck is { } last && DateTimeOffset.UtcNow - last < CheckInterval)
            return;
        await CheckAsync(null);
    }

    /// <summary>
    /// Trailing zeroes off the version, keeping at least two numbers: "1.2" for 1.2.0.0, "1.2.3" for 1.2.3.0,
    /// all four where the revision is set.
    /// </summary>
    public static string VersionLabel(Version v) =>
        v.ToString(v.Revision > 0 ? 4 : v.Build > 0 ? 3 : 2);

    /// <summary>
    /// What a Linux Allelin does about an update: it doesn't install one itself, since the package manager owns the
    /// files. It asks, and offers the download link for this distribution's package, or says how to update it
    /// through the AUR; "Skip This Version" remembers the version so it isn't offered again.
    /// </summary>
    private static async Task OfferAsync(Gtk.Window? parent, LinuxUpdateInfo update, OsRelease os)
    {
        var kind = os.Packages;
        var download = LinuxUpdateFeed.DownloadFor(update, kind, System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
        var message = $"You have version {VersionLabel(CurrentVersion)}.";
        if (update.Notes.Length > 0)
            message += "\n\n" + update.Notes;

        if (kind == PackageKind.Arch) // the AUR: say how this distribution's packages get their updates
        {
            // If the feed names no AUR package, "allelin-bin" is used.
            var pkg = update.AurPackage.Length > 0 ? update.AurPackage : "allelin-bin";
            message += $"\n\nUpdate it with your AUR helper, e.g.  yay -Syu {pkg}  (or paru), " +
                (download is not null ? "or download the package and install it with  sudo pacman -U <file>." : "or rebuild it from the AUR.");
        }
        else if (kind == PackageKind.Deb && download is not null) // deb-based with a package in the feed: say how to install it
        {
            message += "\n\nDownload the new .deb and open it, or install it with  sudo apt install ./<file>.deb";
        }

        var buttons = new List<(string Id, string Text)>
        {
            ("later", "Later"),
            ("skip", "Skip This Version"),
        };
        // Other distributions always get Download, which falls back to the general download page
        // when the feed has no matching package.
        if (download is not null || kind == PackageKind.Other)
            buttons.Add(("download", "Download"));

        var answer = await Dialogs.ChooseAsync(parent,
            $"Allelin PDF {update.VersionText} is available", message,
            buttons, buttons.Any(r => r.Id == "download") ? "download" : "later");
        // "Later", or any other answer, stores nothing, so the same version is offered again at
        // the next check.
        if (answer == "skip")
            AppSettings.SkippedUpdateVersion = update.VersionText;
        else if (answer == "download")
            Xdg.Open((download ?? new Uri("https://www.docviewer.example/")).AbsoluteUri);
    }
}
