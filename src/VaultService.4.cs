/*
 * Implements the two-owner approval workflow for organization governance changes. ProposeApproval
 * records a pending approval for a target, DecideApproval lets a different owner approve or reject
 * it, and EnforceGovernance consumes an approved record when the matching structural action runs.
 * Whether a change needs approval depends on the live member table and on a replay of the scope's
 * authority entries in revision order. The replay also finds owner demotions or suspensions made
 * without an approval, and it tracks emergency-recovery licences that allow a single remaining
 * owner to be replaced. GovernanceChange is the entry point for governance operations: it checks
 * access, admin rights and MFA, dispatches, then audits.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;

#region Vault
namespace PasswordVault.Server;
public sealed partial class VaultService
{
    OrganizationApproval ProposeApproval(Store.Tx tx, Session session, ActionProof action)
    {
        // Creates a pending approval after checking that the target is well formed, that the
        // operation actually needs a second owner, and that no approval with the same scope and id
        // exists.
        var data = Data<ApprovalProposeData>(action); Require.Id(data.Id);
        // The raw JSON of the target is capped at 8192 characters, and the target must be an
        // object.
        Require.That(data.TargetData.ValueKind == JsonValueKind.Object && data.TargetData.GetRawText().Length <= 8192, "invalid_approval_target", 400);
        // The expiry must be in the future and after the proof's iat, and at most one day plus 30
        // seconds of clock slack after it; for example, with iat 1000 the latest accepted expiry
        // is 87430.
        Require.That(data.ExpiresAt > Crypto.Now && data.ExpiresAt > Crypto.Number(Crypto.Peek(action.Signed), "iat") && data.ExpiresAt <= Crypto.Number(Crypto.Peek(action.Signed), "iat") + 86400 + 30, "invalid_approval_expiry", 400);
        // GovernanceTarget normalises the submitted target for the operation; the checks below
        // compare that normalised form with what was submitted.
        var target = GovernanceTarget(data.Operation, data.TargetData); ApprovalTargetHash(data.Operation, data.TargetData);
        Require.That(SameMetadata(target, data.TargetData) && Crypto.Text(target, "scopeId") == data.ScopeId, "invalid_approval_target", 400);
        // Only grants that include the recovery right use this approval path; the resource must
        // still belong to the scope and the recipient must be an available member.
        if (data.Operation == "grant.offer")
        {
            var r = System.Text.Json.JsonSerializer.Deserialize<string[]>(target.GetProperty("rights"), Crypto.SignedJson);
            Require.That(r is not null && r.Contains("recovery"), "approval_not_required", 400);
            var resource = tx.Need<Resource>("resource", Crypto.Text(target, "resourceId"));
            Require.That(resource.ScopeId == data.ScopeId && !resource.Deleted && AvailableMember(tx, data.ScopeId, Crypto.Text(target, "recipientId")), "invalid_approval_target", 400);
        }
        else if (data.Operation == "membership.change")
            Require.That(Crypto.Text(target, "role") == "owner" || OwnerRoleReductionNeedsApproval(tx, data.ScopeId, target), "approval_not_required", 400);
        else if (data.Operation == "organization.member-security")
        {
            // Suspensions are accepted only when SuspensionNeedsApproval holds. Lifting a
            // suspension instead checks the restoration context against the authorityRevision in
            // the signed data.
            if (GovernanceBoolean(target, "suspended")) Require.That(SuspensionNeedsApproval(tx, data.ScopeId, target), "approval_not_required", 400);
            else RequireRestorationApprovalContext(tx, data.ScopeId, target, Crypto.Number(action.Data, "authorityRevision"));
        }
        if (data.Operation == "organization.recovery-ownership") ValidateRecoveryOwnershipTarget(tx, target);
        if (data.Operation == "organization.custody-reassign") ValidateCustodyReassignment(tx, target);
        // Approvals are keyed by scope and id, so the same id may be reused in a different
        // organization.
        string key = data.ScopeId + ":" + data.Id; Require.That(tx.Get<OrganizationApproval>("org-approval", key) is null, "approval_exists", 409);
        // Revision starts at 1, and DecideApproval requires BaseRevision to match it. The signed
        // proof and device certificate are kept so the decision can later be bound to this
        // proposal.
        var approval = new OrganizationApproval(data.Id, data.ScopeId, data.Operation, target, session.IdentityId, data.ExpiresAt, 1, "pending", action.Signed, action.Device.Certificate, null, null, null, null, null);
        tx.Put("org-approval", key, data.ScopeId, approval); return approval;
    }
    OrganizationApproval DecideApproval(Store.Tx tx, Session session, ActionProof action)
    {
        // Records an owner's decision on a pending approval, using optimistic concurrency on
        // Revision.
        var data = Data<ApprovalDecideData>(action); Require.That(data.Reason.Length <= 500, "invalid_approval_reason", 400);
        string key = data.ScopeId + ":" + Require.Id(data.Id); var approval = tx.Need<OrganizationApproval>("org-approval", key);
        // The decider signs a hash of the stored target, so approving a target different from the
        // one they saw fails with a 409.
        Require.That(data.TargetHash == ApprovalTargetHash(approval.Operation, approval.TargetData), "approval_target_mismatch", 409);
        Require.That(approval.State == "pending" && approval.Revision == data.BaseRevision && approval.ExpiresAt > Crypto.Now, "approval_unavailable", 409);
        // Two-person rule: the proposer can never decide their own approval.
        Require.That(approval.ProposerId != session.IdentityId, "distinct_owner_required", 403);
        // When an owner is demoted or a member is suspended, the person affected cannot be the one
        // who decides.
        if ((approval.Operation == "membership.change" && Crypto.Text(approval.TargetData, "role") != "owner") || (approval.Operation == "organization.member-security" && GovernanceBoolean(approval.TargetData, "suspended")))
            Require.That(Crypto.Text(approval.TargetData, "identityId") != session.IdentityId, "independent_approval_decider_required", 403);
        // The proposer must still be a governance owner when the decision is made.
        Require.That(GovernanceOwner(tx, data.ScopeId, approval.ProposerId), "proposer_unavailable", 409);
        // An approved restoration re-checks its context against the authorityRevision taken from
        // the original proposal's signed data, not from the decision request.
        if (data.Approved && approval.Operation == "organization.member-security" && !GovernanceBoolean(approval.TargetData, "suspended")) RequireRestorationApprovalContext(tx, data.ScopeId, approval.TargetData, Crypto.Number(Crypto.Peek(approval.Proof).GetProperty("data"), "authorityRevision"));
        // An approval moves from pending to approved or rejected here, and EnforceGovernance only
        // accepts approved ones.
        var updated = approval with { State = data.Approved ? "approved" : "rejected", Revision = approval.Revision + 1, ApproverId = session.IdentityId, DecisionProof = action.Signed, DecisionCertificate = action.Device.Certificate, Reason = data.Reason };
        tx.Put("org-approval", key, data.ScopeId, updated); return updated;
    }
    public object GovernanceChange(Session session, SignedRequest request, string code, string operation)
    {
        // Unknown operations are rejected before any transaction starts, and the switch below
        // rejects them again inside it.
        Require.That(GovernanceOperations.Contains(operation), "unsupported_governance_operation", 400);
        return Mutate<object>(session, request, operation, (tx, action) =>
        {
            string scope = Crypto.Text(action.Data, "scopeId"); Auth.Access(tx, session, scope);
            // The last argument is true for the policy and approval operations, so those calls ask
            // Admin for its stricter check.
            Admin(tx, session.IdentityId, scope, operation is "organization.security-policy" or "organization.approval.propose" or "organization.approval.decide");
            // Administrative MFA runs after the access and admin checks, and before any handler
            // changes state.
            auth.AdministrativeMfa(tx, session.IdentityId, code);
            object result = operation switch { "organization.team.update" => UpdateTeam(tx, action), "organization.template.update" => UpdatePermissionTemplate(tx, action), "organization.security-policy" => UpdateSecurityPolicy(tx, action), "organization.review.start" => StartAccessReview(tx, session, action), "organization.review.attest" => AttestAccessReview(tx, session, action), "organization.review.close" => CloseAccessReview(tx, action), "organization.approval.propose" => ProposeApproval(tx, session, action), "organization.approval.decide" => DecideApproval(tx, session, action), _ => throw new ApiError(400, "unsupported_governance_operation") };
            // A team update can change who is entitled to access, so cached permissions and this
            // scope's swept marker are cleared and the sweep runs again in the same transaction.
            if (operation == "organization.team.update") { tx.Permissions.Clear(); tx.GovernanceSweptScopes.Remove(scope); SweepGovernance(tx, scope); }
            // The audit subject is the action's id if one is present, otherwise the scope itself.
            GovernanceAudit(tx, action, scope, operation, action.Data.TryGetProperty("id", out var id) ? id.GetString() ?? scope : scope);
            return result;
        });
    }
    /// <summary>
    /// True when at least two active, unsuspended owners remain besides the given identity; for
    /// example, with owners A, B and C, the call for A counts B and C and returns true.
    /// </summary>
    static bool ApprovalQuorumWithout(Store.Tx tx, string scope, string identity) => tx.List<Member>("member", scope).Count(m => m.IdentityId != identity && m.Active && !m.Suspended && m.Role == "owner") >= 2;
    /// <summary>
    /// Demoting an owner needs approval only when the target is an active owner and two other
    /// active owners remain to approve.
    /// </summary>
    static bool OwnerReductionNeedsApproval(Store.Tx tx, string scope, string identity) { var m = tx.Get<Member>("member", scope + ":" + identity); return m is not null && m.Active && m.Role == "owner" && ApprovalQuorumWithout(tx, scope, identity); }
    static bool OwnerRoleReductionNeedsApproval(Store.Tx tx, string scope, JsonElement data) => Crypto.Text(data, "role") != "owner" && OwnerReductionNeedsApproval(tx, scope, Crypto.Text(data, "identityId"));
    /// <summary>
    /// Decides whether a suspension must go through approval.
    /// </summary>
    static bool SuspensionNeedsApproval(Store.Tx tx, string scope, JsonElement data)
    {
        if (!GovernanceBoolean(data, "suspended")) return false;
        string identity = Crypto.Text(data, "identityId"); var member = tx.Get<Member>("member", scope + ":" + identity);
        // An owner's suspension needs approval. So does a member already suspended by authority
        // who has an outstanding restoration approval. In both cases a quorum of two other owners
        // must exist.
        return member is not null && member.Active && (member.Role == "owner" || (AuthoritySuspendedMembers(tx, scope).ContainsKey(identity) && RestorationOutstanding(tx, scope, identity))) && ApprovalQuorumWithout(tx, scope, identity);
    }
    /// <summary>
    /// Looks for an unexpired restore (suspended false) that is pending or approved for this
    /// identity, reading the target defensively because stored target data may not be an object.
    /// </summary>
    static bool RestorationOutstanding(Store.Tx tx, string scope, string identity) => tx.List<OrganizationApproval>("org-approval", scope).Any(approval => approval.Operation == "organization.member-security" && approval.State is "pending" or "approved" && approval.ExpiresAt > Crypto.Now && !GovernanceBoolean(approval.TargetData, "suspended") && approval.TargetData.ValueKind == JsonValueKind.Object && approval.TargetData.TryGetProperty("identityId", out var target) && target.ValueKind == JsonValueKind.String && target.GetString() == identity);
    /// <summary>
    /// Replays the authority log to find any owner demotion or suspension that should have needed
    /// an approval but has no consumed, bound approval; finding one returns true.
    /// </summary>
    static bool UnilateralOwnerContainment(Store.Tx tx, string scope)
    {
        // The replay starts with the scope's creator as the only owner; checkpoints, membership
        // changes and suspensions then update this picture.
        var roles = new Dictionary<string, string> { [tx.Need<Scope>("scope", scope).OwnerId] = "owner" }; var suspended = new HashSet<string>();
        bool policyEvidence = false;
        foreach (var entry in tx.List<AuthorityEntry>("authority-entry", scope).OrderBy(e => e.Revision))
        {
            var proof = Crypto.Peek(entry.Proof); var operation = Crypto.Text(proof, "op"); var submitted = proof.GetProperty("data");
            if (operation == "organization.authority-checkpoint" && submitted.TryGetProperty("roles", out var listed)) foreach (var row in listed.EnumerateArray()) roles[Crypto.Text(row, "identityId")] = Crypto.Text(row, "role");
            // Each security-policy entry resets whether two-person approval was in force for the
            // entries that follow.
            if (operation == "organization.security-policy") policyEvidence = GovernanceBoolean(submitted, "twoPersonApproval");
            if (operation == "membership.change")
            {
                string identity = Crypto.Text(submitted, "identityId"), newRole = Crypto.Text(submitted, "role");
                // With policy on, demoting an unsuspended owner while at least three unsuspended
                // owners exist (the target plus two others) must be backed by an approval.
                if (policyEvidence && newRole != "owner" && roles.GetValueOrDefault(identity) == "owner" && !suspended.Contains(identity) && roles.Count(p => p.Value == "owner" && !suspended.Contains(p.Key)) >= 3)
                {
                    string? approvalId = submitted.TryGetProperty("approvalId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null; var approval = approvalId is null ? null : tx.Get<OrganizationApproval>("org-approval", scope + ":" + approvalId);
                    // The approval must have been consumed by this exact entry, matching
                    // ConsumedBy set in EnforceGovernance; otherwise the log shows a unilateral
                    // reduction.
                    if (approval is null || approval.ConsumedBy != entry.Id || !BoundApprovalDecision(approval)) return true;
                }
                roles[identity] = newRole;
            }
            if (operation == "organization.member-security")
            {
                string identity = Crypto.Text(submitted, "identityId");
                if (!GovernanceBoolean(submitted, "suspended")) suspended.Remove(identity);
                else
                {
                    // Same quorum rule as for demotion, applied when an owner is suspended.
                    if (policyEvidence && roles.GetValueOrDefault(identity) == "owner" && !suspended.Contains(identity) && roles.Count(p => p.Value == "owner" && !suspended.Contains(p.Key)) >= 3)
                    {
                        string? approvalId = submitted.TryGetProperty("approvalId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null; var approval = approvalId is null ? null : tx.Get<OrganizationApproval>("org-approval", scope + ":" + approvalId);
                        if (approval is null || approval.ConsumedBy != entry.Id || !BoundApprovalDecision(approval)) return true;
                    }
                    suspended.Add(identity);
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Returns the issuer of the latest emergency authorization upgrade that is still usable, or
    /// null.
    /// </summary>
    internal static string? EmergencyRecoveryLicence(Store.Tx tx, string scope)
    {
        string? licence = null;
        foreach (var entry in tx.List<AuthorityEntry>("authority-entry", scope).OrderBy(e => e.Revision))
        {
            var proof = Crypto.Peek(entry.Proof); string operation = Crypto.Text(proof, "op"); var data = proof.GetProperty("data");
            // Any later security-policy entry cancels a pending licence.
            if (operation == "organization.security-policy") { licence = null; continue; }
            if (data.TryGetProperty("emergencyRecovery", out var emergency) && emergency.ValueKind == JsonValueKind.True)
            {
                if (operation == "organization.authorization-upgrade") licence = Crypto.Text(proof, "iss");
                else if (operation == "membership.change" && Crypto.Text(data, "role") == "owner") licence = null;
            }
        }
        return licence;
    }
    /// <summary>
    /// Allows one owner to promote a member to owner without a second approval, as an emergency
    /// step, when only one active owner remains.
    /// </summary>
    static bool EmergencyOwnerReplacement(Store.Tx tx, string scope, string actor, ActionProof action, string operation)
    {
        if (operation != "membership.change" || Crypto.Text(action.Data, "role") != "owner" || !action.Data.TryGetProperty("emergencyRecovery", out var emergency) || emergency.ValueKind != JsonValueKind.True) return false;
        string target = Crypto.Text(action.Data, "identityId"); var member = tx.Get<Member>("member", scope + ":" + target);
        if (member is null || !member.Active || member.Suspended || member.Role == "owner" || !GovernanceOwner(tx, scope, actor)) return false;
        if (AuthorityRefusedMembers(tx, scope).Contains(target)) return false;
        // Exactly one active, unsuspended owner must remain; with two or more, normal approval
        // applies.
        if (tx.List<Member>("member", scope).Count(m => m.Active && !m.Suspended && m.Role == "owner") != 1) return false;
        // If the log shows a unilateral owner reduction, only an explicit licence held by the
        // actor allows the bypass.
        bool licenced = EmergencyRecoveryLicence(tx, scope) == actor; if (UnilateralOwnerContainment(tx, scope)) return licenced;
        // Otherwise an emergency suspension of an owner who is still active and suspended also
        // allows the replacement.
        return licenced || tx.List<AuthorityEntry>("authority-entry", scope).Any(entry =>
        {
            var proof = Crypto.Peek(entry.Proof); string operation = Crypto.Text(proof, "op"); var data = proof.GetProperty("data");
            if (operation != "organization.member-security") return false;
            return data.TryGetProperty("emergencyRecovery", out var emergency) && emergency.ValueKind == JsonValueKind.True && data.TryGetProperty("suspended", out var suspended) && suspended.ValueKind == JsonValueKind.True
                && tx.Get<Member>("member", scope + ":" + Crypto.Text(data, "identityId")) is { Active: true, Suspended: true, Role: "owner" };
        });
    }
    /// <summary>
    /// Runs before a governed action and, under two-person policy, requires and consumes a matching
    /// approval for structural changes.
    /// </summary>
    void EnforceGovernance(Store.Tx tx, Session session, ActionProof action, string operation)
    {
        string? scope = action.Data.TryGetProperty("scopeId", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
        bool grantNeedsApproval = false;
        if (operation == "grant.offer")
        {
            // For grants the scope comes from the resource rather than the submitted scopeId.
            var data = Data<GrantData>(action); scope = tx.Need<Resource>("resource", data.ResourceId).ScopeId;
            // Personal scopes cannot use expiry, team binding or the recovery right, and they skip
            // governance entirely.
            if (tx.Need<Scope>("scope", scope).Kind != "organization") { Require.That(data.ExpiresAt is null && data.TeamId is null && data.TeamRevision is null && !data.Rights.Contains("recovery"), "organization_grant_feature_required", 400); return; }
            var policy = GovernancePolicy(tx, scope); grantNeedsApproval = data.Rights.Contains("recovery");
            Require.That(data.Justification is null || data.Justification.Length <= 500, "invalid_grant_justification", 400);
            // A temporary grant may last at most MaxTemporaryAccessHours plus 30 seconds of slack;
            // for example, 8 hours allows up to now + 28830.
            Require.That(data.ExpiresAt is null || (data.ExpiresAt > Crypto.Now && data.ExpiresAt <= Crypto.Now + policy.MaxTemporaryAccessHours * 3600 + 30), "invalid_grant_expiry", 400);
            // Recovery grants are exempt from the temporary-access requirement because they go
            // through approval instead.
            Require.That(!policy.RequireTemporaryAccess || grantNeedsApproval || data.ExpiresAt is not null, "temporary_access_required", 409);
            Require.That((data.TeamId is null) == (data.TeamRevision is null), "invalid_team_binding", 400);
            if (data.TeamId is not null)
            {
                // A team-bound grant must name the team's current revision, and the recipient must
                // be in the team.
                Require.Id(data.TeamId); var team = tx.Need<OrganizationTeam>("org-team", scope + ":" + data.TeamId); Require.That(!team.Deleted && team.Revision == data.TeamRevision!.Value && team.MemberIds.Contains(data.RecipientId), "team_membership_changed", 409);
            }
            if (grantNeedsApproval)
            {
                Admin(tx, session.IdentityId, scope, true);
                // The approval is looked up under the submitted scopeId, so it must equal the
                // resource's scope.
                Require.That(Crypto.Text(action.Data, "scopeId") == scope, "invalid_approval_scope", 400);
            }
        }
        if (scope is null || tx.Get<Scope>("scope", scope)?.Kind != "organization") return;
        // Structural changes are recovery grants, policy, recovery-ownership and custody changes,
        // owner promotions, demotions needing approval, every restoration, and suspensions needing
        // approval.
        bool structural = grantNeedsApproval || operation is "organization.security-policy" or "organization.recovery-ownership" or "organization.custody-reassign" || (operation == "membership.change" && (Crypto.Text(action.Data, "role") == "owner" || OwnerRoleReductionNeedsApproval(tx, scope, action.Data))) || (operation == "organization.member-security" && (!GovernanceBoolean(action.Data, "suspended") || SuspensionNeedsApproval(tx, scope, action.Data)));
        if (!structural || !GovernancePolicy(tx, scope).TwoPersonApproval) return;
        Require.That(GovernanceOwner(tx, scope, session.IdentityId), "organization_owner_required", 403);
        if (EmergencyOwnerReplacement(tx, scope, session.IdentityId, action, operation)) return;
        Require.That(action.Data.TryGetProperty("approvalId", out var approval) && approval.ValueKind == JsonValueKind.String, "owner_approval_required", 409);
        string key = scope + ":" + Require.Id(approval.GetString()); var pending = tx.Need<OrganizationApproval>("org-approval", key);
        // The approval must be approved, bound, unexpired, proposed by this actor and decided by a
        // different current owner, for the same operation and an identical normalised target.
        Require.That(pending.State == "approved" && BoundApprovalDecision(pending) && pending.ExpiresAt > Crypto.Now && pending.ProposerId == session.IdentityId && pending.ApproverId is not null && pending.ApproverId != session.IdentityId && GovernanceOwner(tx, scope, pending.ApproverId) && pending.Operation == operation && SameMetadata(pending.TargetData, GovernanceTarget(operation, action.Data)), "invalid_owner_approval", 409);
        if (operation == "organization.member-security" && !GovernanceBoolean(action.Data, "suspended")) RequireRestorationApprovalContext(tx, scope, pending.TargetData, Crypto.Number(Crypto.Peek(pending.Proof).GetProperty("data"), "authorityRevision"));
        // Marking the approval consumed with this action's id makes it single-use and lets
        // UnilateralOwnerContainment match it to the log entry.
        tx.Put("org-approval", key, scope, pending with { State = "consumed", Revision = pending.Revision + 1, ConsumedBy = action.Id });
    }
    /// <summary>
    /// A grant is active if it is not disabled and not expired. A team-bound grant also needs its
    /// revision between the recipient's join revision and the team's current revision; for example,
    /// joined at 4 and team at 7, revision 5 passes, but after a rejoin at 8 it fails.
    /// </summary>
    static bool GovernanceGrantActive(Store.Tx tx, Grant grant) => tx.Get<GovernanceGrantDisable>("org-grant-disabled", grant.Id) is null && (grant.ExpiresAt is null || grant.ExpiresAt > Crypto.Now) && (grant.TeamId == null ? grant.TeamRevision is null : (tx.Get<OrganizationTeam>("org-team", grant.ScopeId + ":" + grant.TeamId) is { Deleted: false } t && t.MemberSince.TryGetValue(grant.RecipientId, out long since) && grant.TeamRevision is { } revision && revision >= since && revision <= t.Revision));
    /// <summary>
    /// Runs the governance sweep for one scope in its own store transaction; the returned 0 is
    /// ignored.
    /// </summary>
    internal void MaintainOrganizationAccess(string scope) => store.Run(tx => { SweepGovernance(tx, scope); return 0; });
}
#endregion
