using System.Net.Http;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The signed-in cloud accounts: the list rides the settings' cloudAccounts array, the tokens the
/// token store (one document per account). Every change is announced through <see cref="Changed"/>,
/// so an open picker or settings page follows a sign-in made elsewhere.
/// </summary>
internal sealed class CloudAccounts
{
    readonly object _gate = new();
    readonly ICloudTokenStore _store;
    readonly Func<JsonArray> _load;
    readonly Action<JsonArray> _save;

    public static CloudAccounts? Shared { get; private set; }

    public static event Action? Changed;

    public static void Configure(ICloudTokenStore store) =>
        Shared = new CloudAccounts(store, () => AppSettings.CloudAccountsJson, AppSettings.SetCloudAccounts);

    public CloudAccounts(ICloudTokenStore store, Func<JsonArray> load, Action<JsonArray> save)
    {
        _store = store;
        _load = load;
        _save = save;
    }

    /// <summary>Entries that don't parse are dropped; a repeated account keeps its last entry.</summary>
    public IReadOnlyList<CloudAccount> All
    {
        get { lock (_gate) return Read(); }
    }

    List<CloudAccount> Read() => [.. _load().Select(CloudAccount.Parse).OfType<CloudAccount>().GroupBy(a => a.Key).Select(g => g.Last())];

    void Write(IEnumerable<CloudAccount> accounts)
    {
        var array = new JsonArray();
        foreach (var account in accounts) array.Add(account.ToJson());
        _save(array);
    }

    static string TokenKey(CloudAccount account) => "cloud:" + account.Key;

    public CloudAccount? Find(CloudProvider provider, string accountId) =>
        All.FirstOrDefault(a => a.Provider == provider && a.Id == accountId);

    /// <summary>Keeps the account (signed in) and its tokens; an account signing in again keeps its place.</summary>
    public CloudAccount Add(CloudAccount account, CloudTokens tokens)
    {
        account = account with { SignedOut = false };
        lock (_gate)
        {
            _store.Set(TokenKey(account), tokens.ToJson());
            var list = Read();
            var at = list.FindIndex(a => a.Key == account.Key);
            if (at >= 0) list[at] = account with { Added = list[at].Added }; else list.Add(account);
            Write(list);
        }
        Changed?.Invoke();
        return account;
    }

    public void Remove(CloudAccount account)
    {
        lock (_gate)
        {
            try { _store.Remove(TokenKey(account)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            Write(Read().Where(a => a.Key != account.Key));
        }
        Changed?.Invoke();
    }

    public CloudTokens? Tokens(CloudAccount account) => CloudTokens.Parse(_store.Get(TokenKey(account)));

    /// <summary>The service refused the account's tokens: it stays listed, to sign in again.</summary>
    public void MarkSignedOut(CloudAccount account)
    {
        lock (_gate)
        {
            var list = Read();
            var at = list.FindIndex(a => a.Key == account.Key);
            if (at < 0 || list[at].SignedOut) return;
            list[at] = list[at] with { SignedOut = true };
            Write(list);
        }
        Changed?.Invoke();
    }

    /// <summary>The account's access token, renewed through its refresh token when it has run out or
    /// when <paramref name="renew"/> says the service refused it.</summary>
    public async Task<string> AccessTokenAsync(CloudAccount account, bool renew, HttpClient http, CancellationToken ct)
    {
        if (Tokens(account) is not { } tokens) { MarkSignedOut(account); throw new CloudException(CloudErrorKind.SignedOut); }
        if (!renew && !tokens.Expired(DateTimeOffset.UtcNow)) return tokens.Access;
        if (tokens.Refresh is not { } refresh)
        {
            if (!renew) return tokens.Access;
            MarkSignedOut(account);
            throw new CloudException(CloudErrorKind.SignedOut);
        }
        try
        {
            var fresh = await CloudOAuth.RefreshAsync(http, account.Provider, refresh, ct).ConfigureAwait(false);
            lock (_gate) _store.Set(TokenKey(account), fresh.ToJson());
            return fresh.Access;
        }
        catch (CloudException e) when (e.Kind == CloudErrorKind.SignedOut)
        {
            MarkSignedOut(account);
            throw;
        }
    }
}
