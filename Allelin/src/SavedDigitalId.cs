/*
 * Keeps, as JSON, a list of digital IDs taken from certificate files: each entry stores only the
 * certificate's public part, in Base64, with its name, issuer, expiry and the file's bare name.
 * Entries are keyed by the lowercase thumbprint. With and Without return new lists that replace or
 * drop entries by that key, and Serialize writes what Parse reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed record SavedDigitalId(string Id, string Name, string Issuer, DateTime Expires, string FileName, string Certificate)
{
	public static string IdOf(X509Certificate2 cert) => cert.Thumbprint.ToLowerInvariant();

	public static SavedDigitalId Of(X509Certificate2 cert, string fileName)
	{
		var id = SigningIdentity.Of(cert);
		return new SavedDigitalId(IdOf(cert), id.Name, id.Issuer, cert.NotAfter.ToUniversalTime(),
			Path.GetFileName(fileName), Convert.ToBase64String(cert.Export(X509ContentType.Cert)));
	}

	public X509Certificate2? PublicCertificate()
	{
		try
		{
			var bytes = Convert.FromBase64String(Certificate);
			// Empty stored text, bad Base64 or unreadable certificate bytes all give null instead
			// of throwing.
			return bytes.Length > 0 ? (X509Certificate2?)new X509Certificate2(bytes) : null;
		}
		catch (Exception exception) when (exception is FormatException or CryptographicException) { return null; }
	}

	public static List<SavedDigitalId> Parse(string? json)
	{
		var result = new List<SavedDigitalId>();
		if (string.IsNullOrWhiteSpace(json)) return result;
		JsonNode? node;
		try { node = JsonNode.Parse(json); }
		catch (JsonException) { return result; }
		if (node is not JsonArray array) return result;
		foreach (var item in array.OfType<JsonObject>())
		{
			var id = Markup.Text(item, "id");
			// Entries whose id is empty or holds anything but ASCII letters and digits are
			// skipped; hex thumbprints pass this check.
			if (id.Length == 0 || !id.All(char.IsAsciiLetterOrDigit)) continue;
			// An unreadable date becomes DateTime.MinValue rather than dropping the entry.
			var expires = DateTime.TryParse(Markup.Text(item, "expires"), CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : DateTime.MinValue;
			// A repeated id replaces the earlier entry, and the later one moves to the end of the
			// list.
			result.RemoveAll(saved => saved.Id == id);
			result.Add(new SavedDigitalId(id, Markup.Text(item, "name"), Markup.Text(item, "issuer"), expires,
				Path.GetFileName(Markup.Text(item, "file")), Markup.Text(item, "certificate")));
		}
		return result;
	}

	public static string Serialize(IEnumerable<SavedDigitalId> list)
		=> new JsonArray(list.Select(saved => (JsonNode)new JsonObject
		{
			// expires is written in UTC with a Z suffix, which Parse reads back as universal time.
			["id"] = saved.Id,
			["name"] = saved.Name,
			["issuer"] = saved.Issuer,
			["expires"] = saved.Expires.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
			["file"] = saved.FileName,
			["certificate"] = saved.Certificate,
		}).ToArray()).ToJsonString();

	public static List<SavedDigitalId> With(IEnumerable<SavedDigitalId> list, SavedDigitalId entry)
	{
		var result = list.ToList();
		var index = result.FindIndex(saved => saved.Id == entry.Id);
		// A matching id keeps its position; a new id goes last.
		if (index >= 0) result[index] = entry; else result.Add(entry);
		return result;
	}

	public static List<SavedDigitalId> Without(IEnumerable<SavedDigitalId> list, string id) => [.. list.Where(saved => saved.Id != id)];
}
