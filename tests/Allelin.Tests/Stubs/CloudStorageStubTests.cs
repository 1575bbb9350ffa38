/*
 * Signs in to a local storage server through the program's sign-in flow. It then uses the
 * program's client to create a folder, upload a file of random bytes, list it and download it.
 * Each provider runs once with a small file and once with a 9 MiB one. Accounts live in memory:
 * token items in MemoryStore, and the saved account list in a local JsonArray replaced by the
 * setter.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Allelin;
using Stubs;
using Xunit;

namespace Allelin.Tests.Stubs;

// The cloud storage stand-in (stubs/CloudStorage): signed in through the program's own OAuth flow
// and loopback receiver, then a file uploaded, listed and downloaded again by the program's client.
[Collection(StandIns.Name)]
public class CloudStorageStubTests
{
    /// <summary>
    /// Holds token items in a dictionary for the test's lifetime; Get returns null for a missing
    /// key.
    /// </summary>
    sealed class MemoryStore : ICloudTokenStore
    {
        readonly Dictionary<string, string> _items = new();
        public string Get(string key) => _items.GetValueOrDefault(key);
        public void Set(string key, string value) => _items[key] = value;
        public void Remove(string key) => _items.Remove(key);
    }

    [Theory]
    [InlineData("dropbox", 2_000)]
    [InlineData("dropbox", 9 * 1024 * 1024)]
    [InlineData("googledrive", 2_000)]
    [InlineData("googledrive", 9 * 1024 * 1024)]
    public async Task File_goes_up_is_listed_and_comes_back(string provider, int size)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var server = new CloudStorageServer(Path.Combine(folder, "cloud"));
        await using var app = server.App;
        using var cloudhost = StandIns.Env("ALLELIN_CLOUD_HOST", server.Url);
        using var http = new HttpClient();
        var saved = new JsonArray();
        // The getter and setter share the same local, so whatever CloudAccounts saves is what it
        // reads back.
        var accounts = new CloudAccounts(new MemoryStore(), () => saved, a => saved = a);

        // In place of a browser, the URL opener fires an unawaited GET with the test's HttpClient;
        // RunAsync returns the account once sign-in completes.
        var account = await CloudSignIn.RunAsync(CloudProviders.Find(provider)!.Value, accounts, url => _ = http.GetAsync(url), CancellationToken.None, http);
        var client = CloudClients.For(accounts, account, http);
        // The first root is the parent of the new Jobs folder.
        var root = (await client.RootsAsync(CancellationToken.None))[0];
        var jobs = await client.NewFolderAsync(root, "Jobs", CancellationToken.None);
        var file = Path.Combine(folder, "plan.pdf");
        File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(size));
        var uploaded = await client.UploadAsync(file, jobs, "plan.pdf", null, null, CancellationToken.None);
        // The new folder must hold exactly one entry, the uploaded file.
        var listed = Assert.Single(await client.ListAsync(jobs, CancellationToken.None));
        var back = Path.Combine(folder, "back.pdf");
        var downloaded = await client.DownloadAsync(listed, back, null, CancellationToken.None);

        Assert.Equal(CloudStorageServer.DisplayName, account.DisplayName);
        Assert.Equal(uploaded.Id, listed.Id);
        Assert.Equal(uploaded.VersionId, downloaded.VersionId);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(back));
        // The upload must also land on disk under the server's root at Jobs/plan.pdf, byte for
        // byte.
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(server.Root, "Jobs", "plan.pdf")));
    }
}
