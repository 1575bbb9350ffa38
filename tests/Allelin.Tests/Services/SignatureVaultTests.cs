using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Signature pictures in the Tool Chest are sealed with the signature key at rest and opened again.
public class SignatureVaultTests
{
    sealed class FixedKey(byte[] key) : ISignatureKeyProvider
    {
        public byte[] Key() => key;
    }

    [Fact]
    public void Signatures_are_sealed_other_entries_stay_plain_and_both_open_again()
    {
        SignatureVault.Provider ??= new FixedKey(new byte[32]);
        const string signature = """{"type":"placed","name":"Ada","signature":"draw","image":"data:image/png;base64,AA=="}""";
        const string cloud = """{"type":"cloud","name":"Red cloud"}""";

        var stored = SignatureVault.SealAll([signature, cloud]);

        Assert.StartsWith("sealed:v1:", stored[0]);
        Assert.DoesNotContain("image/png", stored[0]);
        Assert.Equal(cloud, stored[1]);
        Assert.Equal([signature, cloud], SignatureVault.OpenAll(stored, out var missed));
        Assert.False(missed);
        // A signature stored plain (an older file) asks to be sealed.
        SignatureVault.OpenAll([signature], out missed);
        Assert.True(missed);
    }
}
