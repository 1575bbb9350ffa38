/*
 * Each test opens one small dialog and answers it the way a user would, then checks what its Ask
 * method returns. Most tests go through FormDriver.WithDialog: its callback receives the shown
 * dialog, finds controls by type (All<T>) and by AccessibleName or Text, fills them, then accepts
 * or clicks a button. The Ask result is handed back for the asserts. The stamp test builds its
 * dialog directly and reads its properties. The calibration retry test polls open forms with a
 * timer instead, because a message box appears between its two attempts.
 */
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The small questions: a set operation's choices come back by index, held to their lists; Changes
// Since gives the last revision when that is chosen and there is one, else the time shown; each
// question gives back what its fields say, and its rows and buttons fit in it under Mono.
public class AskSheetTests
{
    [Fact]
    public void A_set_choice_comes_back_by_index_held_to_its_list()
    {
        // Records each list's starting index before the callback changes anything.
        int[] shown = [];
        // The remembered indexes are 5 and 1. Index 5 lies past the two-item first list, which
        // tests how out-of-range choices are held.
        var answer = WithDialog<int[]?, SetChoiceDialog>(() => SetChoiceDialog.Ask(null!, "Compare", "Each file…", "Compare",
            (new[] { "newer", "older" }, 5), (new[] { "low", "medium", "high" }, 1)), dialog =>
        {
            var lists = All<ComboBox>(dialog).ToList();
            shown = lists.Select(l => l.SelectedIndex).ToArray();
            lists[1].SelectedIndex = 2;
            Accept(dialog);
        });

        // The remembered 5 is held to 1, the last index of the two-item list, while 1 stays 1. The
        // answer keeps the first and takes the second's new index 2.
        Assert.Equal(new[] { 1, 1 }, shown);
        Assert.Equal(new[] { 1, 2 }, answer);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void Changes_since_the_last_revision_needs_one(bool hasRevision, bool givesRevision)
    {
        var revision = new DateTimeOffset(2026, 3, 4, 9, 30, 0, TimeSpan.Zero);
        // The earlier time is built from a local DateTime, so its offset is the machine's.
        var previous = new DateTimeOffset(new DateTime(2026, 1, 2, 8, 15, 0));
        var answer = WithDialog<DateTimeOffset?, ChangesSincePrompt>(
            () => ChangesSincePrompt.Ask(null!, "Show Changes Since", previous, hasRevision ? revision : null), dialog =>
            {
                // Index 1 gives the revision time only when a revision is passed. Without one, the
                // answer falls back to the earlier time.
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
            // Feet and inches, 12 ft plus 6 in, come back as 12.5 in feet, replacing the "m" the
            // dialog was given.
            All<TextBox>(dialog).Single().Text = "12'-6\"";
            // The second scope choice maps to ScaleScope.All.
            All<ComboBox>(dialog).Single(c => c.AccessibleName == "Apply to").SelectedIndex = 1;
            Accept(dialog);
        });

        Assert.Equal((12.5, "ft", ScaleScope.All), answer);
    }

    [Fact]
    public void A_markup_edit_gives_back_the_changeable_fields_with_plain_line_breaks()
    {
        // Each tuple is key, label, value and two flags. The third field, whose last flag is set,
        // is missing from the answer. Subject comes back even though it is unchanged.
        var answer = WithDialog<Dictionary<string, string>?, MarkupEditDialog>(() => MarkupEditDialog.Ask(null!, "Cloud 3",
            new[] { ("subject", "Subject", "Cloud", false, false), ("comments", "Comments", "a\nb", true, false), ("col:area", "Area", "12 m²", false, true) }),
            dialog =>
            {
                // Appending a Windows line break shows that the answer normalises it: "a\nb" plus
                // "\r\nc" becomes "a\nb\nc".
                All<TextBox>(dialog).Single(b => b.AccessibleName == "Comments").Text += "\r\nc";
                Accept(dialog);
            });

        Assert.Equal(new Dictionary<string, string> { ["subject"] = "Cloud", ["comments"] = "a\nb\nc" }, answer);
    }

    [Fact]
    public void Stamp_all_moves_a_library_stamp_off_the_selected_stamps_own_place()
    {
        // The first choice is the selected markup's stamp and the second is a library entry.
        var stamps = new[]
        {
            new StampAllDialog.StampChoice("Selected stamp", StampAllOptions.SourceFor("m1"), true),
            new StampAllDialog.StampChoice("APPROVED", StampAllOptions.SourceForEntry("{}"), false),
        };
        var scope = new SheetScopeModel(0, 3, new int[0], i => "A-10" + i, false, true, null, null);
        using var dialog = new StampAllDialog(stamps, null, StampAllOptions.FromStored(null, true), scope);
        var lists = All<ComboBox>(dialog).ToList();
        // The selected stamp starts at position 0.
        Assert.Equal(0, dialog.Options.Position);

        lists.Single(l => l.AccessibleName == "Stamp").SelectedIndex = 1;

        Assert.Equal(stamps[1], dialog.Stamp);
        // Choosing the library stamp moves the position to 1 and enables the Margin list.
        Assert.Equal(1, dialog.Options.Position);
        Assert.True(lists.Single(l => l.AccessibleName == "Margin").Enabled);
    }

    [Theory]
    [InlineData("Choose Region…", "PickRegion", "https://a.example")]
    [InlineData("Cancel", "Cancel", "")]
    public void A_link_draft_takes_the_fields_unless_cancelled(string button, string result, string url)
    {
        var draft = new LinkDraft { Kind = Links.Kind.Url };
        // Choose Region gives back PickRegion and writes the typed address into the draft. Cancel
        // leaves the draft's address as the assert expects it.
        var answer = WithDialog<LinkDialogResult, LinkForm>(() => LinkForm.Ask(null!, draft, new[] { "A-101" }, 1, null), dialog =>
        {
            All<TextBox>(dialog).Single(b => b.AccessibleName == "Address").Text = "https://a.example";
            All<Button>(dialog).Single(b => b.Text == button).PerformClick();
        });

        Assert.Equal(result, answer.ToString());
        Assert.Equal(url, draft.Url);
    }

    [Fact]
    public void Bookmarks_from_labels_can_go_after_the_old_ones_and_every_button_shows()
    {
        var question = BookmarkText.FromLabelsQuestion(3, 5)!;
        bool fits = false;
        // The fit check runs while the dialog is open, before the click closes it. It maps each
        // button's screen rectangle into the dialog's client coordinates and tests containment.
        var answer = WithDialog<LabelsChoice, LabelsDialog>(() => LabelsDialog.Ask(null!, question), dialog =>
        {
            // Mono's table leaves rows spanning both columns out of its width: the buttons wrapped out of sight.
            fits = All<Button>(dialog).All(b => dialog.ClientRectangle.Contains(dialog.RectangleToClient(b.RectangleToScreen(b.ClientRectangle))));
            // The button's text comes from the question itself, so the test finds it by
            // question.AddAfter.
            All<Button>(dialog).Single(b => b.Text == question.AddAfter).PerformClick();
        });

        Assert.True(fits);
        Assert.Equal(LabelsChoice.AddAfter, answer);
    }

    [Fact]
    public void A_distance_that_isnt_one_is_asked_again()
    {
        // Step 0 types a non-distance and accepts. Step 1 closes the message that follows. Step 2
        // types 3.5 and accepts, moving to 3.
        int step = 0;
        // Ask blocks in its modal loop. This WinForms timer ticks on the UI thread inside that
        // loop, every 50 ms.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var shown = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
            // The calibration dialog is left alone while step is 1, so only the message box is
            // closed then.
            if (step != 1 && shown.OfType<CalibrateDialog>().FirstOrDefault() is { } dialog)
            {
                All<TextBox>(dialog).Single().Text = step++ == 0 ? "abc" : "3.5";
                Accept(dialog);
            }
            else if (step == 1 && shown.FirstOrDefault(f => f is not CalibrateDialog) is { } message)
            {
                step = 2;
                message.Close();
            }
        };
        timer.Start();
        var answer = CalibrateDialog.Ask(null!, "m", new[] { new ScaleScopeChoice(ScaleScope.Sheet, "This sheet", true) });
        timer.Stop();

        // "3.5" carries no unit, so the dialog's "m" is kept.
        Assert.Equal((3.5, "m", ScaleScope.Sheet), answer);
    }

