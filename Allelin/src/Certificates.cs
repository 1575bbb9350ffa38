/*
 * Holds the fixed settings of the cloud signing provider and the switches that show its
 * certificate offer and cloud signing, most of them re-read from environment variables through
 * CloudConfig.Env on each access. Both Shown flags are true only when their variable is exactly
 * "1", since Compiled is false. For the authorize, token and CSC addresses, an ALLELIN_CSC_HOST
 * value wins over the sandbox switch, which in turn wins over the production hosts.
 * DesktopRedirect and DesktopState both take the local listener port: the loopback redirect
 * carries it in its address, the relay redirect doesn't, and DesktopState puts it into state, so
 * port 8123 with nonce "abc" gives "p8123.abc".
 */
using System;
using System.Collections.Generic;

namespace Allelin;

internal static class CertificateOffer
{
	static readonly bool Compiled = false;
	public static bool Shown => Compiled || CloudConfig.Env("ALLELIN_CERT_OFFER") == "1";
	public const string Url = "https://affiliates.ssl.com/2207.html";
	public const string IndividualUrl = "https://affiliates.ssl.com/idevaffiliate.php?id=2207&url=352";
	public const string OrganizationUrl = "https://affiliates.ssl.com/idevaffiliate.php?id=2207&url=353";
	/// <summary>
	/// Organization gets the organization link; every other Kind gets the individual one.
	/// </summary>
	public static string UrlFor(SigningWizard.Kind kind) => kind == SigningWizard.Kind.Organization ? OrganizationUrl : IndividualUrl;
}

internal static class CloudSigningFeature
{
	static readonly bool Compiled = false;
	public static bool Shown => Compiled || CloudConfig.Env("ALLELIN_CLOUD_SIGNING") == "1";
}

internal static class SigningConfig
{
	public const string ProviderId = "sslcom";
	public const string ProviderName = "SSL.com";
	const string CompiledClientId = "";
	public const string Scope = "service";
	public const string RelayRedirect = "https://www.signing-relay.example/oauth/signing";
	public const string RedirectPath = "/signing/callback";
	public const string TimestampUrl = "http://ts.ssl.com";

	public enum RedirectModes { Relay, Direct }
	// `ALLELIN_SSLCOM_REDIRECT=direct` (or `loopback`) forces the loopback path; otherwise the relay is used.
	public static RedirectModes RedirectMode =>
		(CloudConfig.Env("ALLELIN_SSLCOM_REDIRECT")?.ToLowerInvariant() is "direct" or "loopback")
			? RedirectModes.Direct
			: RedirectModes.Relay;

	public static string DesktopRedirect(int port) => RedirectMode == RedirectModes.Direct ? RedirectUri(port) : RelayRedirect;
	// Embeds the listener port in `state` (`p<port>.<nonce>`).
	public static string DesktopState(int port, string nonce) => "p" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + nonce;
	public static bool Sandbox => CloudConfig.Env("ALLELIN_SSLCOM_SANDBOX") == "1";
	/// <summary>
	/// The override host is joined as given, so host "h" yields "h/csc/v0/", and a trailing slash
	/// on the host would give a double slash.
	/// </summary>
	public static string CscBaseUrl => CloudConfig.Env("ALLELIN_CSC_HOST") is { } host ? host + "/csc/v0/" : Sandbox ? "https://cs-try.ssl.com/csc/v0/" : "https://cs.ssl.com/csc/v0/";
	public static string AuthorizeUrl => CloudConfig.Env("ALLELIN_CSC_HOST") is { } host ? host + "/oauth2/authorize" : Sandbox ? "https://oauth-sandbox.ssl.com/oauth2/authorize" : "https://login.ssl.com/oauth2/authorize";
	public static string TokenUrl => CloudConfig.Env("ALLELIN_CSC_HOST") is { } host ? host + "/oauth2/token" : Sandbox ? "https://oauth-sandbox.ssl.com/oauth2/token" : "https://login.ssl.com/oauth2/token";
	public static readonly string? RevokeEndpoint;
	public static string ClientId => CloudConfig.Env("ALLELIN_SSLCOM_CLIENT_ID") ?? CompiledClientId;
	public static string ClientSecret => CloudConfig.Env("ALLELIN_SSLCOM_CLIENT_SECRET") ?? "";
	/// <summary>
	/// An environment client id takes precedence over CompiledClientId, and the provider counts as
	/// configured only when the resulting id is non-empty.
	/// </summary>
	public static bool IsConfigured => ClientId.Length > 0;
	public static string AccountUrl => Sandbox ? "https://sandbox.ssl.com/account" : "https://secure.ssl.com/account";

	public static IReadOnlyList<int> RedirectPorts => CloudConfig.RedirectPorts;
	/// <summary>
	/// Invariant culture keeps the port in ASCII digits under any locale; port 8123 ends the host
	/// part with :8123, and RedirectPath follows it.
	/// </summary>
	public static string RedirectUri(int port) => "http://127.0.0.1:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + RedirectPath;
	/// <summary>
	/// Each account id gets its own stored-token key under one shared prefix.
	/// </summary>
	public static string TokenKey(string accountId) => "signing:sslcom:" + accountId;
}
