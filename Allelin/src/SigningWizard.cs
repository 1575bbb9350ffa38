/*
 * Models a step-by-step guide for setting up a digital signing identity as pure data: the steps,
 * the two roads, the kinds, their string forms, and the path each road walks. Next, Back,
 * Indicator and Titles each rebuild that path from the choice and an optional cloud flag. When the
 * flag is null they fall back to CloudSigningFeature.Shown, so a caller that passes the flag to
 * one should pass the same flag to the others. SigningWizardProgress turns the road, kind, step
 * and waiting time into JSON kept through AppSettings. Load drops saved progress whose step is no
 * longer on its road's path. SigningWizardText holds the text shown to a person, plus a few
 * builders that fill in names, dates and step counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// What the guide asks next.
///
/// Pure: which steps there are, where Next and Back go, what the step indicator and the window title
/// say. Nothing here opens a dialog, so tests can walk every path without a display.
internal static class SigningWizard
{
	/// <summary>
	/// Declaration order is not walk order: Path decides which steps appear and in what sequence,
	/// and Raw/ParseStep give the strings that are saved.
	/// </summary>
	public enum Step { Intro, Have, Kind, Buy, SetUp, Connect, Test }

	/// Two roads: use an identity you already have, or get one from SSL.com.
	public enum Choice { Have, Get }

	/// Whose name, and whether also a firm's, the certificate attests.
	public enum Kind { Individual, Organization }

	/// <summary>
	/// Any value not listed, Test included, falls to "test"; ParseStep reads each of these strings
	/// back to the same step, so saved progress round-trips.
	/// </summary>
	public static string Raw(Step s) => s switch
	{
		Step.Intro => "intro",
		Step.Have => "have",
		Step.Kind => "kind",
		Step.Buy => "buy",
		Step.SetUp => "setUp",
		Step.Connect => "connect",
		_ => "test",
	};

	/// <summary>
	/// Anything other than Have is written as "get".
	/// </summary>
	public static string Raw(Choice c) => c == Choice.Have ? "have" : "get";

	/// <summary>
	/// Anything other than Organization is written as "individual".
	/// </summary>
	public static string Raw(Kind k) => k == Kind.Organization ? "organization" : "individual";

	/// <summary>
	/// Matching is exact and case-sensitive: "SetUp" or "Intro" give null, as do empty or missing
	/// values.
	/// </summary>
	public static Step? ParseStep(string s) => s switch
	{
		"intro" => Step.Intro,
		"have" => Step.Have,
		"kind" => Step.Kind,
		"buy" => Step.Buy,
		"setUp" => Step.SetUp,
		"connect" => Step.Connect,
		"test" => Step.Test,
		_ => null,
	};

	/// <summary>
	/// A null argument, which Str returns for a missing key, also lands on the null arm.
	/// </summary>
	public static Choice? ParseChoice(string s) => s switch { "have" => Choice.Have, "get" => Choice.Get, _ => null };
	public static Kind? ParseKind(string s) => s switch { "individual" => Kind.Individual, "organization" => Kind.Organization, _ => null };

	/// The steps a choice walks. Without cloud signing, the Get road ends on Have, where the issued ID is imported.
	public static IReadOnlyList<Step> Path(Choice? choice, bool? cloud = null) => choice switch
	{
		Choice.Have => [Step.Intro, Step.Have],
		Choice.Get when cloud ?? CloudSigningFeature.Shown => [Step.Intro, Step.Kind, Step.Buy, Step.SetUp, Step.Connect, Step.Test],
		Choice.Get => [Step.Intro, Step.Kind, Step.Buy, Step.SetUp, Step.Have],
		_ => [Step.Intro],
	};

	/// Whether the build offers getting an ID at all.
	public static bool OffersGet => CertificateOffer.Shown;

	/// Where Next goes, or null on the last step.
	public static Step? Next(Step step, Choice? choice, bool? cloud = null)
	{
		// The path is rebuilt on each call, so a change to the cloud setting between calls changes
		// where Next goes.
		var path = Path(choice, cloud).ToList();
		var i = path.IndexOf(step);
		// A step not on the path gives i = -1 and so null, like the last step: on the cloud Get
		// road, Test is index 5 of 6 and has no next, while Buy (index 2) goes to SetUp. Without
		// cloud, SetUp goes to Have.
		return i >= 0 && i + 1 < path.Count ? path[i + 1] : null;
	}

	/// Where Back goes, or null on the first step.
	public static Step? Back(Step step, Choice? choice, bool? cloud = null)
	{
		var path = Path(choice, cloud).ToList();
		var i = path.IndexOf(step);
		// Index 0 (Intro) and a step not on the path (index -1) both give null.
		return i > 0 ? path[i - 1] : null;
	}

	/// "Step 3 of 6" for the step that's showing. Before a choice is made, it counts the path the build offers first.
	public static string Indicator(Step step, Choice? choice, bool? cloud = null)
	{
		// With no choice yet, the count follows Get when the build offers it and Have otherwise,
		// so the first screen already shows a total such as "Step 1 of 6" or "Step 1 of 2".
		var path = Path(choice ?? (OffersGet ? Choice.Get : Choice.Have), cloud).ToList();
		var i = path.IndexOf(step);
		// A step missing from the path is clamped to the first position; for example, Kind on the
		// cloud Get road is index 1, giving "Step 2 of 6", and on the road without cloud "Step 2
		// of 5".
		return SigningWizardText.StepOf(Math.Max(0, i) + 1, path.Count);
	}

	/// The title of each step on the path.
	public static IReadOnlyList<string> Titles(Choice? choice, bool? cloud = null)
		=> Path(choice ?? (OffersGet ? Choice.Get : Choice.Have), cloud).Select(s => SigningWizardText.Title(s, cloud)).ToList();
}

/// What the guide keeps between openings, on this computer: the road, the kind, the step it was left on,
/// and since when it has been waiting.
internal sealed record SigningWizardProgress(
	SigningWizard.Choice Choice,
	SigningWizard.Kind? Kind,
	SigningWizard.Step Step,
	DateTime? WaitingSince)
{
	/// <summary>
	/// Choice and step are always written; kind and waitingSince only when present, and Parse
	/// treats their absence as null.
	/// </summary>
	public JsonObject ToJson()
	{
		var o = new JsonObject { ["choice"] = SigningWizard.Raw(Choice), ["step"] = SigningWizard.Raw(Step) };
		if (Kind is { } k) o["kind"] = SigningWizard.Raw(k);
		// The time is converted to UTC and written with a literal T, colons and Z under the
		// invariant culture, so the stored text does not depend on the local time zone or
		// separators, e.g. "2024-05-01T09:30:00Z".
		if (WaitingSince is { } w) o["waitingSince"] = w.ToUniversalTime().ToString(@"yyyy-MM-dd\THH\:mm\:ss\Z", CultureInfo.InvariantCulture);
		return o;
	}

	/// <summary>
	/// Returns null when the node is not an object or when choice or step is missing or unknown; a
	/// bad kind or timestamp only becomes null and the rest is kept.
	/// </summary>
	public static SigningWizardProgress? Parse(JsonNode? node)
	{
		if (node is not JsonObject o) return null;
		// A key that is absent, or holds a number, bool or object instead of a string, reads as
		// null.
		static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

		if (SigningWizard.ParseChoice(Str(o, "choice")) is not { } choice) return null;
		if (SigningWizard.ParseStep(Str(o, "step")) is not { } step) return null;
		// AssumeUniversal with AdjustToUniversal reads a stamp without a zone as UTC and returns a
		// UTC value, matching what ToJson writes; a null or unparsable value leaves since null.
		DateTime? since = DateTime.TryParse(Str(o, "waitingSince"), CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : null;

		return new SigningWizardProgress(choice, SigningWizard.ParseKind(Str(o, "kind")), step, since);
	}

	/// Where the guide was, but only if that step is still on the saved choice's path.
	public static SigningWizardProgress? Load()
	{
		// The path check uses the build's current cloud setting, not the one in force when saving:
		// progress saved on Connect becomes null if cloud signing is no longer shown, because that
		// road then ends on Have. Kind is not checked.
		if (Parse(AppSettings.SigningWizardProgressJson) is not { } p) return null;
		return SigningWizard.Path(p.Choice).Contains(p.Step) ? p : null;
	}

	/// <summary>
	/// Overwrites any earlier progress with this record's JSON.
	/// </summary>
	public void Save() => AppSettings.SetSigningWizardProgress(ToJson());

	/// <summary>
	/// Passing null stands for "no saved progress", which Load then reports as null.
	/// </summary>
	public static void Clear() => AppSettings.SetSigningWizardProgress(null);
}

/// Everything the guide writes to a person.
internal static class SigningWizardText
{
	public const string SetUp = "Set Up a Digital ID…";
	public const string Resume = "Continue Setting Up Your Digital ID…";
	public const string SetUpTip = "A step-by-step guide to getting a digital ID and signing with it";

	public const string WindowTitle = "Set Up a Digital ID";
	public const string Back = "Back";
	public const string Next = "Continue";
	public const string Close = "Close";
	public const string CloseTip = "Close this guide. It remembers where you are.";
	public const string Done = "Done";
	public const string StartOver = "Start Over";

	public const string IntroTitle = "What a digital ID is";
	public const string IntroBody = "A digital ID (also called a signing certificate) lets you sign drawings digitally. The signature proves the file came from you and hasn't changed since you signed it. Other PDF apps show it as valid too.";
	public const string HaveOne = "I already have one";
	public const string HaveOneDetailWindows = "It's in my Windows certificate store, or I have it as a .pfx or .p12 file.";
	public const string HaveOneDetailLinux = "I have it as a .pfx or .p12 file.";
	public const string GetOne = "Get one from SSL.com";
	public const string GetOneDetail = "This guide walks you through it. SSL.com checks who you are and issues your ID.";
	public const string Recommended = "Recommended";

	public const string HaveTitle = "Use your digital ID";
	public const string HaveBodyWindows = "Digital IDs in your Windows certificate store show in Sign Digitally… by themselves. If yours is a .pfx or .p12 file, choose it: you'll type the password it was saved with.";
	public const string HaveBodyLinux = "Choose your digital ID's .pfx or .p12 file: you'll type the password it was saved with. It's kept on this computer, with its password in your keyring.";
	public const string ImportFile = "Import a File…";
	public const string ChooseFile = "Choose a File…";
	public const string Found = "Ready to sign with:";
	public const string NoneFound = "No digital ID here yet.";
	public const string FilePassword = "Password";
	public const string WrongPassword = "That password didn't open the file. Try again.";
	public const string NotAnID = "That file has no digital ID that can sign. Check you chose the right one, and that it hasn't expired.";
	public const string RemoveSaved = "Remove…";
	public const string RemoveSavedTip = "Remove this digital ID from this computer";
	/// <summary>
	/// A constant interpolated string, so Edition.ProName has to be a compile-time constant string.
	/// </summary>
	public const string RemoveSavedBody = $@"{Edition.ProName} forgets this digital ID and its password on this computer. The file you chose it from isn't changed. This can't be undone. Type DELETE to confirm.";
	/// <summary>
	/// The same word is spelled out in RemoveSavedBody and RemoveSavedField; changing it means
	/// changing those texts too.
	/// </summary>
	public const string RemoveSavedConfirmWord = "DELETE";
	public const string RemoveSavedField = "Type DELETE to confirm";
	public const string RemoveSavedButton = "Remove";
	public static string FilePasswordFor(string file) => $@"Type the password “{file}” was saved with.";
	public static string RemoveSavedTitle(string name) => $@"Remove “{name}”?";
	public static string PasswordNotRemembered(string file) => $@"Type the password “{file}” was saved with. It couldn't be remembered on this computer, so you'll type it each time you sign.";
	public static string SavedMissing(string name) => $@"“{name}” is no longer on this computer. Choose its file again.";

	public const string KindTitle = "Choose the kind";
	public const string KindBody = "Choose what your signature shows.";
	public const string Individual = "In my name";
	public const string IndividualDetail = "Your signature shows your name. SSL.com asks for a photo ID and a short video selfie to check it's you.";
	public const string Organization = "In my name and my firm's";
	public const string OrganizationDetail = "Your signature shows your name and your firm's. SSL.com also asks for your firm's business registration details.";
	public const string CloudAdvice = "When you order, choose to keep it in the cloud with SSL.com (they call it eSigner). There's no USB key to lose, and you can sign from any of your devices.";
	public const string DeliveryAdvice = "When you order, SSL.com asks how to deliver your ID: as a file you download, or on a USB key they send you. Allelin PDF can sign with either.";
	public const string Price = "SSL.com sets the price and bills you.";

	public const string BuyTitle = "Get it from SSL.com";
	public const string HaveReady = "Have these ready:";
	public const string ReadyPhotoID = "A photo ID, such as a passport or driver's license";
	public const string ReadyCamera = "A phone or computer with a camera, for the video check";
	public const string ReadyAuthenticator = "An authenticator app on your phone, such as Google Authenticator, Microsoft Authenticator or 1Password";
	public const string ReadyFirm = "Your firm's legal name, address and business registration details";
	public const string ReadyEmail = "An email address you check: SSL.com emails you at each step";
	public const string OpenSSL = "Open SSL.com";
	public const string OpenSSLTip = "Opens SSL.com's digital ID page in your browser";
	public const string WaitNote = "SSL.com checks your identity before it issues your ID. This can take a day or more, and they'll email you. You can close this guide: Sign Digitally… brings you back here.";

	public const string SetUpTitle = "Set it up at SSL.com";
	public const string WhenIssued = "When SSL.com emails that your ID is issued:";
	public const string OpenAccount = "Open My SSL.com Account";
	public const string OpenAccountTip = "Opens your SSL.com account in your browser";
	public const string InstallTitle = "Install it";
	public const string ConnectTitle = "Connect your SSL.com account";
	public const string ConnectBody = "Sign in to SSL.com in your browser and allow Allelin PDF to use your digital ID. Each time you sign, Allelin PDF asks for the 6-digit code from your authenticator app. Your ID's key never leaves SSL.com.";
	public const string Connect = "Connect My SSL.com Account…";
	public const string ConnectTip = "Sign in to SSL.com in your browser";
	public const string WaitingForBrowser = "Waiting for you to sign in in your browser…";
	public const string FoundIDs = "Found:";
	public const string NoIDYet = "No digital ID found yet";
	public const string NoIDYetDetail = "SSL.com may still be checking your order, or the ID isn't enrolled in eSigner yet. Finish the steps before this one, then check again.";
	public const string CheckAgain = "Check Again";
	public const string ConnectFailed = "Couldn't connect your SSL.com account";

	public static readonly IReadOnlyList<string> SetUpSteps = ["Sign in to your SSL.com account and open the order.", "Choose to enroll it in eSigner, and set a PIN.", "Scan the QR code SSL.com shows with your authenticator app.", "Keep a copy of that QR code somewhere safe, such as your password manager. You need it if you change phones."];
	/// <summary>
	/// The Windows list covers both a downloaded file and a USB key; the Linux list only a file, as
	/// HaveOneDetailLinux and HaveBodyLinux also name only files.
	/// </summary>
	public static readonly IReadOnlyList<string> InstallStepsWindows = ["If you downloaded a file (.pfx or .p12), keep it and the password you set. You'll choose it on the next step.", "If SSL.com sent a USB key, plug it in and install the software SSL.com links to. Its ID then shows in your Windows certificate store."];
	public static readonly IReadOnlyList<string> InstallStepsLinux = ["Download your ID as a file (.pfx or .p12), and keep it and the password you set. You'll choose it on the next step."];

	public const string TestTitle = "Try it";
	public const string TestBody = "Make a test signature to check everything works. It signs a one-page test file, not your drawings.";
	public const string MakeTest = "Make a Test Signature…";
	public const string Testing = "Signing the test file…";
	public const string TestWorked = "It worked. Your digital ID signed a test file.";
	public const string ShowTestFile = "Show the Test File";
	public const string UseByDefault = "Use this digital ID by default";
	public const string AllSet = "You're all set. Choose Done, then Sign in Sign Digitally….";

	public const string TestFileName = "Digital ID test.pdf";
	public const string TestPageTitle = "Digital ID test";
	public const string TestPageNote = "This file only checks that your digital ID can sign. You can delete it.";
	public const string TestReason = "Digital ID test";
	/// <summary>
	/// i is 1-based and n is the path length, as Indicator passes them.
	/// </summary>
	public static string StepOf(int i, int n) => $@"Step {i} of {n}";

	/// <summary>
	/// Only SetUp depends on cloud: with cloud on it reads "Set it up at SSL.com", otherwise
	/// "Install it". That matches the cloud road's SetUp step and the road without cloud, where
	/// SetUp is followed by importing on Have.
	/// </summary>
	public static string Title(SigningWizard.Step s, bool? cloud = null) => s switch
	{
		SigningWizard.Step.Intro => IntroTitle,
		SigningWizard.Step.Have => HaveTitle,
		SigningWizard.Step.Kind => KindTitle,
		SigningWizard.Step.Buy => BuyTitle,
		SigningWizard.Step.SetUp => (cloud ?? CloudSigningFeature.Shown) ? SetUpTitle : InstallTitle,
		SigningWizard.Step.Connect => ConnectTitle,
		_ => TestTitle,
	};

	/// What to have ready before ordering, for the kind and for cloud signing.
	public static IReadOnlyList<string> Checklist(SigningWizard.Kind? kind, bool? cloud = null)
	{
		// Order is fixed: photo ID, camera, then the firm's details for Organization, the
		// authenticator for cloud, and email last. An individual without cloud gets 3 items; an
		// organization with cloud gets 5. A null kind counts as individual.
		var items = new List<string> { ReadyPhotoID, ReadyCamera };
		if (kind == SigningWizard.Kind.Organization) items.Add(ReadyFirm);
		if (cloud ?? CloudSigningFeature.Shown) items.Add(ReadyAuthenticator);
		items.Add(ReadyEmail);
		return items;
	}

	/// <summary>
	/// Takes an already formatted date string rather than a DateTime.
	/// </summary>
	public static string Opened(string date) => $@"You opened SSL.com on {date}. Continue when SSL.com emails that your ID is issued.";

	/// <summary>
	/// Empty issuer and null until drop their parts: ("Jane", "", null) gives "Jane", and ("Jane",
	/// "SSL.com", a date) gives "Jane, from SSL.com, valid until" followed by the date from Day.
	/// </summary>
	public static string FoundLine(string name, string issuer, DateTime? until)
		=> $@"{name}{(issuer.Length == 0 ? "" : $", from {issuer}")}{(until is { } d ? $", valid until {Day(d)}" : "")}";

	/// <summary>
	/// The reason is appended after one space, so it should be a full sentence of its own.
	/// </summary>
	public static string TestFailed(string reason) => $@"The test signature didn't work. {reason}";
	public static string TestPageLine(string name, string date) => $@"Signed by {name} on {date} with {Edition.ProName}.";
	/// <summary>
	/// Converts to local time before keeping only the date, so a UTC instant late in the day can
	/// show as the next or previous day depending on the machine's zone; the yyyy-MM-dd format is
	/// culture-independent.
	/// </summary>
	public static string Day(DateTime d) => d.ToLocalTime().ToString(@"yyyy-MM-dd", CultureInfo.InvariantCulture);
}
