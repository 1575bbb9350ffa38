using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A room the drawing view found, proposed as a space: the name the space gets, the room's colour,
/// its area as shown, its sheet's label, why it is switched off by default (null: it isn't) and
/// whether it is used. <see cref="Room"/> is the page's own description, sent back to make the space.
/// </summary>
internal sealed record RoomProposal(
    string Name,
    string Colour,
    string AreaText,
    string Label,
    string? Skip,
    bool Use,
    JsonObject Room);
