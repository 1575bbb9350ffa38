using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The picker's whole state, free of widgets: which account and folder are showing, what the search box holds and what is selected. It
/// reloads listings under a generation counter, since the network is slow and the answer for a folder we have already left is useless.
/// </summary>
internal sealed class CloudPickerModel
{
	private readonly CloudAccounts _accounts;
	private readonly Func<CloudAccount, ICloudClient> _client;
	private readonly Func<CloudAccount, CancellationToken, Task<CloudPick?>> _google;
	private CancellationTokenSource? _googleRun;
	private int _generation;
	private readonly Dictionary<string, IReadOnlyList<CloudItem>> _listings = new(StringComparer.Ordinal);
	private readonly Dictionary<string, IReadOnlyList<CloudItem>> _roots = new(StringComparer.Ordinal);
	private readonly Dictionary<string, string> _rootErrors = new(StringComparer.Ordinal);

	public CloudPickerModel(
		CloudPickerMode mode, CloudAccounts accounts, Func<CloudAccount, ICloudClient>? client = null, string saveName = "",
		Action<string>? openBrowser = null, Func<CloudAccount, CancellationToken, Task<CloudPick?>>? google = null)
	{
		Mode = mode;
		_accounts = accounts;
		_client = client ?? (a => CloudClients.For(accounts, a, null));
		SaveName = saveName;
		Action<string> browser = openBrowser ?? (_ => { });
		// The lambda reads Mode and SaveName when Google is asked, not when the model is built, so
		// later edits to the name still reach it.
		_google = google ?? ((a, ct) => CloudGooglePicker.PickAsync(accounts, a, Mode, SaveName, browser, ct, null));
	}

	public CloudPickerMode Mode { get; }
	public CloudAccount? Account { get; private set; }
	public CloudItem? Folder { get; private set; }
	public CloudItem? Selected { get; private set; }
	public string Filter { get; private set; } = "";
	public string SaveName { get; set; } = "";
	public bool Loading { get; private set; }
	public bool Waiting { get; private set; }
	public string? Error { get; private set; }
	public event Action? Changed;

	/// <summary>An account listed through Google's own picker, which the tree never owns.</summary>
	public static bool UsesGooglePicker(CloudAccount account) => CloudGooglePicker.Applies(account);

	/// <summary>The one account a left click should go to on its own — every other provider opens its tree instead.</summary>
	public CloudAccount? StraightToGoogle => CloudGooglePicker.OnlyAccount(Accounts);

	/// <summary>The Google account whose last try ended in something a retry would fix; the sign-in failure already explains itself inline.</summary>
	public CloudAccount? RetryGoogle => Error != null && Folder == null && Account is { } a && UsesGooglePicker(a) ? a : null;

	/// <summary>Save-to-cloud has nothing to offer Google until there is a name to offer it.</summary>
	public bool NeedsName => Mode == CloudPickerMode.Save && NormalizeName(SaveName).Length == 0;

	/// <summary>
	/// Asks Google instead of listing anything: completion means the answer is already the whole pick, so the dialog can close. Null means it
	/// was cancelled — the window went away, a retry superseded this wait, or the model itself was torn down — and leaves the tree alone.
	/// </summary>
	public async Task<CloudPick?> GoogleAsync(CloudAccount account)
	{
		if (Waiting || NeedsName) return null;
		var run = _googleRun = new CancellationTokenSource();
		// Bumping the shared generation makes any listing still in flight from ShowAsync drop its
		// answer when it lands.
		_generation++;
		Account = account;
		Folder = null;
		Selected = null;
		Filter = "";
		Error = null;
		Loading = false;
		Waiting = true;
		Raise();
		try
		{
			var pick = await _google(account, run.Token);
			// ShowAsync cancels this run without replacing it, and a newer GoogleAsync replaces
			// it, so both the identity test and the token test are needed to keep a stale answer
			// from being handed back as a pick.
			if (!ReferenceEquals(run, _googleRun) || run.IsCancellationRequested) return null;
			Waiting = false;
			if (pick == null) Raise(); // no pick and not cancelled is the user choosing not to choose, and the tree still answers
			return pick;
		}
		catch (Exception e)
		{
			// A superseded run stays silent. The current run always clears Waiting, whatever was
			// thrown.
			if (!ReferenceEquals(run, _googleRun)) return null;
			var ce = CloudException.From(e);
			Waiting = false;
			// Signing out under the waiting picker is the same dead end the tree sees, so it gets the same fixed line.
			if (ce.Kind != CloudErrorKind.Cancelled)
				Error = ce.Kind == CloudErrorKind.SignedOut ? "Signed out" : CloudSignIn.Reason(ce);
			Raise();
			return null;
		}
	}

