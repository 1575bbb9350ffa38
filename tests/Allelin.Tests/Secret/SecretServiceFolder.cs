using Allelin;
using Xunit;

namespace Allelin.Tests.Keyring;

// The keyring tests share the session's Secret Service and the callers' static state, so they run
// one after another, with the settings folder (where the fallback files go) in a folder of their own.
[CollectionDefinition(Name)]
public class SecretServiceFolder
{
    public const string Name = "Secret Service";

    public static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "allelin-keyring-" + Environment.ProcessId);

    public static void Use()
    {
        Directory.CreateDirectory(Path);
        AppSettings.UseFolderForTests(Path);
    }
}
