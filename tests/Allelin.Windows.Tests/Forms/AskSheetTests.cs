using System.Windows.Forms;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// The small questions: a set operation's choices come back by index, held to their lists; Changes
// Since gives the last revision when that is chosen and there is one, else the time shown.
public class AskSheetTests
{
    static T WithDialog<T, TForm>(Func<T> ask, Action<TForm> act) where TForm : Form
    {
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<TForm>().FirstOrDefault() is not { Visible: true } dialog) return;
            timer.Stop();
            act(dialog);
        };
        timer.Start();
        return ask();
    }

    static IEnumerable<T> All<T>(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : []).Concat(All<T>(c)));

    static void Accept(Form dialog) => ((IButtonControl)dialog.AcceptButton).PerformClick();

    [Fact]
    public void A_set_choice_comes_back_by_index_held_to_its_list()
    {
        int[] shown = [];
        var answer = WithDialog<int[]?, SetChoiceDialog>(() => SetChoiceDialog.Ask(null!, "Compare", "Each file…", "Compare",
            (new[] { "newer", "older" }, 5), (new[] { "low", "medium", "high" }, 1)), dialog =>
        {
            var lists = All<ComboBox>(dialog).ToList();
            shown = lists.Select(l => l.SelectedIndex).ToArray();
            lists[1].SelectedIndex = 2;
            Accept(dialog);
        });

        Assert.Equal(new[] { 1, 1 }, shown);
        Assert.Equal(new[] { 1, 2 }, answer);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void Changes_since_the_last_revision_needs_one(bool hasRevision, bool givesRevision)
    {
        var revision = new DateTimeOffset(2026, 3, 4, 9, 30, 0, TimeSpan.Zero);
        var previous = new DateTimeOffset(new DateTime(2026, 1, 2, 8, 15, 0));
        var answer = WithDialog<DateTimeOffset?, ChangesSincePrompt>(
            () => ChangesSincePrompt.Ask(null!, "Show Changes Since", previous, hasRevision ? revision : null), dialog =>
            {
                All<ComboBox>(dialog).Single().SelectedIndex = 1;
                Accept(dialog);
            });

        Assert.Equal(givesRevision ? revision : previous, answer);
    }

    [Fact]
    public void A_calibration_takes_the_unit_typed_with_the_distance()
    {
        var scopes = new[] { new ScaleScopeChoice(ScaleScope.Sheet, "This sheet", true), new ScaleScopeChoice(ScaleScope.All, "All sheets", true) };
        var answer = WithDialog<(double, string, ScaleScope)?, CalibrateDialog>(() => CalibrateDialog.Ask(null!, "m", scopes), dialog =>
        {
            All<TextBox>(dialog).Single().Text = "12'-6\"";
            All<ComboBox>(dialog).Single(c => c.AccessibleName == "Apply to").SelectedIndex = 1;
            Accept(dialog);
        });

        Assert.Equal((12.5, "ft", ScaleScope.All), answer);
    }

    [Fact]
    public void A_markup_edit_gives_back_the_changeable_fields_with_plain_line_breaks()
    {
        var answer = WithDialog<Dictionary<string, string>?, MarkupEditDialog>(() => MarkupEditDialog.Ask(null!, "Cloud 3",
            new[] { ("subject", "Subject", "Cloud", false, false), ("comments", "Comments", "a\nb", true, false), ("col:area", "Area", "12 m²", false, true) }),
            dialog =>
            {
                All<TextBox>(dialog).Single(b => b.AccessibleName == "Comments").Text += "\r\nc";
                Accept(dialog);
            });

        Assert.Equal(new Dictionary<string, string> { ["subject"] = "Cloud", ["comments"] = "a\nb\nc" }, answer);
    }

    [Fact]
    public void Stamp_all_moves_a_library_stamp_off_the_selected_stamps_own_place()
    {
        var stamps = new[]
        {
            new StampAllDialog.StampChoice("Selected stamp", StampAllOptions.SourceFor("m1"), true),
            new StampAllDialog.StampChoice("APPROVED", StampAllOptions.SourceForEntry("{}"), false),
        };
        var scope = new SheetScopeModel(0, 3, new int[0], i => "A-10" + i, false, true, null, null);
        using var dialog = new StampAllDialog(stamps, null, StampAllOptions.FromStored(null, true), scope);
        var lists = All<ComboBox>(dialog).ToList();
        Assert.Equal(0, dialog.Options.Position);

        lists.Single(l => l.AccessibleName == "Stamp").SelectedIndex = 1;

        Assert.Equal(stamps[1], dialog.Stamp);
        Assert.Equal(1, dialog.Options.Position);
        Assert.True(lists.Single(l => l.AccessibleName == "Margin").Enabled);
    }

    [Theory]
    [InlineData("Choose Region…", "PickRegion", "https://a.example")]
    [InlineData("Cancel", "Cancel", "")]
    public void A_link_draft_takes_the_fields_unless_cancelled(string button, string result, string url)
    {
        var draft = new LinkDraft { Kind = Links.Kind.Url };
        var answer = WithDialog<LinkDialogResult, LinkForm>(() => LinkForm.Ask(null!, draft, new[] { "A-101" }, 1, null), dialog =>
        {
            All<TextBox>(dialog).Single(b => b.AccessibleName == "Address").Text = "https://a.example";
            All<Button>(dialog).Single(b => b.Text == button).PerformClick();
        });

        Assert.Equal(result, answer.ToString());
        Assert.Equal(url, draft.Url);
    }
}
