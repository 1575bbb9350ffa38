/*
 * Builds the Photos preferences group. Its one popup row lists the photo size choices, opens on
 * the saved size and writes each new pick straight back to the app setting.
 */
using Adw;
using Gio;
using Gtk;

namespace Allelin;

static class PhotoSizeSettingsGroup
{
    public static Adw.PreferencesGroup Build()
    {
        var group = Adw.PreferencesGroup.New();
        group.SetTitle("Photos");

        var choice = new SettingsPopupRow(
            "Photos on markups",
            SitePhotosText.SizeChoices.Select(c => c.Label),
            "Photos added to markups are made smaller unless you keep them at full size. " +
            "A photo's location and camera details are never kept.");
        choice.SetSelected((uint)PhotoSizes.IndexOf(AppSettings.PhotoSize));
        choice.Selected += () =>
        {
            var selected = choice.GetSelected();
            // Any position past the end of the choices list is ignored, so the setting changes
            // only when a listed choice is picked.
            if (selected < (uint)SitePhotosText.SizeChoices.Count)
                AppSettings.PhotoSize = SitePhotosText.SizeChoices[(int)selected].Size;
        };

        group.Add(choice.Row);
        return group;
    }
}
