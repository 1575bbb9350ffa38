namespace Allelin;

internal sealed partial class CloudSigningSession
{
    /// <summary>
    /// The account's signature over one hash. Under a batch authorization it spends one of the
    /// batch's signatures; otherwise it asks for this file's code (three tries) and authorizes
    /// just this hash.
    /// </summary>
    private byte[] SignOne(byte[] hash, int index)
    {
        string? sad = null;
        lock (_gate)
        {
            if (_batchSad is not null && _batchLeft > 0) { sad = _batchSad; _batchLeft--; }
        }

        try
        {
            if (sad is not null)
                return Wait(_csc.SignHashAsync(_credential.CredentialID, sad, hash, _credential.SignAlgo));

            for (var attempt = 0; attempt < Tries; attempt++)
            {
                var entered = _ask(new(_credential.Name, attempt > 0, index, _files));
                if (entered is null) throw new SignFailure(CloudSigningText.Cancelled);
                try { sad = Wait(_csc.AuthorizeAsync(_credential.CredentialID, 1, [hash], entered.Trim())); }
                catch (CscException e) when (e.Kind is CscErrorKind.WrongCode) { continue; }
                return Wait(_csc.SignHashAsync(_credential.CredentialID, sad, hash, _credential.SignAlgo));
            }
            throw new SignFailure(CloudSigningText.WrongCode);
        }
        catch (CscException e) { throw new SignFailure(Words(e), e); }
    }
}
