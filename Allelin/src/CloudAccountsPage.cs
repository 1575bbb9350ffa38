using Adw;
using Gtk;
namespace Allelin;

/// <summary>
/// Connected Accounts in the settings: one group per service, signed-in accounts and Sign In
/// buttons beside them, and a cache group with a Clear button. Signing in runs the browser sign-in
/// (<see cref="CloudSignIn"/>) with a Cancel; signing out asks first. Rebuilds when the store
/// reports a change, because a sign-in finishes on the network's schedule.
/// </summary>
internal sealed class CloudAccountsPage : IDisposable
{
    public const string PageName = "connected-accounts";

    readonly Gtk.Window _owner;
    readonly PreferencesPage _page = PreferencesPage.New();
    readonly Dictionary<CloudProvider, Adw.PreferencesGroup> _groups = new();
    readonly Dictionary<CloudProvider, List<Widget>> _rows = new();
    readonly PreferencesGroup _cacheGroup = PreferencesGroup.New();
    readonly Button _clear = Button.NewWithLabel("Clear Cloud Cache…");
    readonly Label _status = Label.New("");

    /// <summary>Raised on the main thread with the account a sign-in just added, so the window can
    /// start that account's files downloading after the dialog closes.</summary>
    public event Action<CloudAccount>? AccountAdded;

    public Adw.PreferencesPage Page => _page;

    /// <summary>A sign-in in progress, for one service at a time: the page disables the Sign In
    /// buttons meanwhile and shows Cancel beside the running one.</summary>
    CancellationTokenSource? _flow;
    CloudProvider? _flowProvider;

    /// <summary>Why the last sign-in failed, shown in place of the account count. Empty when the
    /// last attempt worked.</summary>
    string _message = "";

    bool _disposed;

    public CloudAccountsPage(Gtk.Window owner)
    {
        _owner = owner;
        _page.SetTitle("Accounts");
        _page.SetName(PageName);
        _page.SetIconName("network-server-symbolic");
        _page.SetDescription(GLib.Markup.EscapeText(
            "Sign in to a service in your browser. Allelin PDF keeps the sign-in on this computer only."));

        // Every offered provider gets an entry in _groups and _rows here. Rebuild indexes both by
        // the same providers.
        foreach (var info in CloudProviders.Offered)
        {
            var group = Adw.PreferencesGroup.New();
            group.SetTitle(GLib.Markup.EscapeText(info.DisplayName));
            _groups[info.Provider] = group;
            _rows[info.Provider] = new List<Widget>();
            _page.Add(group);
        }

        //The cache's own group on the same page, with its Clear button (which asks first).
        _status.SetXalign(0);
        _status.SetWrap(true);
        _status.AddCssClass("rs-dim");
        // The group's title is the button label without its ellipsis: "Clear Cloud Cache…" becomes
        // "Clear Cloud Cache".
        _cacheGroup.SetTitle(GLib.Markup.EscapeText("Clear Cloud Cache…".TrimEnd('…')));
        _cacheGroup.Add(_status);
        A11y.Label(_clear, "Clear Cloud Cache…".TrimEnd('…'));
        _clear.SetHalign(Align.Start);
        _clear.SetMarginTop(FormStyle.Sheet.RowSpacing);
        _clear.OnClicked += (_, _) => ClearCacheAsync();
        _cacheGroup.Add(_clear);
        _page.Add(_cacheGroup);

        //Re-read the account list when it changes: a sign-in finishing, a token revoked, an
        //account removed. Repaint on the main thread.
        CloudAccounts.Changed += OnChanged;
        Rebuild();
    }

    /// <summary>The accounts page as a dialog with search off. Opens straight into a sign-in when
    /// <paramref name="signInNow"/> is set; <paramref name="added"/> hears which account that just
    /// was, so the window can start its downloads.</summary>
    public static Task ShowDialogAsync(Gtk.Window owner, Widget parent,
        Action<CloudAccount>? added = null, CloudProvider? signInNow = null)
    {
        var dialog = Adw.PreferencesDialog.New();
        SettingsWindow.Style(dialog);
        dialog.SetTitle("Connected Accounts");
        dialog.SetSearchEnabled(false);
        var page = new CloudAccountsPage(owner);
        // Subscribed before the sign-in at 446 starts, so an account that sign-in adds is not
        // missed.
        if (added is not null) page.AccountAdded += added;
        dialog.Add(page.Page);
        SettingsLook.Apply(page.Page, leadNote: true);
        var closed = new TaskCompletionSource();
        // Disposing on close unsubscribes from CloudAccounts and cancels any sign-in still
        // running.
        dialog.OnClosed += (_, _) => { page.Dispose(); closed.TrySetResult(); };
        A11y.Present(dialog, parent);
        // Started after the dialog is shown and not awaited. The returned task finishes only when
        // the dialog closes.
        if (signInNow is { } provider) _ = page.SignInAsync(provider);
        return closed.Task;
    }

    void OnChanged()
    {
        //Off the calling thread, but back on main before drawing.
        GLib.Functions.IdleAdd(0, () => { if (!_disposed) Rebuild(); return false; });
    }

    static CloudAccounts? Accounts => CloudAccounts.Shared;

