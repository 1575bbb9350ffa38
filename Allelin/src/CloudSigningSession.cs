using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Allelin;

/// <summary>What the dialogue is asked, and the line it is asked with, because either can be a retry.</summary>
internal sealed record CodeRequest(string Certificate, bool Retry, int File = 0, int Files = 0)
{
    /// <summary>
    /// The retry wording is the same as CloudSigningText.WrongCode.
    /// </summary>
    public string Text => Retry
        ? "That code didn't work. Codes change every 30 seconds — try the new one."
        : CloudSigningText.CodePrompt(Certificate);

    /// The file in a batch, when there is more than one.
    public string? FileLine => File > 0 && Files > 1 ? CloudSigningText.FileOf(File, Files) : null;
}

/// <summary>
/// One signing run against a cloud account: the credential, the CSC client, and the
/// person asked for the code.
///
/// A batch can ask once: AuthorizeBatch gets one code from the person and has the account
/// authorize every file in the batch with it.
/// </summary>
internal sealed partial class CloudSigningSession(
    CloudCredential credential,
    CscClient csc,
    Func<CodeRequest, string?> ask,
    int files = 1,
    Func<SignerInfo, byte[]>? timestamp = null)
{
    /// How many codes are asked for before giving up.
    public const int Tries = 3;

    private readonly CloudCredential _credential = credential;
    private readonly CscClient _csc = csc;
    private readonly Func<CodeRequest, string?> _ask = ask;
    /// <summary>
    /// Zero or a negative count is treated as a single file.
    /// </summary>
    private readonly int _files = Math.Max(1, files);
    private readonly Func<SignerInfo, byte[]>? _timestamp = timestamp;
    private string? _batchSad;
    private int _batchLeft, _signed;
    /// <summary>
    /// Guards _batchSad, _batchLeft and _signed, which concurrent Sign calls may reach.
    /// </summary>
    private readonly object _gate = new();

    /// A session for credential through the connected accounts, timestamped by the SSL.com authority.
    public static CloudSigningSession For(CloudCredential credential, Func<CodeRequest, string?> ask, int files = 1, HttpClient? http = null)
    {
        // Without connected accounts there is no source of tokens, so the person is told to
        // connect again.
        var accounts = CloudSigningAccounts.Shared ?? throw new SignFailure(CloudSigningText.ConnectAgain(credential.ProviderName));
        http ??= CloudHttp.Shared;
        // The token is asked of accounts on each request, not captured once here.
        var client = new CscClient(http, credential.Csc, ct => accounts.AccessTokenAsync(credential.AccountID, http, ct));
        return new CloudSigningSession(credential, client, ask, files, info => Rfc3161.Fetch(http, CloudConfig.Env("ALLELIN_TIMESTAMP_HOST") ?? "http://ts.ssl.com", info));
    }

    /// Whether the batch is being signed under the one code AuthorizeBatch got.
    public bool OneCode { get; private set; }

    /// Asks for a code through ask until the account accepts one: three tries, one authorization.
    /// Returns whether the account authorized the whole batch; a no-op under 2 files,
    /// where every file gets its own code at sign time.
    public bool AuthorizeBatch()
    {
        if (_files < 2) return false;

        for (var attempt = 0; attempt < Tries; attempt++)
        {
            // File and Files stay 0, so the dialogue shows no file line. Tries after the first use
            // the retry wording.
            var entered = _ask(new(_credential.Name, Retry: attempt > 0));
            // Null from ask is a cancel. It ends the run instead of using up a try.
            if (entered is null) throw new SignFailure(CloudSigningText.Cancelled);

            try
            {
                // Trimming drops spaces pasted around the code. _files asks the account for one
                // signature per file.
                var sad = Wait(_csc.AuthorizeAsync(_credential.CredentialID, _files, null, entered.Trim()));
                // The SAD and its remaining count are set together, so a reader never sees one
                // without the other.
                lock (_gate) { _batchSad = sad; _batchLeft = _files; }
                return OneCode = true;
            }
            catch (CscException e) when (e.Kind is CscErrorKind.WrongCode) { } // Another code.
            catch (CscException e) when (e.Kind is CscErrorKind.SignedOut or CscErrorKind.Http) { return false; } // Falls back to a code per file.
            catch (CscException e) { throw new SignFailure(Words(e)); }
        }

        // Reached only after Tries wrong codes in a row.
        throw new SignFailure(CloudSigningText.WrongCode);
    }

    /// One CMS for data, its hash signed by the account through SignOne. A failure there is
    /// raised as the account gave it.
    public byte[] Sign(byte[] data)
    {
        int index;
        // Numbers files 1, 2, 3 in call order. The lock gives concurrent calls distinct numbers.
        lock (_gate) index = ++_signed;
        var leaf = _credential.Leaf();

        try
        {
            var chain = _credential.Intermediates();

            // A SignFailure thrown inside SignHash can come out of SignedCms wrapped. It is kept
            // here so it can be rethrown as raised.
            SignFailure? failure = null;
            // Only "ec" selects ECDsa, and anything else is RSA. The public key comes from leaf,
            // so the algorithm matches the certificate.
            AsymmetricAlgorithm key = _credential.KeyAlgorithm == "ec"
                ? new CscECDsa(leaf.GetECDsaPublicKey() ?? throw new SignFailure(CloudSigningText.CertificateUnreadable(_credential.ProviderName)), hash =>
                {
                    try { return SignOne(hash, index); } catch (SignFailure e) { failure = e; throw; }
                })
                : new CscRsa(leaf.GetRSAPublicKey() ?? throw new SignFailure(CloudSigningText.CertificateUnreadable(_credential.ProviderName)), hash =>
                {
                    try { return SignOne(hash, index); } catch (SignFailure e) { failure = e; throw; }
                });
            try
            {
                return CloudCms.Create(data, leaf, chain, key, timestamp: _timestamp);
            }
            catch (Exception) when (failure is not null)
            {
                throw failure; // The account's answer, said in its words.
            }
            finally
            {
                // The key is disposed before the leaf whose public key it was built from.
                key.Dispose();
            }
        }
        finally
        {
            leaf.Dispose();
        }
    }

    /// <summary>
    /// SignedOut becomes the reconnect prompt. Other kinds keep the account's own message.
    /// </summary>
    string Words(CscException e) => e.Kind == CscErrorKind.SignedOut ? CloudSigningText.ConnectAgain(_credential.ProviderName) : e.Message;

    /// Async called from synchronous code.
    static T Wait<T>(Task<T> task) => task.ConfigureAwait(false).GetAwaiter().GetResult();
}

/// The signer for an identity: its own certificate, or a session against its cloud account.
internal static class SignerFor
{
    public static (Func<byte[], byte[]> Sign, CloudSigningSession? Session) Make(SigningIdentity identity, Func<CodeRequest, string?> ask, int files = 1)
    {
        var cloud = identity.Cloud;
        if (cloud is null)
            return (data => DigitalSign.CreateCms(data, identity.Certificate), null);

        var session = CloudSigningSession.For(cloud, ask, files);
        return (session.Sign, session);
    }
}
