namespace Allelin;

/// <summary>One choice of the sheets a scale applies to, as the scope list offers it; a scope that can't apply (one sheet only) is not enabled.</summary>
internal sealed record ScaleScopeChoice(ScaleScope Scope, string Title, bool Enabled);
