namespace Allelin;

/// <summary>Which rows the checks dialog shows.</summary>
internal enum CheckFilter { All, Errors, Checks, Ignored }
