using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Compare Documents: the dialog opens on the last choices, each held to its list, and gives back
// what is chosen when Compare is pressed; Cancel gives nothing.
public class CompareOptionsDialogTests
{
    [Fact]
    public void Compare_gives_back_the_choices_held_to_their_lists()
    {
        var last = new CompareSettings(Sheets: 99, NewerIndex: 1, SensitivityIndex: -3, SizeIndex: 2, ColourIndex: 0, Cloud: false);
        string[] shown = [];
        var answer = WithDialog(() => CompareOptionsDialog.Ask(null!, "A-101 rev 2.pdf", "A-101 rev 1.pdf", last), (CompareOptionsDialog dialog) =>
        {
            shown = new[] { "Sheets to compare", "This document is", "Sensitivity", "Ignore changes smaller than" }
                .Select(n => Named<ComboBox>(dialog, n).SelectedIndex.ToString()).ToArray();
            Named<ComboBox>(dialog, "Cloud colour").SelectedIndex = 1;
            Accept(dialog);
        });

        // Out-of-range remembered choices land on the nearest end of their lists.
        Assert.Equal([(CompareDocs.SheetModes.Count - 1).ToString(), "1", "0", "2"], shown);
        Assert.Equal(new CompareSettings(CompareDocs.SheetModes.Count - 1, 1, 0, 2, 1, false), answer);
        Assert.Equal("other", answer.Newer);
    }

    [Fact]
    public void Cancel_gives_nothing()
    {
        var answer = WithDialog(() => CompareOptionsDialog.Ask(null!, "a.pdf", "b.pdf", CompareSettings.Default),
            (CompareOptionsDialog dialog) => ((IButtonControl)dialog.CancelButton).PerformClick());
        Assert.Null(answer);
    }
}
