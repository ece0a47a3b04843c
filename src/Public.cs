/*
 * Declares positional records with value equality that carry identity names, member profiles,
 * member verification, admin account and organization flags, and audit entries.
 */
namespace PasswordVault.Server;

public record IdentityNameData(string DisplayName);
public record MemberProfileData(string ScopeId, string IdentityId, string DisplayName, string? Username, long BaseRevision);
public record MemberVerification(string? OwnerId, long VerifiedAt, string? Proof, string? Certificate);
/// <summary>
/// Unlike MemberProfileData, DisplayName may be null here, and the record adds the Verified flag
/// and VerifiedAt.
/// </summary>
public record VerifyMemberData(string ScopeId, string IdentityId, string? DisplayName, string? Username, long BaseRevision, bool Verified, long VerifiedAt);
public record AdminAccountData(string IdentityId, string Role, bool Suspended, bool CanCreateOrganizations);
public record AdminOrganizationData(string Id, bool Suspended);
public record ServerAudit(string Id, long Time, string Actor, string Action, string Target);
