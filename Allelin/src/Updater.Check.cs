namespace Allelin;

internal sealed partial class Updater
{
    /// <summary>
    /// One check of the feed. <paramref name="owner"/> is set when the user asked (Check for Updates…): then a
    /// skipped version is offered anyway, and "up to date" or a failure is said. The timer's check (null owner)
    /// offers only a version that is newer and not skipped, and stays quiet otherwise.
    /// </summary>
    public async Task CheckAsync(Gtk.Window? owner)
    {
        if (_checking || _showing) return;
        _checking = true;
        LinuxUpdateInfo update;
        OsRelease os;
        try
        {
            os = OsRelease.Read();
            var feed = LinuxUpdateFeed.FeedUrl(CurrentVersion, Edition.Name, os.Label);
            update = LinuxUpdateFeed.Parse(await Http.GetStringAsync(feed), feed);
            AppSettings.LastUpdateCheck = DateTimeOffset.UtcNow;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException)
        {
            if (owner != null) await Dialogs.InfoAsync(owner, "Couldn't check for updates", e.Message);
            return;
        }
        finally { _checking = false; }

        var newer = UpdateFeed.IsNewer(update.Version, CurrentVersion);
        if (newer && (owner != null || update.VersionText != AppSettings.SkippedUpdateVersion))
        {
            _showing = true;
            try { await OfferAsync(owner, update, os); }
            finally { _showing = false; }
        }
        else if (owner != null)
            await Dialogs.InfoAsync(owner, "Allelin PDF is up to date", $"Version {VersionLabel(CurrentVersion)} is the newest.");
    }
}
