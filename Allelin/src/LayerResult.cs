using System;
using System.Text.Json;

namespace Allelin;

/// <summary>
///   What the page answers to a layer command: whether it worked, and the handful of details the window reports back.
/// </summary>
internal sealed record LayerResult(
	bool Ok,
	string Reason,
	string Message,
	string Name,
	int Moved,
	int Deleted,
	int Changed,
	int Selected) {
	/// <summary>Said when the page's answer is missing or unreadable.</summary>
	public static readonly LayerResult Failed = new(false, "", "That didn't work.", "", 0, 0, 0, 0);

	/// <summary>Parses the page's answer; anything we cannot parse is a failure.</summary>
	public static LayerResult Parse(string raw) {
		// When the answer does not decode, the raw text is parsed as it came.
		string result = Js.DecodeString(raw) ?? raw;

		if (string.IsNullOrWhiteSpace(result))
			return Failed;

		try {
			using JsonDocument document = JsonDocument.Parse(result);
			JsonElement root = document.RootElement;

			if (root.ValueKind != JsonValueKind.Object)
				return Failed;

			// Only a JSON true counts as success; "true" as a string, 1, or a missing flag all
			// read as failure.
			bool ok = root.TryGetProperty("ok", out var flag) && flag.ValueKind == JsonValueKind.True;
			string message = PageMessage.Str(root, "message");

			// A failure with no message gets the stock wording, and negative counts read as zero.
			return new LayerResult(
				ok,
				PageMessage.Str(root, "reason"),
				message.Length > 0 || ok ? message : "That didn't work.",
				PageMessage.Str(root, "name"),
				Math.Max(0, PageMessage.Int(root, "moved")),
				Math.Max(0, PageMessage.Int(root, "deleted")),
				Math.Max(0, PageMessage.Int(root, "changed")),
				Math.Max(0, PageMessage.Int(root, "selected")));
		} catch (JsonException) {
			return Failed;
		}
	}
}
