namespace PasswordVault.Server;

/// <summary>A session of an account's device, with its hashed refresh token, expiry times and the
/// <c>SecurityVersion</c> it was issued under.</summary>
public record Session( string Id, string IdentityId, string DeviceId, string RefreshHash, long Expires, long RefreshExpires, string? OrganizationId = null, int SecurityVersion = 0 );
