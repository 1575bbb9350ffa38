using System.Net.Http;

using System.Threading;
using System.Threading.Tasks;

namespace Allelin;

// Turns what Google Drive's own picker returned into the pick the app asked for.
// Google grants access only to what was picked, so a picked folder is listed once
// to find its PDFs.
internal static class CloudGooglePicker {
  // Whether the Google picker replaces the hosted page for this provider.
  public static bool Applies(CloudProvider p) {
    return CloudConfig.GooglePicker && p == CloudProvider.GoogleDrive;
  }

  public static bool Applies(CloudAccount a) {
    return Applies(a.Provider);
  }

  // The account a Google Drive picker runs for without asking: the only one, when it
  // is a Google Drive account.
  public static CloudAccount OnlyAccount(IReadOnlyList<CloudAccount> accounts) {
    return accounts.Count == 1 && Applies(accounts[0]) ? accounts[0] : null;
  }

  // Signs in through Google's picker and turns what was picked into the CloudPick the
  // mode asked for. Nothing granted means the picker was cancelled.
  public static async Task<CloudPick> PickAsync(
      CloudAccounts accounts, CloudAccount account, CloudPickerMode mode,
      string saveName, Action<string> openBrowser, CancellationToken ct,
      HttpClient http = null) {
    (CloudAccount signedIn, var tokens) = await CloudSignIn.SignInAsync(
        CloudProvider.GoogleDrive, accounts, openBrowser, ct, http, mode,
        account.Email.Length > 0 ? account.Email : null).ConfigureAwait(false);
    if (tokens.Count == 0) return null;
    var client = CloudFlows.ClientFor(accounts, signedIn);
    // Only the Google Drive client can turn picked tokens into items, so any other client for this
    // account is an error.
    if (client is not CloudGoogleDrive drive) throw new CloudException(CloudErrorKind.Unknown);
    var picked = await drive.PickedAsync(tokens, ct).ConfigureAwait(false);
    var listing = (IReadOnlyList<CloudItem>)null;
    if (mode == CloudPickerMode.OpenSet) {
      // A picked folder is listed to find the PDFs in it.
      var first = picked.FirstOrDefault(i => i.IsFolder);
      // Only the first picked folder is listed, detached from its parents as Pick detaches it.
      if (first is not null) listing = await client.ListAsync(first with { Path = [] }, ct).ConfigureAwait(false);
    }
    return Pick(signedIn, mode, picked, listing, saveName);
  }

  // Open keeps the picked PDFs, the first one opened in its parent folder. OpenSet
  // turns a picked folder into a set, falling back to the picked PDFs. SaveTo keeps a
  // picked folder, or cancels.
  public static CloudPick Pick(CloudAccount account, CloudPickerMode mode, IReadOnlyList<CloudItem> picked,
      IReadOnlyList<CloudItem> folderListing, string saveName) {
    var pdfs = picked.Where(i => i.IsPdf).ToList();
    // The picked folder, detached from its parents.
    CloudItem folder = picked.FirstOrDefault(i => i.IsFolder) is { } f
        ? f with { Path = [] } : null;
    switch (mode) {
      case CloudPickerMode.Open:
        // The first PDF opens in its parent folder, or in an unnamed folder when the
        // parent isn't known.
        return pdfs.Count == 0 ? null : new(account, ParentOf(pdfs[0])
            ?? new CloudItem { IsFolder = true, Kind = CloudRootKind.Folder }, pdfs[0],
            pdfs[0].Name, pdfs) { Files = pdfs };
      case CloudPickerMode.OpenSet:
        if (folder is not null) {
          // The folder's listed PDFs, then any picked PDFs not already among them.
          var found = (folderListing ?? []).Where(i => i.IsPdf).ToList();
          // Compared by FileId so a picked PDF matches its listed copy: listing a, b plus picked
          // b, c gives a, b, c.
          var ids = found.Select(i => CloudGoogleDrive.FileId(i.Id)).ToHashSet(StringComparer.Ordinal);
          var files = found.Concat(pdfs.Where(p =>
              ids.Add(CloudGoogleDrive.FileId(p.Id)))).ToList();
          // A folder that was picked but yields no PDFs is an error, not a cancel.
          if (files.Count == 0) throw new CloudException(CloudErrorKind.Http,
              CloudWords.GoogleFolderHidden);
          return new(account, folder, null, folder.Name, files);
        }
        return pdfs.Count == 0 ? null : new(account, SetFolder(pdfs), null,
            SetFolder(pdfs).Name, pdfs);
      default:
        // Saving needs a picked folder that accepts uploads.
        if (folder is null) return null;
        // A folder that refuses uploads fails with an error rather than returning null, which
        // would read as a cancel.
        if (!folder.CanUpload) throw new CloudException(CloudErrorKind.Http,
            "This folder can't be saved to");
        // A save carries no files, only the folder and the normalized name.
        return new(account, folder, null, CloudPickerModel.NormalizeName(saveName), []);
    }
  }

  // The folder a set of picked PDFs stands for: the first one's parent, or else a
  // read-only folder whose id is built from the sorted file ids.
  public static CloudItem SetFolder(IReadOnlyList<CloudItem> pdfs) {
    // pdfs must hold at least one item; Pick only calls this when it does.
    var parent = ParentOf(pdfs[0]);
    if (parent is not null) return parent with {
      Name = parent.Name.Length > 0 ? parent.Name : "Google Drive set", Path = [] };
    // Sorting makes the id independent of pick order: files with ids b and a give "picked:a,b"
    // whichever was picked first.
    var id = "picked:" + string.Join(',', pdfs.Select(p => CloudGoogleDrive.FileId(p.Id))
        .Order(StringComparer.Ordinal));
    return new() { Id = id, Name = "Google Drive set", IsFolder = true,
        Kind = CloudRootKind.Folder, CanUpload = false };
  }

  // The innermost folder above an item, if its path is known.
  private static CloudItem ParentOf(CloudItem item) {
    return item.Path.Count > 0 ? item.Path[item.Path.Count - 1] : null;
  }
}