    void Rebuild()
    {
        var accounts = Accounts?.All ?? Array.Empty<CloudAccount>();
        foreach (var info in CloudProviders.Offered)
        {
            var provider = info.Provider;
            var group = _groups[provider];
            // Remove the rows the last build added, then add fresh ones.
            foreach (var row in _rows[provider]) group.Remove(row);
            _rows[provider].Clear();

            //The service itself, with the button for signing in: Sign In, or Cancel while this
            //one's sign-in is in flight.
            var head = Adw.ActionRow.New();
            head.SetTitle(GLib.Markup.EscapeText(info.DisplayName));
            if (!CloudConfig.IsConfigured(provider))
            {
                head.SetSubtitle(GLib.Markup.EscapeText("Not set up in this build"));
            }
            else if (_flowProvider == provider)
            {
                head.SetSubtitle(GLib.Markup.EscapeText("Waiting for the browser…"));
                var cancel = Button.NewWithLabel("Cancel");
                A11y.Label(cancel, "Cancel the " + info.DisplayName + " sign-in");
                cancel.SetValign(Align.Center);
                cancel.OnClicked += (_, _) => _flow?.Cancel();
                head.AddSuffix(cancel);
            }
            else
            {
                var signIn = Button.NewWithLabel("Sign In…");
                A11y.Label(signIn, "Sign In… " + info.DisplayName);
                signIn.SetValign(Align.Center);
                // Every service's Sign In is disabled while any sign-in runs, matching the
                // one-at-a-time rule.
                signIn.SetSensitive(_flow is null);
                signIn.OnClicked += (_, _) => _ = SignInAsync(provider);
                head.AddSuffix(signIn);
            }
            SettingsLook.TitleOnControl(head);
            group.Add(head);
            _rows[provider].Add(head);

            //This service's accounts: each signed in as someone, with sign out (asks first) and,
            //for one that needs signing in again, sign in again.
            foreach (var account in accounts.Where(a => a.Provider == provider))
            {
                var row = Adw.ActionRow.New();
                row.SetTitle(GLib.Markup.EscapeText(account.Who));
                if (account.SignedOut)
                {
                    row.SetSubtitle(GLib.Markup.EscapeText("Signed out"));
                    var again = Button.NewWithLabel("Sign In Again");
                    A11y.Label(again, $"Sign In Again, {info.DisplayName} {account.Who}");
                    again.SetValign(Align.Center);
                    // A service not set up in this build cannot sign in again either.
                    again.SetSensitive(_flow is null && CloudConfig.IsConfigured(provider));
                    again.OnClicked += (_, _) => _ = SignInAsync(provider);
                    row.AddSuffix(again);
                }
                var signOut = Button.NewWithLabel("Sign Out");
                A11y.Label(signOut, $"Sign Out, {info.DisplayName} {account.Who}");
                signOut.SetValign(Align.Center);
                signOut.SetSensitive(_flow is null);
                signOut.OnClicked += (_, _) => _ = SignOutAsync(account);
                row.AddSuffix(signOut);
                SettingsLook.TitleOnControl(row);
                group.Add(row);
                _rows[provider].Add(row);
            }
        }

        // A sign-in failure message takes the count's place until the next attempt clears it.
        _status.SetLabel(_message.Length > 0 ? _message : CloudWords.AccountCount(accounts.Count));
        _clear.SetSensitive(CloudCache.Shared is not null);
    }

    /// <summary>Sign in to <paramref name="provider"/>, one sign-in at a time: the page disables the
    /// Sign In buttons and shows Cancel beside the running one.</summary>
    public async Task SignInAsync(CloudProvider provider)
    {
        // A second sign-in while one runs, or one with no account store, does nothing.
        if (_flow is not null || Accounts is not { } accounts) return;
        _flow = new CancellationTokenSource();
        _flowProvider = provider;
        _message = "";
        // Repaints at once so Cancel replaces Sign In before the browser opens.
        Rebuild();
        try
        {
            var account = await CloudSignIn.RunAsync(provider, accounts, url => Xdg.Open(url), _flow.Token);
            Telemetry.Count("cloud", "signed_in_" + CloudProviders.Id(provider));
            AccountAdded?.Invoke(account);
        }
        catch (CloudException ex) { _message = CloudSignIn.Reason(ex); }
        catch (Exception ex) { _message = "Couldn't sign in: " + ex.Message; }
        finally
        {
            _flow?.Dispose();
            _flow = null;
            _flowProvider = null;
            // After Dispose the page is gone. The state is still reset, but nothing is drawn.
            if (!_disposed) Rebuild();
        }
    }

    async Task SignOutAsync(CloudAccount account)
    {
        if (Accounts is not { } accounts) return;
        bool yes = await Dialogs.ConfirmAsync(_page, CloudWords.SignOutQuestion(account.ProviderName, account.Who),
            "Documents already open stay open. Their next Save asks you to sign in again before it uploads.",
            "Sign Out", destructive: false);
        if (!yes) return;
        await CloudSignIn.SignOutAsync(accounts, account);
    }

    async Task ClearCacheAsync()
    {
        if (CloudCache.Shared is not { } cache) return;
        //Documents open now keep their files.
        var isOpen = MainWindow.OpenCloudDocuments();
        // Sizing and clearing run off the main thread so the dialog stays responsive.
        long reclaim = await Task.Run(() => cache.ClearableBytes(isOpen));
        if (reclaim == 0)
        {
            await Dialogs.InfoAsync(_page, "There are no cloud files to remove.", "");
            return;
        }
        //The prompt names how much clearing would free.
        bool yes = await Dialogs.ConfirmAsync(_page, "Clear the cloud cache?",
            CloudWords.ClearCacheDetail(reclaim, null), "Clear", destructive: true);
        if (!yes) return;
        await Task.Run(() => cache.Clear(isOpen));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CloudAccounts.Changed -= OnChanged;
        // Cancelling makes a running SignInAsync finish. Its finally then sees _disposed and skips
        // the rebuild.
        _flow?.Cancel();
    }
}
