namespace PasswordVault.Server;

/// <summary>A device of an account, with its auth key, content key, certificate, expiry and revocation state.</summary>
public record Device( string Id, string IdentityId, string AuthKey, string ContentKey, string Certificate, long Expires, bool Revoked = false, string? OrganizationId = null );
