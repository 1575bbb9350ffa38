namespace Allelin;

/// <summary>At launch of the Windows program: the documents with a pending autosave join the
/// files to open, so their unsaved markups are offered back.</summary>
internal static class AutosaveLaunch
{
    /// <summary>Adds each pending autosave's document not already in <paramref name="files"/>,
    /// pro edition only, as the Linux program does.</summary>
    public static void AddPending(List<string> files)
    {
        if (!Edition.IsPro) return;
        foreach (var pending in AutosaveStore.Shared.Pending())
            if (!files.Any(f => AppSettings.SamePath(f, pending.Document)) && File.Exists(pending.Document))
                files.Add(pending.Document);
    }
}
