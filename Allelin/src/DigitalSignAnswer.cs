namespace Allelin;

/// <summary>The document scheme's answer to the page's signing request: the CMS, or why not.</summary>
internal sealed record DigitalSignAnswer(bool Ok, int Status, string Reason, byte[] Body, string ContentType)
{
    /// <summary>The failure's sentence (empty for a signature).</summary>
    public string Text => Ok ? "" : System.Text.Encoding.UTF8.GetString(Body);

    public static DigitalSignAnswer Signed(byte[] cms) => new(true, 200, "OK", cms, "application/pkcs7-signature");

    public static DigitalSignAnswer Failed(int status, string reason, string text) =>
        new(false, status, reason, System.Text.Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");
}