	/// <summary>
	/// This only signals the token. The callers here that cancel clear Waiting themselves.
	/// </summary>
	public void CancelGoogle() => _googleRun?.Cancel();

	public string Title => Mode switch
	{
		CloudPickerMode.Open => "Open from Cloud",
		CloudPickerMode.OpenSet => "Open Set from Cloud",
		_ => "Save to Cloud"
	};

	public IReadOnlyList<CloudAccount> Accounts => _accounts.All;
	public bool NoAccounts => Accounts.Count == 0;
	public IReadOnlyList<CloudItem>? Roots(CloudAccount account) => _roots.GetValueOrDefault(account.Key);
	public string? RootsError(CloudAccount account) => _rootErrors.GetValueOrDefault(account.Key);

	public IReadOnlyList<CloudItem> Crumbs =>
		Folder is { } f ? [.. f.Path, f] : [];

	// The generation lives on the model and callers check Folder, so a listing that is still in the air for a folder we have left cannot paint over the one we are in now.
	public IReadOnlyList<CloudItem>? Listing => Folder is { } f ? _listings.GetValueOrDefault(ListingKey(f)) : null;

	/// <summary>
	/// The newline keeps the parts from running together, so the key for account "k1", id "42" and
	/// kind Folder is "k1\n42\nFolder". With no account the key starts with a bare newline.
	/// </summary>
	private string ListingKey(CloudItem folder) => Account?.Key + "\n" + folder.Id + "\n" + folder.Kind;

	public IReadOnlyList<CloudItem> Rows => (Listing ?? [])
		.Where(i => Filter.Length == 0 || i.Name.Contains(Filter, StringComparison.CurrentCultureIgnoreCase))
		.ToList();

	/// <summary>
	/// Waiting takes precedence over loading, loading over an error, and an error over the
	/// empty-folder line.
	/// </summary>
	public string Status => Waiting ? "Waiting for the browser…"
		: Loading ? "Loading…"
		: Error != null ? Error
		: Listing is { Count: 0 } ? "No folders or PDFs here."
		: "";

	private void Raise() => Changed?.Invoke();

	/// <summary>Remembers what came back for an account and, when there is one to remember, opens its last folder.</summary>
	public async Task StartAsync()
	{
		var own = Accounts.Where(a => !UsesGooglePicker(a)).ToList();
		// Roots load one account after another, and signed-out accounts are skipped.
		foreach (var a in own.Where(a => !a.SignedOut)) await LoadRootsAsync(a);
		if (Remembered() is { } place && own.FirstOrDefault(a =>
				a.Provider == place.Provider && a.Id == place.AccountId && !a.SignedOut) is { } ra)
		{
			Account = ra;
			// If the remembered folder will not load, the picker falls back to the first account's
			// first root, which also replaces Account.
			if (await ShowAsync(place.Folder)) return;
		}

		if (own.FirstOrDefault(a => !a.SignedOut) is { } first && Roots(first) is { Count: > 0 } r)
			await OpenRootAsync(first, r[0]);
		else
			Raise();
	}

	public async Task LoadRootsAsync(CloudAccount account, bool again = false)
	{
		// Listed through Google's own picker, so there is no tree to load: starting to load one after a switch would flash an empty root list under a wait that has already promised the browser.
		if (UsesGooglePicker(account)) return;
		// A cached root list is reused unless a reload is asked for.
		if (!again && _roots.ContainsKey(account.Key)) return;
		try
		{
			_roots[account.Key] = await _client(account).RootsAsync(CancellationToken.None);
			_rootErrors.Remove(account.Key);
		}
		catch (CloudException e)
		{
			// The text stays in the sidebar next to the account instead of burying a listing that may never have started.
			_rootErrors[account.Key] = e.Kind == CloudErrorKind.SignedOut
				? "Signed out"
				: CloudWords.ListFailed(account.ProviderName, e.Message);
		}
		Raise();
	}