    [Fact]
    public void A_scale_starts_on_the_default_for_a_custom_one_and_keeps_its_precision()
    {
        // A custom 1 in = 7 ft scale with 0.1 precision, which matches no preset.
        var current = Measure.Custom(1, "in", 7, "ft", 0.1);
        var fallback = Measure.Presets[2].ToScale(0.01);
        var scopes = new[] { new ScaleScopeChoice(ScaleScope.Sheet, "This sheet", true), new ScaleScopeChoice(ScaleScope.All, "All sheets", true) };
        string shown = "";
        var answer = WithDialog<(Scale, ScaleScope)?, SetScaleForm>(() => SetScaleForm.Ask(null!, current, fallback, scopes), dialog =>
        {
            var preset = All<ComboBox>(dialog).Single(c => c.AccessibleName == "Scale");
            // For a custom scale the list opens on the fallback preset's name.
            shown = (string)preset.SelectedItem;
            preset.SelectedIndex = 4;
            All<ComboBox>(dialog).Single(c => c.AccessibleName == "Apply to").SelectedIndex = 1;
            Accept(dialog);
        });

        Assert.Equal(fallback.Name, shown);
        // Preset 4 takes the current scale's 0.1 precision, not the fallback's 0.01.
        Assert.Equal((Measure.Presets[4].ToScale(0.1), ScaleScope.All), answer);
    }

