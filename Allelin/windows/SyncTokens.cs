using System.Text;

namespace Allelin;

/// <summary>
/// Allelin Sync access tokens in the Windows program (the Linux program's, ../src/SyncTokens.cs,
/// keeps them in the Secret Service): one file under the app data folder, each token sealed to
/// the user with DPAPI.
/// </summary>
internal static class SyncTokens
{
    static readonly FileTokenStore Store = new(
        Path.Combine(AppSettings.AppDataFolder, "sync-tokens.json"),
        new Edition.DpapiProtector(Encoding.UTF8.GetBytes("Allelin.SyncTokens")));

    public static string? Get(string? server) => Store.Get(SyncServers.Normalize(server));

    public static void Set(string? server, string token) => Store.Set(SyncServers.Normalize(server), token);

    /// <summary>A file error is logged rather than thrown, so a sign-out still finishes.</summary>
    public static void Remove(string? server)
    {
        try { Store.Remove(SyncServers.Normalize(server)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("[sync] " + Store.FilePath + ": " + e.Message);
        }
    }
}
