using System.Formats.Asn1;
using System.Security.Cryptography;

namespace Allelin;

/// <summary>The ECDSA twin of <see cref="CscRsa"/>. The account answers DER; the framework wants r‖s.</summary>
internal sealed class CscECDsa(ECDsa publicKey, Func<byte[], byte[]> sign) : ECDsa
{
    /// <summary>
    /// Setting KeySize is ignored, so the size is always the certificate key's.
    /// </summary>
    public override int KeySize { get => publicKey.KeySize; set { } }
    public override KeySizes[] LegalKeySizes => publicKey.LegalKeySizes;
    public override ECParameters ExportParameters(bool includePrivateParameters) =>
        includePrivateParameters ? throw new CryptographicException("The private key is held by the signing account.") : publicKey.ExportParameters(false);
    /// <summary>
    /// Private values are never exported here, whatever the flag asks.
    /// </summary>
    public override ECParameters ExportExplicitParameters(bool includePrivateParameters) => publicKey.ExportExplicitParameters(false);
    public override void ImportParameters(ECParameters parameters) => throw new NotSupportedException();
    public override void GenerateKey(ECCurve curve) => throw new NotSupportedException();
    /// <summary>
    /// Width is the byte length of one half. For example, a 256-bit key gives 32 bytes and a
    /// 521-bit key gives 66, so r‖s is 64 or 132 bytes.
    /// </summary>
    public override byte[] SignHash(byte[] hash) => Ieee(sign(hash), (KeySize + 7) / 8);
    public override bool VerifyHash(byte[] hash, byte[] signature) => publicKey.VerifyHash(hash, signature);
    protected override void Dispose(bool disposing) { if (disposing) publicKey.Dispose(); base.Dispose(disposing); }

    /// <summary>A DER SEQUENCE of r and s as fixed-width r‖s; an answer already that wide is kept.</summary>
    internal static byte[] Ieee(byte[] signature, int width)
    {
        // An answer exactly twice the width is taken as r‖s already and isn't parsed as DER.
        if (signature.Length == 2 * width) return signature;
        var reader = new AsnReader(signature, AsnEncodingRules.DER).ReadSequence();
        var r = reader.ReadIntegerBytes().ToArray();
        var s = reader.ReadIntegerBytes().ToArray();
        var result = new byte[2 * width];
        Fit(r, result.AsSpan(0, width));
        Fit(s, result.AsSpan(width, width));
        return result;

        static void Fit(byte[] n, Span<byte> into)
        {
            // DER integers can carry a leading zero byte for the sign. For example, a 33-byte r
            // starting with 0 still fits 32 bytes once trimmed.
            var trimmed = n.AsSpan().TrimStart((byte)0);
            if (trimmed.Length > into.Length) throw new CryptographicException("The account's signature doesn't fit the key.");
            // Right-aligning left-pads a short value with zeros, which keeps its numeric value.
            trimmed.CopyTo(into[(into.Length - trimmed.Length)..]);
        }
    }
}
