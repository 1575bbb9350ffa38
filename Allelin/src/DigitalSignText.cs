/*
 * Collects the user-facing text for digital signing: the sign dialog and its certificate file
 * choice, tooltips, failure titles, the signature list and the verification messages. Most entries
 * are constants; the few methods fill in a file name or pick among texts from a couple of flags.
 */
namespace Allelin;

	internal static class DigitalSignText
	{
		public const string SignTitle = "Sign Digitally";
		public const string ListTitle = "Signatures";
		public const string SignNote = "Signs the file with a certificate from your certificate store and saves it. Changes you haven't saved are saved with the signature; anyone can then check that nothing was changed after it.";
		public const string NoCertificates = "No signing certificate in your certificate store";
		public const string ChoosePfx = "Certificate File…";
		public const string ChoosePfxTitle = "Choose a Certificate File";
		public const string PfxFilterName = "Certificates with private key (PKCS #12)";
		public static readonly string[] PfxPatterns = ["*.pfx", "*.p12", "*.PFX", "*.P12"];   // twice for case
		public const string PfxPasswordTitle = "Certificate File Password";
		public static string PfxPasswordBody(string file) => $"Enter the password of “{file}”. Allelin PDF keeps the certificate on this computer, with its password in your keyring.";
		public static string PfxUnreadable(string file) => "“" + file + "” could not be opened: the password is wrong or it isn't a PKCS #12 (.pfx / .p12) file.";
		public static string PfxNoKey(string file) => "“" + file + "” has no private key, so it can't sign.";
		public static string PfxCantSign(string file) => "The certificate in “" + file + "” can't sign documents now (it has expired, isn't valid yet, or isn't for signing).";
		public const string NoPicture = "None";
		public const string PlaceOverPicture = "Over the selected signature picture";
		public const string PlaceBox = "Box at the bottom right of this sheet";
		public const string PlaceInvisible = "Invisible (no mark on the sheet)";
		public const string ReasonHint = "e.g. I approve this document";
		public const string LocationHint = "e.g. Seattle, WA";
		public const string ContactHint = "e.g. phone or email";
		public const string LockBox = "Lock the document after signing";
		/// <summary>
		/// LockTipSigned and LockTipFirst describe the same lock box in two ways: one locks only
		/// this signature's field, the other certifies the whole document against any later change.
		/// </summary>
		public const string LockTipSigned = "Locks this signature's field: changing it afterwards invalidates the signature.";
		public const string LockTipFirst = "Certifies the document with no changes allowed after signing: any later change shows as invalidating it.";
		public const string SignTip = "Sign and save the file";
		public const string NoCertificateTip = "Import a signing certificate (an identity with its private key) into your certificate store first";
		public const string NoCertificateTipLinux = "Import a signing certificate (an identity with its private key) into your certificate store first, or choose its file";
		public const string PictureTipOn = "A saved signature picture to show in the box";
		public const string PictureTipNotBox = "Pictures show in the box on the sheet: choose the box appearance";
		public const string PictureTipNone = "No signature pictures are saved: add one in the Tool Chest first";
		/// <summary>
		/// A box with pictures gives PictureTipOn and a box without pictures gives PictureTipNone;
		/// any placement other than the box gives PictureTipNotBox, whatever havePictures is.
		/// </summary>
		public static string PictureTip(bool box, bool havePictures) => box && havePictures ? PictureTipOn : (box ? PictureTipNone : PictureTipNotBox);
		public const string SignButton = "Sign";
		public const string CancelButton = "Cancel";
		public const string OkButton = "OK";
		/// <summary>
		/// A null file name falls back to a generic phrase, so the title always reads as a full
		/// sentence; FailedTitle does the same with its own wording.
		/// </summary>
		public static string CantSignTitle(string? file) => "Can't sign “" + (file ?? "this document") + "”";
		public static string FailedTitle(string? file) => "Couldn't sign “" + (file ?? "the document") + "”";
		/// <summary>
		/// Begins with two newlines, which set it off as a separate paragraph when it is placed
		/// after other text.
		/// </summary>
		public const string FailedTail = "\n\nThe file on disk has not been changed.";
		public const string NoSignatures = "This document has no digital signatures. Pictures of signatures placed from the Tool Chest are markups, not digital signatures.";
		public const string Certified = "The document is certified with no changes allowed after its first signature.";
		/// <summary>
		/// Builds the verdict for one signature. Trust and later updates are reported only when the
		/// signed bytes check out, so an invalid signature gets just the first sentence. Example:
		/// valid, untrusted, why "expired" and later 2 give the unchanged sentence, then "not
		/// trusted on this computer (expired).", then "(2 later updates)."; later 1 drops the
		/// plural s, and a null why drops the parentheses.
		/// </summary>
		public static string Message(bool signatureValid, bool trusted, string? why, int later)
		{
			var message = signatureValid ? "The signed bytes are unchanged and the signature matches them." : "The document's signed bytes have changed, or the signature doesn't match them.";
			if (signatureValid && !trusted) message += " The signer's certificate is not trusted on this computer" + (why != null ? " (" + why + ")" : "") + ".";
			if (signatureValid && later > 0) message += $" The file was changed after this signature ({later} later update{(later == 1 ? "" : "s")}).";
			return message;
		}

		public const string NoCertificate = "No certificate was chosen for this signature.";
		public const string NothingToSign = "The page sent nothing to sign.";
		public const string EmptySignature = "The signature came back empty.";
		public const string KeyRefused = "The private key could not sign";
		public const string NoPrivateKey = "The certificate's private key isn't available.";
		public const string NotReady = "The document isn't ready.";
		public const string NotMade = "The signature could not be made.";
		/// <summary>
		/// The three range messages cover three cases: a byte range that runs past the file, one
		/// that skips more than the signature's contents, and one whose gap isn't exactly those
		/// contents. In PDF, the signed range is the whole file except the Contents value.
		/// </summary>
		public const string RangeDoesntFit = "The signature's byte range doesn't fit this file.";
		public const string RangeLeavesOutMore = "The signature's byte range leaves out more than its own contents.";
		public const string RangeNotContents = "The signature's byte range doesn't leave out exactly its own contents.";
		public const string NotCms = "The signature is not a CMS signature Allelin PDF can read.";
		public const string NoSigner = "The signature has no signer.";
		public const string BlankSignature = "The signature is empty.";
		/// <summary>
		/// Lowercase with no final stop, which is the form Message's why takes inside its
		/// parentheses.
		/// </summary>
		public const string NotTrustedReason = "the chain doesn't reach a trusted root";
	}
