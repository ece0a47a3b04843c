/*
 * Declares positional records carrying update data for teams, templates and a security policy, and
 * data to start a review.
 */
namespace PasswordVault.Server;

/// <summary>
/// Record equality compares the MemberIds array by reference, not element by element.
/// </summary>
public record TeamUpdateData(string ScopeId, string Id, string Name, string[] MemberIds, long BaseRevision, bool Deleted = false);
public record TemplateUpdateData(string ScopeId, string Id, string Name, string Kind, string[] Rights, long BaseRevision, bool Deleted = false);
public record SecurityPolicyUpdateData(string ScopeId, long BaseRevision, bool TwoPersonApproval, bool RequireTemporaryAccess, int MaxTemporaryAccessHours, int AccessReviewDays, int MinimumRecoveryCustodians);
public record ReviewStartData(string ScopeId, string Id, string Title, long DueAt, string[]? ReviewerIds = null, string? IdentityId = null, string? ResourceId = null);
