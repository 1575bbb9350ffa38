namespace Allelin;

/// <summary>Where reports are sent. While no upload address is set, reports go by e-mail.</summary>
internal static class BugReportConfig
{
    public static string UploadUrl => (Environment.GetEnvironmentVariable("ALLELIN_BUGREPORT_HOST") is { Length: > 0 } u ? u : "https://reports.docsuite.example") + "/v1/reports";
    public const string Mailbox = "support@docsuite.example";

    public static bool Enabled => UploadUrl.Length > 0;
}
