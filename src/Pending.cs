namespace PasswordVault.Server;

/// <summary>An unverified account/device awaiting confirmation.</summary>
public record Pending( string Id, Certificate Certificate, string ProtectedMfa, long Expires, string? InvitationId, bool Bootstrap, ServerConfiguration? Setup = null );