	public Task OpenRootAsync(CloudAccount account, CloudItem root)
	{
		Account = account;
		// A root starts with an empty Path, so the crumbs begin at it.
		return ShowAsync(root with { Path = [] });
	}

	/// <summary>Shows a folder, from the cache unless <paramref name="refresh"/> says otherwise. False when the answer did not come.</summary>
	public async Task<bool> ShowAsync(CloudItem folder, bool refresh = false)
	{
		if (Account is not { } account) return false;
		if (Waiting)
		{
			// Showing a folder abandons a pending Google pick.
			CancelGoogle();
			Waiting = false;
		}
		Folder = folder;
		Selected = null;
		Filter = "";
		Error = null;
		var key = ListingKey(folder);
		// Refreshing drops the cached entry, which forces the network path below.
		if (refresh) _listings.Remove(key);
		if (_listings.ContainsKey(key))
		{
			_generation++;
			Loading = false;
			AfterShow();
			Raise();
			return true;
		}
		var generation = ++_generation;
		Loading = true;
		Raise();
		try
		{
			var items = await _client(account).ListAsync(folder, CancellationToken.None);
			// A stale answer is not even cached, because it belongs to a folder the picker has
			// already left.
			if (generation != _generation) return false;
			_listings[key] = items;
			Loading = false;
			AfterShow();
			Raise();
			return true;
		}
		catch (CloudException e)
		{
			if (generation != _generation) return false;
			Loading = false;
			Error = CloudWords.ListFailed(account.ProviderName, e.Message);
			Raise();
			return false;
		}
	}

	// A save that names a file already here selects it, which is what turns the button into Replace while the name still matches — a check that has to follow the listing in, and one the user can still break by typing something else.
	private void AfterShow()
	{
		if (Mode == CloudPickerMode.Save) Selected = SameName();
	}

	/// <summary>Tries the listing again from wherever the picker is: a folder reloads, a picker with no folder starts over.</summary>
	public Task TryAgainAsync() => Folder is { } f ? ShowAsync(f, refresh: true) : StartAsync();

	public Task RefreshAsync() => TryAgainAsync();
	public Task EnterAsync(CloudItem folder) => ShowAsync(folder);

	public Task GoToCrumbAsync(int index)
	{
		var crumbs = Crumbs;
		if (index < 0 || index >= crumbs.Count) return Task.CompletedTask;
		// The crumb gets the crumbs before it as its Path. For [Root, A, B] and index 1, this
		// shows A with Path [Root]. Only the root is fetched fresh.
		return ShowAsync(crumbs[index] with { Path = crumbs.Take(index).ToList() }, refresh: index == 0);
	}

	public bool CanGoUp => Folder?.Path is { Count: > 0 };

	/// <summary>The folder this one sits in.</summary>
	public Task UpAsync() => CanGoUp ? GoToCrumbAsync(Crumbs.Count - 2) : Task.CompletedTask;

	public void SetFilter(string text)
	{
		Filter = text.Trim();
		// A filter that hides the selected row also drops the selection, so the main button cannot
		// act on an invisible item.
		if (Selected != null && !Rows.Contains(Selected)) Selected = null;
		Raise();
	}

	/// <summary>A save saves under a name, so choosing a file there copies its name into the box — typing something else still wins on Save.</summary>
	public async Task SelectAsync(CloudItem? item)
	{
		Selected = item;
		// Only a PDF copies its name into the box. Selecting a folder leaves the typed name alone.
		if (Mode == CloudPickerMode.Save && item is { IsPdf: true }) SaveName = item.Name;
		Raise();
		// A set is counted beneath the folder it would load, so pointing at one is the moment to know what that folder holds — not only once it has been opened.
		if (Mode == CloudPickerMode.OpenSet && item is { IsFolder: true } folder
			&& Account is { } account && !_listings.ContainsKey(ListingKey(folder)))
		{
			try
			{
				// The prefetched listing stays cached, so entering that folder afterwards needs no
				// second request.
				_listings[ListingKey(folder)] = await _client(account).ListAsync(folder, CancellationToken.None);
			}
			catch (CloudException)
			{
				// The count simply stays unknown, and a failed count must not get in the way of navigating that same folder.
			}
			// A change is raised on failure too, so the count text settles on empty rather than
			// waiting.
			Raise();
		}
	}

