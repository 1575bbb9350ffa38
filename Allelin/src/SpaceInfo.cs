using System.Text.Json;

namespace Allelin;

/// A drawing's space: one colour, independent of its paragraphs.
internal sealed record SpaceInfo(string Id, string Name, string Colour);
