namespace Allelin;

/// <summary>A signing run that ends, with the sentence the person is shown.</summary>
internal sealed class SignFailure(string message, Exception? inner = null) : Exception(message, inner);
