namespace Allelin;

/// <summary>The Settings sheet's Keyboard group: a row that opens the shortcuts sheet,
/// with a live count of remapped commands as its subtitle. The subtitle follows
/// <c>ShortcutsChanged</c> until the group is unrealized.</summary>
internal static class ShortcutsSettingsGroup
{
    public static Adw.PreferencesGroup Build(Gtk.Window owner)
    {
        var group = Adw.PreferencesGroup.New();
        group.SetTitle("Keyboard");

        var row = Adw.ActionRow.New();
        row.SetTitle("Shortcuts");
        var configure = Gtk.Button.NewWithLabel("Shortcuts…");
        configure.SetValign(Gtk.Align.Center);
        row.AddSuffix(configure);
        group.Add(row);
        configure.OnClicked += (_, _) => ShortcutsDialog.Show(owner);

        // Counts the overrides that survive the catalog's Clean, not the raw stored map.
        void Refresh() => row.SetSubtitle(ShortcutsEditor.Summary(
            KeyCatalog.Shared.Clean(AppSettings.ShortcutOverrides).Count));
        Action changed = Refresh;
        AppSettings.ShortcutsChanged += changed;
        // ShortcutsChanged is static, so it would keep this row alive and updating; the handler is
        // removed once the group leaves the screen.
        group.OnUnrealize += (_, _) => AppSettings.ShortcutsChanged -= changed;
        Refresh();
        return group;
    }
}
