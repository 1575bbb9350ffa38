namespace Allelin;

// Whose access an account is, as the provider names it at sign-in: stable id, shown
// name, email.
internal sealed record CloudIdentity(string Id, string DisplayName, string Email);