    [Theory]
    [InlineData("Calibrate Instead…", false, true)]
    [InlineData("Set Scale", true, false)]
    public void Before_measuring_the_scale_or_calibrating_instead(string button, bool scaled, bool calibrates)
    {
        var scale = Measure.Presets[2].ToScale(0.01);
        bool calibrate = false;
        // Calibrate Instead gives no scale and sets calibrate. Set Scale gives the passed scale
        // with the only scope.
        var answer = WithDialog<(Scale, ScaleScope)?, SetScaleForm>(
            () => SetScaleForm.AskForMeasuring(null!, scale, scale, new[] { new ScaleScopeChoice(ScaleScope.Sheet, "This sheet", true) }, out calibrate),
            dialog => All<Button>(dialog).Single(b => b.Text == button).PerformClick());

        Assert.Equal(scaled ? (scale, ScaleScope.Sheet) : null, answer);
        Assert.Equal(calibrates, calibrate);
    }

    [Theory]
    [InlineData(false, true, true)]
    [InlineData(null, true, false)]
    public void An_excel_export_gives_the_grouping_and_a_sheet_per_group_only_when_offered(bool? offered, bool tick, bool perGroup)
    {
        var choices = ExcelText.TakeoffChoices(false, true);
        // With offered null there is no checkbox, so the tick is ignored and the per-sheet answer
        // is false. With false, the box is shown and ticking it gives true.
        var answer = WithDialog<(bool, int)?, ExcelOptionsDialog>(
            () => ExcelOptionsDialog.Ask(null!, offered, true, null, "Take-off sheet by:", choices, 0, "Export Markups to Excel", ""), dialog =>
            {
                // The null-conditional assignment is skipped when the dialog shows no checkbox.
                All<CheckBox>(dialog).SingleOrDefault()?.Checked = tick;
                // Grouping index 2 comes back as the answer's second value.
                All<ComboBox>(dialog).Single().SelectedIndex = 2;
                Accept(dialog);
            });

        Assert.Equal((perGroup, 2), answer);
    }

    [Theory]
    [InlineData(0, 1, false)]
    [InlineData(4, 0, true)]
    public void Export_markups_offers_the_selected_ones_only_when_some_are(int selected, int format, bool selectedOnly)
    {
        int offered = 0;
        var answer = WithDialog<ExportMarkupsDialog.Choice?, ExportMarkupsDialog>(() => ExportMarkupsDialog.Ask(null!, 10, selected), dialog =>
        {
            // The Markups list has two items when some markups are selected and one otherwise.
            offered = All<ComboBox>(dialog).Single(c => c.AccessibleName == "Markups").Items.Count;
            All<ComboBox>(dialog).Single(c => c.AccessibleName == "Format").SelectedIndex = format;
            Accept(dialog);
        });

        Assert.Equal(selected > 0 ? 2 : 1, offered);
        // Format 1 gives Json and 0 gives Bax. With 4 selected the list is left untouched yet
        // selectedOnly is true, so the dialog starts on the selected markups.
        Assert.Equal(new ExportMarkupsDialog.Choice(format == 1 ? MarkupFormat.Json : MarkupFormat.Bax, selectedOnly), answer);
    }

    [Theory]
    [InlineData(" Outlets ", "Outlets")]
    [InlineData("  ", null)]
    public void A_sequence_needs_a_name(string name, string? made)
    {
        var answer = WithDialog<SequenceRequest?, SequenceDialog>(() => SequenceDialog.Ask(null!), dialog =>
        {
            // The name is trimmed; a blank name gives no request at all.
            All<TextBox>(dialog).Single(b => b.AccessibleName == "Name").Text = name;
            All<NumericUpDown>(dialog).Single(b => b.AccessibleName == "Start at").Value = 5;
            Accept(dialog);
        });

        Assert.Equal(made, answer?.Name);
        // Start at is taken from the field, and the prefix comes from the dialog's own default.
        if (made != null) Assert.Equal((5, "D-"), (answer!.Start, answer.Prefix));
    }

