using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Allelin;

// The Welcome screen - the placeholder a fresh window shows while it is empty,
// and the record of what was opened when.
internal sealed partial class MainForm
{
    /// <summary>No document of any kind is open - no tab, no set folder.</summary>
    internal bool IsEmpty => _path == null && _setFolder == null;

    /// <summary>Opens the tab a Welcome row asked for.</summary>
    internal void OpenFromWelcome(string path)
    {
        OpenPath(path);
    }

    /// <summary>Joins the file sharing server a Welcome row asked about.</summary>
    internal void JoinServerFromWelcome()
    {
        // Raising the window comes first; the action waits for _ready and runs later through
        // RunPendingJoin.
        MultiWindowContext.BringForward(this);
        if (_ready)
            BeginInvoke(() => JoinServerAsync());
        else
            _joinWhenReady = true;
    }

    /// <summary>Opens the Report a Bug window a Welcome row asked about.</summary>
    internal void ReportBugFromWelcome()
    {
        MultiWindowContext.BringForward(this);
        if (_ready)
            BeginInvoke(() => ReportBugAsync(null));
        else
            _reportWhenReady = true;
    }

    /// <summary>Runs what the Welcome screen asked for, once the window is ready.</summary>
    private void RunPendingJoin()
    {
        // Both pending requests are cleared before posting so a second call does not run them
        // twice.
        if (_reportWhenReady)
        {
            _reportWhenReady = false;
            BeginInvoke(() => ReportBugAsync(null));
        }

        if (!_joinWhenReady)
            return;
        _joinWhenReady = false;
        BeginInvoke(() => JoinServerAsync());
    }

    /// <summary>Records the open document and puts the Welcome screen away.</summary>
    private void NoteDocumentOpened()
    {
        if (_path == null)
            return;
        RecentsStore.Shared.NoteOpened(_path);
        _context.DismissWelcome();
    }

    private void NoteSetOpened(string folder, int files)
    {
        RecentsStore.Shared.NoteSet(folder, files);
        _context.DismissWelcome();
    }

    private void NoteRecentModel()
    {
        if (_path == null || _model.PageCount == 0)
            return;
        RecentsStore.Shared.NoteModel(
            _path,
            _model.PageCount,
            _model.CountsByPage().Values.Sum(),
            SheetIndexText.FirstSheet(_model.RawLabelFor(0), _model.TitleFor(0)));
    }

    private void NoteRecentThumbnail(SheetThumbnail thumb, Bitmap source)
    {
        // Only the first sheet's render is stored, and only if it has a width.
        if (thumb.Index != 0 || _path == null || source.Width <= 0)
        {
            return;
        }
        // Keeps the stored thumbnail unless this render is wider than the one already written.
        if (source.Width <= RecentsStore.Shared.ThumbnailWidthWritten(_path))
        {
            return;
        }
        // The sheet list's first render doubles as the Welcome screen's card art.
        try
        {
            using var png = new MemoryStream();
            source.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            RecentsStore.Shared.StoreThumbnail(_path, source.Width, png.ToArray());
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException)
        {
            // No thumbnail this time; the next render tries again.
        }
    }
}
