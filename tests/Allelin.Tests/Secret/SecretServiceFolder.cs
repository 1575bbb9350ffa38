using System.Reflection;
using Allelin;
using Xunit;

namespace Allelin.Tests.Keyring;

// The keyring tests share the session's Secret Service and the callers' static state, so they run
// one after another, with the settings folder (where the fallback files go) in a folder of their own,
// removed when they are done.
[CollectionDefinition(Name)]
public class SecretServiceFolder : ICollectionFixture<SecretServiceFolder>, IDisposable
{
    public const string Name = "Secret Service";

    public static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "allelin-keyring-" + Environment.ProcessId);

    public static void Use()
    {
        Directory.CreateDirectory(Path);
        AppSettings.UseFolderForTests(Path);
    }

    /// <summary>Where a caller's file fallback (its FileTokenStore) keeps the tokens.</summary>
    public static string FileOf(Type caller) =>
        ((FileTokenStore)caller.GetField("Fallback", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).FilePath;

    public void Dispose()
    {
        if (Directory.Exists(Path)) Directory.Delete(Path, recursive: true);
    }
}
