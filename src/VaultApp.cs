/*
 * Declares positional records for vault scopes, their members and invites; members and invites
 * point to a scope by ScopeId.
 */
namespace PasswordVault.Server;

/// <summary>
/// Revision starts at 1 and Deleted at false unless the caller passes other values.
/// </summary>
public record Scope(
    string Id,
    string Kind,
    string OwnerId,
    string Ciphertext,
    string Proof,
    long Revision = 1,
    bool Deleted = false);

/// <summary>
/// Active and Suspended are separate flags, and the profile fields default to null.
/// </summary>
public record Member(
    string Id,
    string ScopeId,
    string IdentityId,
    string Role,
    bool Active,
    string Proof,
    string? Username = null,
    string? DisplayName = null,
    long ProfileRevision = 1,
    MemberVerification? Verification = null,
    bool Suspended = false);

/// <summary>
/// Holds a hash of the token rather than the token, and Consumed starts false.
/// </summary>
public record Invite(
    string Id,
    string ScopeId,
    string SenderId,
    string RecipientId,
    string Role,
    string TokenHash,
    long Expires,
    string Proof,
    bool Consumed = false,
    string? Username = null,
    string? DisplayName = null);