	/// <summary>Double-click or Enter: a folder opens, a file is its own answer when opening and otherwise becomes the name.</summary>
	public async Task<bool> ActivateAsync(CloudItem item)
	{
		if (item.IsFolder)
		{
			await EnterAsync(item);
			return false;
		}
		if (Mode == CloudPickerMode.Open)
		{
			// Returning true means the dialog closes, so no change is raised.
			Selected = item;
			return true;
		}
		// In an open set, activating a file does nothing, because the set is chosen by folder.
		if (Mode != CloudPickerMode.Save) return false;
		Selected = item;
		SaveName = item.Name;
		Raise();
		return false;
	}

	/// <summary>An open set takes its file or folder from the row over what it stands in; a save takes its name from the box; the bare picker has neither.</summary>
	public CloudPick? Pick()
	{
		// MainEnabled guarantees the non-null values the switch relies on. Open needs Selected to
		// be a PDF, and OpenSet needs a loaded SetListing, which implies SetTarget.
		if (!MainEnabled || Account is not { } account || Folder is not { } folder) return null;
		var pick = Mode switch
		{
			CloudPickerMode.Open => new CloudPick(account, folder, Selected!, Selected!.Name, Listing ?? []),
			CloudPickerMode.OpenSet => new CloudPick(account, SetTarget!, null, SetTarget!.Name, SetListing ?? []),
			_ => new CloudPick(account, folder, SameName(), NormalizeName(SaveName), Listing ?? [])
		};
		// This remembers the folder on screen, even when an open set takes a highlighted
		// subfolder.
		Remember(account, folder);
		return pick;
	}

	/// <summary>Creates a folder under the one the picker stands in and opens it, deliberately and only on demand.</summary>
	public async Task<CloudItem?> NewFolderAsync(string name)
	{
		// The name is trimmed before creation. A client failure propagates to the caller.
		if (!CanMakeFolder || Account is not { } account || Folder is not { } parent || name.Trim().Length == 0) return null;
		var made = await _client(account).NewFolderAsync(parent, name.Trim(), CancellationToken.None);
		// The parent's cached listing is dropped so the new folder shows up when the user goes
		// back.
		_listings.Remove(ListingKey(parent));
		await ShowAsync(made);
		return made;
	}

	/// <summary>An account added in the window after the picker opened: its tree loads and the picker steps into it.</summary>
	public async Task AccountAddedAsync(CloudAccount account)
	{
		// The roots are reloaded even if some were cached.
		await LoadRootsAsync(account, again: true);
		if (Roots(account) is { Count: > 0 } roots) await OpenRootAsync(account, roots[0]);
		else Raise();
	}

	public void AccountRemoved(CloudAccount account)
	{
		_roots.Remove(account.Key);
		// The listing cache keeps the account's keys, but lookups are always scoped to the account on screen, so there is nothing to sweep there.
		if (Account?.Key == account.Key)
		{
			if (Waiting)
			{
				CancelGoogle();
				Waiting = false;
			}
			Account = null;
			Folder = null;
			Selected = null;
		}
		Raise();
	}

	/// <summary>Where the remembered place is written down: provider and account to re-find it, folder for the first thing the picker offers next time.</summary>
	public static JsonObject PlaceJson(CloudAccount account, CloudItem folder)
	{
		var chain = new List<CloudItem>([.. folder.Path, folder]);
		return new JsonObject
		{
			["provider"] = account.ProviderId,
			["accountID"] = account.Id,
			["folderID"] = folder.Id,
			["path"] = new JsonArray([.. chain.Select(c => (JsonNode)c.Name)]),
			// The chain itself keeps each folder's own id and kind, which a scheme, one id and a list of names could not.
			["trail"] = new JsonArray(chain.Select(c => (JsonNode)CloudItemJson.ToJson(account.Provider, c with { Path = [] })).ToArray())
		};
	}

	private sealed record Place(CloudProvider Provider, string? AccountId, CloudItem Folder);

