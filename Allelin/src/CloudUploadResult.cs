/*
 * Reports an upload's outcome and origin, with a reason that defaults to empty.
 */
namespace Allelin;

internal sealed record CloudUploadResult(
    CloudUploadOutcome Outcome,
    CloudOrigin Origin,
    string Reason = "");
