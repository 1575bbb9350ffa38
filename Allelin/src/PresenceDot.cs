namespace Allelin;

/// <summary>The dot on a sheet tile where collaborators are: their colour and who.</summary>
internal sealed record PresenceDot(string Colour, string Tooltip);
