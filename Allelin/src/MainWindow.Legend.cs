/*
 * Builds the Insert Legend action and its dialog. The gated action runs an async handler that
 * checks load state and edition, fills a form from the saved legend options, and lets a chosen
 * template overwrite every field. On confirm, the title, grouping, scope and checked columns
 * become the new saved options and are sent as JSON to an insertLegend script call.
 */
using Gtk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// The Insert menu's markup legend: a table of how many markups there are and
    /// what they measure, grouped one way.
    /// </summary>
    private void BuildLegendActions()
        => DocAction("insert-legend", Gated(Command.InsertLegend, () => InsertLegendAsync()));

    /// <summary>Insert the markup legend, asking how to tell the groups apart first.</summary>
    private async Task InsertLegendAsync()
    {
        // Returns silently before a document has loaded or when legend insertion is unavailable;
        // editions other than Pro get the upgrade prompt instead of the dialog.
        if (!_loaded || !_hasInsertLegend) return;
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command");
            return;
        }
        var options = AppSettings.LegendOptions;
        var title = Entry.New();
        title.SetText(options.Title);
        title.SetActivatesDefault(true);
        var groupBy = DropDown.NewFromStrings(Legends.Groups.Select(g => g.Title).ToArray());
        groupBy.SetSelected((uint)options.GroupIndex);
        var scope = DropDown.NewFromStrings(Legends.Scopes.Select(s => s.Title).ToArray());
        scope.SetSelected((uint)options.ScopeIndex);
        var boxes = new List<CheckButton>();
        // One check box per Legends.Columns entry, in the same order, so box i maps back to
        // Legends.Columns[i] both when a template is applied and when the choice is read on
        // confirm.
        foreach (var column in Legends.Columns)
        {
            var box = CheckButton.NewWithLabel(column.Title);
            box.SetActive(options.Has(column.Key));
            boxes.Add(box);
        }
        var columns = CheckColumns(boxes, 3);
        var form = new FormGrid(FormStyle.Sheet);
        var grid = form.Grid;
        // A template fills every field below.
        var templates = StandardsPresets.Make(Standards.LegendTemplates,
            Standards.IsLocked(StandardItem.Legends), p =>
            {
                // A null preset leaves the fields as they are.
                if (p is null) return;
                var o = LegendSettings.Parse(p.ToJsonString());
                title.SetText(o.Title);
                groupBy.SetSelected((uint)o.GroupIndex);
                scope.SetSelected((uint)o.ScopeIndex);
                for (int i = 0; i < boxes.Count; i++)
                    boxes[i].SetActive(o.Has(Legends.Columns[i].Key));
            },
            true, title, groupBy, scope, columns);
        // The template row appears only when the presets produced a widget.
        if (templates is not null) form.Row("Template:", templates);
        form.Row("Title:", title, FormWidth.Full);
        form.Row("Group by:", groupBy);
        form.Row("Scope:", scope);
        LabelOnFirstLine(form.Row("Columns:", columns), FormStyle.Sheet);
        var insert = Button.NewWithLabel("Insert");
        var (dialog, confirmed) = FormSheetDialog("Insert Legend",
            "A table of the markups by subject (or status, author, layer) with their counts and measurement totals, placed at the top right of the sheet. It updates as the markups change.",
            grid, insert);
        A11y.Present(dialog, Window);
        title.GrabFocus();
        // The window can close while the dialog is open; nothing is saved or inserted then.
        if (!await confirmed || _closed) return;
        var chosen = Legends.FromDialog(title.GetText(), (int)groupBy.GetSelected(),
            (int)scope.GetSelected(),
            boxes.Select((b, i) => (b, i)).Where(x => x.b.GetActive())
                 .Select(x => Legends.Columns[x.i].Key));
        // Saved before the call, so the next dialog opens with this choice.
        AppSettings.LegendOptions = chosen;
        await Call($"insertLegend({chosen.ToOptions().ToJsonString()})");
    }
}
