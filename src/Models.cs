/*
 * Declares positional records that carry request bodies, certificates and user data; they hold
 * data only, and trailing parameters default to null.
 */
namespace PasswordVault.Server;

public record RefreshRequest(string RefreshToken, string Assertion);
/// <summary>
/// Only Signed is required, so callers may omit the four trailing members.
/// </summary>
public record SignedRequest(
    string Signed,
    string? AuthorityLink = null,
    Dictionary<string,string>? ResourceViews = null,
    Dictionary<string,string>? GrantViews = null,
    string? RotationProof = null);
public record OptionalMfaSignedRequest(string Signed, string? Code = null, string? AuthorityLink = null, Dictionary<string,string>? ResourceViews = null, Dictionary<string,string>? GrantViews = null);
public record Certificate(string IdentityId, string RootKey, string DeviceId, string AuthKey, string ContentKey, long Expires, string Signed, string? OrganizationId = null);
/// <summary>
/// Record equality compares the RecoveryHashes array by reference, not by its contents.
/// </summary>
public record User(string Id, string RootKey, string ProtectedMfa, long LastMfaStep, string[] RecoveryHashes, long Created, string? DisplayName = null);
