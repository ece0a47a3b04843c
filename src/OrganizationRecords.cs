namespace PasswordVault.Server;

/// <summary>
/// Record equality compares array members such as Rights by reference, so copies with equal
/// contents still compare unequal.
/// </summary>
public record OrganizationPermissionTemplate(
    string Id,
    string ScopeId,
    string Name,
    string Kind,
    string[] Rights,
    long Revision,
    bool Deleted,
    string Proof,
    string Certificate
);

public record OrganizationReviewItem(
    string IdentityId,
    string ResourceId,
    string[] Rights,
    string[] GrantIds,
    string? Decision = null,
    string? Note = null,
    string? ReviewerId = null,
    string? DecisionProof = null
);

/// <summary>
/// The same applies to Items, ReviewerIds and each item's arrays.
/// </summary>
public record OrganizationReview(
    string Id,
    string ScopeId,
    string Title,
    string CreatedBy,
    long CreatedAt,
    long DueAt,
    long Revision,
    string State,
    OrganizationReviewItem[] Items,
    string Proof,
    string Certificate,
    string[]? ReviewerIds = null,
    string? IdentityId = null,
    string? ResourceId = null
);

/// <summary>
/// MemberSince holds the team revision from which each member belongs to the team.
/// </summary>
public record OrganizationTeam(string Id, string ScopeId, string Name, string[] MemberIds, Dictionary<string, long> MemberSince, long Revision, bool Deleted, string Proof, string Certificate);

/// <summary>
/// An organization with no stored policy gets revision 0 with no proof or certificate.
/// </summary>
public record OrganizationSecurityPolicy(string ScopeId, long Revision, bool TwoPersonApproval, bool RequireTemporaryAccess, int MaxTemporaryAccessHours, int AccessReviewDays, int MinimumRecoveryCustodians, string? Proof, string? Certificate);
