using System.Net.Http;

namespace Allelin;

/// <summary>Signs an account in: open the browser at the consent page, wait

/// for the browser to come back over the loopback address, trade the answer

/// for tokens, and ask whose account the tokens sign in as.</summary>
internal static class CloudSignIn
{
    /// <param name="provider">The provider being signed in to; it must be

    /// configured, or the refusal is the not-configured one.</param>
    /// <param name="accounts">Where the account is kept once the sign-in ends.</param>
    /// <param name="openBrowser">Hands the browser the consent page; opening

    /// it is the caller's to do.</param>
    /// <param name="http">Override in tests.</param>
    /// <returns>The account that is now signed into Allelin.</returns>
    /// <exception cref="CloudException">When the sign-in fails or is

    /// cancelled.</exception>
    public static async Task<CloudAccount> RunAsync(
        CloudProvider provider,
        CloudAccounts accounts,
        Action<string> openBrowser,
        CancellationToken ct,
        HttpClient? http = null) =>
        (await SignInAsync(provider, accounts, openBrowser, ct, http).ConfigureAwait(false)).Account;

    /// <summary>Signs an account in and returns, beside it, the file

    /// identifiers the provider's picker chose.</summary>
    public static async Task<(CloudAccount Account, IReadOnlyList<string> PickedIds)> SignInAsync(
        CloudProvider provider,
        CloudAccounts accounts,
        Action<string> openBrowser,
        CancellationToken ct,
        HttpClient? http = null,
        CloudPickerMode? picker = null, string? loginHint = null)
    {
        // This check runs before a port is taken or the browser is opened.
        if (!CloudConfig.IsConfigured(provider))
        {
            throw new CloudException(CloudErrorKind.NotConfigured);
        }

        http ??= CloudHttp.Shared;

        using LoopbackReceiver receiver = LoopbackReceiver.Start();
            // A fresh verifier and state are made for each attempt. Only the verifier's challenge
            // goes into the browser address.
            string verifier = OAuthPkce.NewVerifier();
            string state = OAuthPkce.NewState();
            string name = CloudProviders.Name(provider);
            openBrowser(CloudOAuth.AuthorizeUrl(
                provider, CloudConfig.ClientId(provider), receiver.RedirectUri,
                state, OAuthPkce.Challenge(verifier), picker, loginHint));

            // Five minutes from the moment the browser is handed over.
            LoopbackAnswer answer = await receiver.WaitAsync(state, name, ct).ConfigureAwait(false);
            string? code = answer.Code;
            if (code == null)
            {
                string? why = answer.Error;
                // These errors mean the user backed out, so they show as cancelled rather than as
                // a refusal.
                if (why is "access_denied" or "user_cancelled" or "consent_required")
                {
                    throw new CloudException(CloudErrorKind.Cancelled);
                }

                throw new CloudException(CloudErrorKind.Refused,
                    CloudWords.SignInRefused(name, answer.Description is { Length: > 0 } d ? d : answer.Error ?? ""));
            }

            // The exchange sends the same redirect address the consent page used.
            CloudTokens tokens = await CloudOAuth.ExchangeAsync(
                    http, provider, code, receiver.RedirectUri, verifier, ct)
                .ConfigureAwait(false);

            // The account isn't stored yet, so this transport always hands back the access token
            // just obtained.
            var transport = new CloudTransport(http, (_, _) => Task.FromResult(tokens.Access), null);
            CloudIdentity identity = await CloudClients.Create(provider, transport)
                .AccountAsync(ct).ConfigureAwait(false);
            var account = new CloudAccount(
                provider, identity.Id, identity.DisplayName, identity.Email, DateTimeOffset.UtcNow, false);
            // The account is saved only after the identity lookup succeeds. A failure before this
            // point stores nothing.
            return (accounts.Add(account, tokens), answer.PickedIds);
    }

    /// <summary>Revokes the account's tokens when it has any, and removes the

    /// account either way.</summary>
    public static async Task SignOutAsync(
        CloudAccounts accounts, CloudAccount account, HttpClient? http = null)
    {
        // With no tokens, no revoke call is made. If revoking throws, Remove is not reached and
        // the account stays.
        if (accounts.Tokens(account) is { } tokens)
        {
            await CloudOAuth.RevokeAsync(http ?? CloudHttp.Shared, account.Provider, tokens)
                .ConfigureAwait(false);
        }

        accounts.Remove(account);
    }

    /// <summary>The sentence an exception is shown as.</summary>
    /// <remarks>A cancelled sign-in gets a fixed sentence; any other failure

    /// is shown as its message.</remarks>
    public static string Reason(Exception e) =>
        e is CloudException { Kind: CloudErrorKind.Cancelled } ? "The sign-in was cancelled."
            : e.Message;
}
