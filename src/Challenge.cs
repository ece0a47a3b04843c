namespace PasswordVault.Server;

/// <summary>An authentication challenge for a given purpose, bound to an account (and device, if known).</summary>
public record Challenge( string Id, string IdentityId, string DeviceId, string Purpose, long Expires, string? OrganizationId = null );
