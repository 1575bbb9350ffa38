/*
 * Checks the guard that lets a save over a synced file go ahead only while the disk copy still
 * hashes to what the writer read. Expect pulls that hash out of a query string, Hash gives a
 * file's lowercase hex SHA-256, and Allows compares the two. Allows also passes when there is no
 * file yet or no expected hash.
 */
using System.Security.Cryptography;
using System.Text;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Save over a synced file: the commit names the copy it read, and a changed disk copy refuses it.
public class SyncWriteGuardTests
{
    const string Hex = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Only a value of exactly 64 hex digits counts. Upper case folds to lower and a leading
    /// encoded space is dropped. A first expect that is malformed, a value too long or not hex, and
    /// a key that only starts with expect all give null.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("", null)]
    [InlineData("?expect=" + Hex, Hex)]
    [InlineData("a=1&expect=%200123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef", Hex)]
    [InlineData("expect=abc&expect=" + Hex, null)]
    [InlineData("expect=" + Hex + "00", null)]
    [InlineData("expect=zz23456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", null)]
    [InlineData("=x&expectation=" + Hex, null)]
    public void Expect_reads_only_the_first_well_formed_hash(string? query, string? expect) =>
        Assert.Equal(expect, SyncWriteGuard.Expect(query));

    [Fact]
    public void A_changed_disk_copy_refuses_the_commit()
    {
        var path = Path.Combine(Path.GetTempPath(), "allelin-guard-" + Guid.NewGuid() + ".pdf");
        try
        {
            Assert.True(SyncWriteGuard.Allows(path, Hex)); // nothing on disk stands against it
            File.WriteAllText(path, "first");
            // Computed here from the written bytes so that Hash is checked against plain SHA-256,
            // not against itself.
            var read = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("first"))).ToLowerInvariant();
            Assert.Equal(read, SyncWriteGuard.Hash(path));
            Assert.True(SyncWriteGuard.Allows(path, read));
            Assert.True(SyncWriteGuard.Allows(path, null));
            File.WriteAllText(path, "changed by someone else");
            Assert.False(SyncWriteGuard.Allows(path, read));
        }
        finally { File.Delete(path); }
    }
}
