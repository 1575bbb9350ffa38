/*
 * Reports a folder with its file and download counts and whether it was cancelled.
 */
namespace Allelin;

internal sealed record CloudSetResult(
    string Folder,
    int Files,
    int Downloaded,
    bool Cancelled);
