/*
 * Immutable records for organization governance data: approvals carrying proposer and optional
 * decision fields, grant disables listing affected resources with epochs, and audit entries, each
 * with a proof and certificate except the disable.
 */
using System.Text.Json;

namespace PasswordVault.Server;

/// <summary>
/// The last five values default to null, so a new proposal can be built from its first ten values
/// alone.
/// </summary>
public record OrganizationApproval(string Id, string ScopeId, string Operation, JsonElement TargetData, string ProposerId, long ExpiresAt, long Revision, string State, string Proof, string Certificate, string? ApproverId = null, string? DecisionProof = null, string? DecisionCertificate = null, string? Reason = null, string? ConsumedBy = null);

public record GovernanceExposureItem(string ResourceId, int Epoch);

public record GovernanceGrantDisable(string Id, string ScopeId, string Reason, long At, string? EvidenceProof, GovernanceExposureItem[] Resources);

public record OrganizationGovernanceAudit(string Id, string ScopeId, string ActorId, string Action, string Target, long At, string Proof, string Certificate);
