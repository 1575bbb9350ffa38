namespace Allelin;

/// <summary>The print choices remembered per printer, and the printer last used.</summary>
internal static class PrintStore
{
    /// <summary>The choices last used with this printer, or the defaults.</summary>
    public static PrintChoices Get(string printer) => PrintChoices.FromJson(AppSettings.PrintChoicesFor(printer));

    public static void Set(string printer, PrintChoices choices) => AppSettings.SetPrintChoices(printer, choices.ToJson());

    public static string LastPrinter => AppSettings.PrintLastPrinter;
}
