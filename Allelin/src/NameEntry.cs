namespace Allelin;

/// <summary>An accessible label from the .resx-generated table: the owner type,
/// the field holding the control or menu item, its name and optional help.</summary>
internal sealed record NameEntry(string Owner, string Field, string Name, string? Help = null);
