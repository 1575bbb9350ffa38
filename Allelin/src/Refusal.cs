namespace Allelin;

/// <summary>Why a key can't be bound, and who holds it (the owner of a reserved or fixed key).</summary>
internal sealed record Refusal(RefusalKind Kind, string Owner);