    [Fact]
    public void A_legend_takes_its_trimmed_title_and_the_ticked_columns()
    {
        var answer = WithDialog<LegendSettings?, LegendDialog>(() => LegendDialog.Ask(null!, LegendSettings.Default), dialog =>
        {
            // The title comes back trimmed.
            All<TextBox>(dialog).Single().Text = " Doors ";
            All<CheckBox>(dialog).Single(c => c.Text == "Count").Checked = false;
            All<CheckBox>(dialog).Single(c => c.Text == "Comments").Checked = true;
            // Group by index 3 becomes GroupIndex, and the untouched scope stays 0.
            All<ComboBox>(dialog).Single(c => c.AccessibleName == "Group by").SelectedIndex = 3;
            Accept(dialog);
        });

        Assert.Equal(("Doors", 3, 0), (answer!.Title, answer.GroupIndex, answer.ScopeIndex));
        // Columns lists the ticked keys, without count and with comments.
        Assert.Equal(new[] { "swatch", "length", "area", "comments" }, answer.Columns);
    }

    [Fact]
    public void Compare_sets_holds_remembered_choices_to_their_lists()
    {
        // Remembered sensitivity 99 is held to the last index and -1 to 0. Unticking the report
        // box turns the last flag false.
        var answer = WithDialog<BatchCompareSettings?, BatchCompareOptionsDialog>(
            () => BatchCompareOptionsDialog.Ask(null!, "Rev 1", new BatchCompareSettings(99, -1, 1, true, true)), dialog =>
            {
                All<CheckBox>(dialog).Single(c => c.Text == "Save a Compare Report").Checked = false;
                Accept(dialog);
            });

        Assert.Equal(new BatchCompareSettings(CompareDocs.Sensitivities.Count - 1, 0, 1, true, false), answer);
    }

    [Fact]
    public void The_small_questions_give_back_their_fields()
    {
        var projects = new[] { new SyncProject("p1", "Tower"), new SyncProject("p2", "Annex") };
        // Index 1 picks the second project, and the typed path keeps its slash.
        var connect = WithDialog<(SyncProject, string)?, ConnectDocumentDialog>(() => ConnectDocumentDialog.Ask(null!, "a.pdf", projects, "a.pdf"), dialog =>
        {
            All<ComboBox>(dialog).Single().SelectedIndex = 1;
            All<TextBox>(dialog).Single().Text = "Level 2/a.pdf";
            Accept(dialog);
        });
        var join = WithDialog<JoinServerDialog.Answer?, JoinServerDialog>(() => JoinServerDialog.Ask(null!, "https://s.example", "Ann"), dialog =>
        {
            All<TextBox>(dialog).Single(b => b.AccessibleName == "Invitation code").Text = "K7Q2";
            Accept(dialog);
        });
        var move = WithDialog<int?, MoveToDialog>(() => MoveToDialog.Ask(null!, "Move A-101", "Move before:", new[] { "A-101", "A-102", "At the end" }, 0), dialog =>
        {
            All<ComboBox>(dialog).Single().SelectedIndex = 2;
            Accept(dialog);
        });
        var revision = WithDialog<System.Text.Json.Nodes.JsonObject?, RevisionEntryForm>(() => RevisionEntryForm.Ask(null!, "New Revision", "", "3", "Add"), dialog =>
        {
            All<TextBox>(dialog).Single(b => b.AccessibleName == "Description").Text = "Issued for tender";
            Accept(dialog);
        });

        Assert.Equal((projects[1], "Level 2/a.pdf"), connect);
        // The answer carries the server and the name as passed, the typed code, and an empty last
        // field.
        Assert.Equal(new JoinServerDialog.Answer("https://s.example", "K7Q2", "Ann", ""), join);
        // Index 2 is the last entry, "At the end".
        Assert.Equal(2, move);
        // The form fills in today's date, so the expected entry is built with Revisions.Today and
        // compared as JSON text.
        Assert.Equal(Revisions.Entry("3", Revisions.Today(), "Issued for tender").ToJsonString(), revision!.ToJsonString());
    }
}
