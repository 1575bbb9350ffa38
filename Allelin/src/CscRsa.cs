using System.Security.Cryptography;

namespace Allelin;

/// <summary>
/// An RSA key whose private half lives with a cloud signing account: the public parameters are the
/// certificate's, and SignHash hands the hash to the account.
/// </summary>
internal sealed class CscRsa(RSA publicKey, Func<byte[], byte[]> sign) : RSA
{
    public override int KeySize { get => publicKey.KeySize; set { } }
    public override KeySizes[] LegalKeySizes => publicKey.LegalKeySizes;
    public override RSAParameters ExportParameters(bool includePrivateParameters) =>
        includePrivateParameters ? throw new CryptographicException("The private key is held by the signing account.") : publicKey.ExportParameters(false);
    public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();
    public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => sign(hash);
    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) =>
        publicKey.VerifyHash(hash, signature, hashAlgorithm, padding);
    protected override void Dispose(bool disposing) { if (disposing) publicKey.Dispose(); base.Dispose(disposing); }
}