	/// <summary>Null for nothing remembered and for anything written down that no account here resolves to.</summary>
	private static Place? ParsePlace(JsonObject? o)
	{
		if (o == null || CloudProviders.Find(CloudAccount.Str(o, "provider")) is not { } provider
			|| o["trail"] is not JsonArray { Count: > 0 } trail) return null;
		var chain = new List<CloudItem>();
		foreach (var node in trail)
		{
			// A single unreadable entry discards the whole remembered place rather than landing
			// somewhere partial.
			if (CloudItemJson.Parse(node) is not { } c) return null;
			// Each entry carries copies of the entries before it as its Path. A trail [R, A, B]
			// yields B with Path [R, A]. Entries without a kind count as plain folders.
			chain.Add(c with
			{
				IsFolder = true,
				Kind = c.Kind == default ? CloudRootKind.Folder : c.Kind,
				Path = [.. chain]
			});
		}
		return new Place(provider, CloudAccount.Str(o, "accountID"), chain[^1]);
	}

	/// <summary>
	/// Save has its own slot. Open and Open Set share the other one.
	/// </summary>
	private Place? Remembered() => ParsePlace(Mode == CloudPickerMode.Save ? AppSettings.CloudLastSave : AppSettings.CloudLastOpen);

	private void Remember(CloudAccount account, CloudItem folder)
	{
		var node = PlaceJson(account, folder);
		if (Mode == CloudPickerMode.Save) AppSettings.CloudLastSave = node;
		else AppSettings.CloudLastOpen = node;
	}

	/// <summary>Provider, account and folder a stored remembrance names, or null if it names nothing here. For surfaces outside the picker.</summary>
	public static (CloudProvider Provider, string? AccountId, CloudItem Folder)? ReadPlace(JsonObject? o) =>
		ParsePlace(o) is { } p ? (p.Provider, p.AccountId, p.Folder) : null;

	// --- Sets: taking a whole folder instead of one file ---

	/// <summary>Which folder an open set takes: a highlighted folder wins over the one on screen.</summary>
	public CloudItem? SetTarget => Selected is { IsFolder: true } ? Selected : Folder;

	/// <summary>The listing of the folder an open set would take, once it has been loaded.</summary>
	private IReadOnlyList<CloudItem>? SetListing =>
		SetTarget is { } folder ? _listings.GetValueOrDefault(ListingKey(folder)) : null;

	/// <summary>How many PDFs the set would take.</summary>
	public int SetPdfCount => SetListing is { } l ? l.Count(i => i.IsPdf) : 0;

	/// <summary>
	/// The text stays empty until the listing is known, so an unloaded folder never reads as zero
	/// PDFs.
	/// </summary>
	public string CountText => Mode != CloudPickerMode.OpenSet || SetListing == null ? "" : CloudWords.PdfCount(SetPdfCount);

	/// <summary>What the save button and the pick itself say about the name: blank stays blank, trimmed, .pdf whatever its case.</summary>
	public static string NormalizeName(string name)
	{
		var clean = name.Trim();
		if (clean.Length == 0) return "";
		// "report.PDF" stays as it is, "notes" becomes "notes.pdf", and whitespace alone becomes
		// "".
		return clean.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? clean : clean + ".pdf";
	}

	/// <summary>A file in the folder on screen already carrying the typed name, which is what turns Save into Replace.</summary>
	public CloudItem? SameName()
	{
		var name = NormalizeName(SaveName);
		// The match ignores case, so "A.pdf" on the server is replaced by a save named "a".
		return name.Length == 0 ? null : Listing?.FirstOrDefault(i => i.IsPdf && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
	}

	public string MainTitle => Mode switch
	{
		CloudPickerMode.Open => "Open",
		CloudPickerMode.OpenSet => "Open Set",
		_ => SameName() != null ? "Replace" : "Save"
	};

	/// <summary>
	/// The existing file may be missing, but if it exists it must allow upload.
	/// </summary>
	public bool MainEnabled =>
		// A signed-out account or a listing still loading has nothing to confirm to.
		Account is { SignedOut: false } && Loading is false && Mode switch
		{
			CloudPickerMode.Open => Selected is { IsPdf: true },
			// A set of nothing is not a set: the button stays off until the level it would take holds at least one PDF.
			CloudPickerMode.OpenSet => SetPdfCount > 0,
			// The button keeps still until the place can hold the file and a file of that name could be replaced.
			_ => Folder is { CanUpload: true } && Listing != null && NormalizeName(SaveName).Length > 0 && SameName() is not { CanUpload: false }
		};

	public bool CanMakeFolder =>
		Mode == CloudPickerMode.Save && Folder is { CanUpload: true } && Account is { SignedOut: false };
}
