/*
 * Contains compromised or departing organization members and decides who may take over custody of
 * their resources. ContainIdentity builds or extends a security incident that holds per-resource
 * exposure items. Calls with the "server" source only record the incident. Organization calls also
 * revoke grants, flag rotations, consume invites and end sessions. MemberSecurity drives it when
 * suspending a member, while DeviceSecurity ends sessions or blocks devices without an incident.
 * The custody helpers read the scope's signed authority log (AuthenticatedCustodyTransfers replays
 * it and caches the result per transaction) to decide whether custodians are gone and whether
 * recovery grantees may rotate keys.
 */
using System.Text.Json;

namespace PasswordVault.Server;
public sealed partial class VaultService {
    /// <summary>
    /// Returns the stored incident, and every write goes into the caller's transaction. The same
    /// incident can first be recorded by the server and later adopted by an organization owner.
    /// </summary>
    internal SecurityIncident ContainIdentity(Store.Tx tx, string? scope, string? identity, string id, string reason, string kind, string source, ActionProof action) {
        tx.ReserveSecurityCapacity();
        Require.Id(id);
        // Server ids are "host-" plus Crypto.Hash of scope, identity and the given id, so repeated
        // server reports for the same triple resolve to one incident. Other ids may not use that
        // prefix or match a server incident, unless an owner names a server incident for the same
        // scope and identity, which is how adoption is requested.
        if (source == "server") id = "host-" + Crypto.Hash(scope + ":" + identity + ":" + id);
        else Require.That((!id.StartsWith("host-", StringComparison.Ordinal) && tx.Get<SecurityIncident>("server-incident", id) is null)
            || (tx.Get<SecurityIncident>("server-incident", id) is { } hosted && hosted.ScopeId == scope && hosted.IdentityId == identity && tx.Get<Member>("member", scope + ":" + action.Device.IdentityId)?.Role == "owner"), "incident_id_exists", 409);
        Require.That(kind is "compromise" or "offboarding", "invalid_incident_kind", 400);
        Require.That(!string.IsNullOrWhiteSpace(reason) && reason.Length <= 1000, "invalid_incident_reason", 400);
        // Server calls see only earlier server incidents, so a server report never rewrites an
        // organization incident.
        var incidents = ScopeIncidents(tx, scope!).Where(i => i.IdentityId == identity && i.Status != "closed" && (source != "server" || i.Source == "server"));
        // Preference order: the same id first, then any server incident, then any other open
        // incident.
        var existing = incidents.OrderBy(i => i.Id == id ? 0 : i.Source == "server" ? 1 : 2).FirstOrDefault();
        // A non-owner cannot adopt a server incident and falls back to an open organization
        // incident or a new one, which leaves adopting false.
        if (source == "organization" && existing?.Source == "server" && tx.Get<Member>("member", scope + ":" + action.Device.IdentityId)?.Role != "owner")
            existing = ScopeIncidents(tx, scope!).FirstOrDefault(i => i.IdentityId == identity && i.Status != "closed" && i.Source != "server");
        var adopting = source == "organization" && existing?.Source == "server";
        if (adopting) Admin(tx, action.Device.IdentityId, scope!, true);
        var existingId = tx.Get<SecurityIncident>("org-incident", id);
        // An organization id may be reused only to extend an open incident for the same scope and
        // identity.
        Require.That(existingId is null || (existingId.ScopeId == scope && existingId.IdentityId == identity && existingId.Status != "closed"), "incident_id_exists", 409);
        var resources = tx.List<Resource>("resource", scope!).ToDictionary(r => r.Id);
        var active = resources.Values.Where(r => !r.Deleted).ToArray();
        var grants = tx.List<Grant>("grant", scope!);
        var offered = grants.Where(g => g.RecipientId == identity && (g.Offer != "" || g.State == "accepted"))
            .GroupBy(g => g.ResourceId).ToDictionary(g => g.Key, g => g.ToArray());
        // Seeds are every grant to the identity, untouched offers the identity sent, and, when
        // adopting, grants already revoked under the server incident's proof.
        var revoked = grants.Where(g => g.RecipientId == identity || (g.SenderId == identity && NeverAcceptedOffer(tx, g)) || (adopting && GrantRevocationProof(tx, g) == existing!.Proof)).Select(g => g.Id).ToHashSet();
        var children = grants.Where(g => g.ParentGrantId is not null).GroupBy(g => g.ParentGrantId!).ToDictionary(g => g.Key, g => g.Select(x => x.Id).ToArray());
        // Cascades are computed for the whole grant graph.
        var cascade = new Queue<string>(revoked);
        // Breadth-first walk over ParentGrantId children. Because Add returns false for known ids,
        // shared or cyclic children are enqueued once.
        while (cascade.TryDequeue(out var parentId)) {
            if (!children.TryGetValue(parentId, out var ids)) continue;
            foreach (var childId in ids) if (revoked.Add(childId)) cascade.Enqueue(childId);
        }
        // Grants that are already revoked are kept only so that adoption can re-stamp them under
        // the organization's proof. Other states are left as they are.
        var revokedGrants = grants.Where(g => revoked.Contains(g.Id) && (g.State is "accepted" or "pending" || (adopting && g.State == "revoked" && GrantRevocationProof(tx, g) == existing!.Proof))).ToArray();
        var affectedResources = revokedGrants.Select(g => g.ResourceId).ToHashSet();
        // Earlier items are keyed by resource, so re-containment raises exposure instead of
        // duplicating entries.
        var priorItems = (existing?.Items ?? []).ToDictionary(i => i.ResourceId);
        foreach (var resource in active) {
            // Exposure starts at the current epoch when the identity is custodian or can read the
            // resource.
            var exposed = Custodian(tx, resource) == identity || Rights(tx, identity, resource, null).Contains("read") ? resource.Epoch : 0;
            var cursor = resource; var seen = new HashSet<string>();
            // Walks up through parents until a restricted boundary or a root, and seen stops a
            // cycle. Offers on the resource itself count at the offer's epoch, while inherited
            // offers and revoked grants count at the resource's epoch. Example: with resource
            // epoch 5 and a direct offer at epoch 3 but no read right, exposed is 3; the same
            // offer on the parent gives 5.
            while (seen.Add(cursor.Id)) {
                if (offered.TryGetValue(cursor.Id, out var sameLevel)) foreach (var access in sameLevel) exposed = Math.Max(exposed, cursor.Id == resource.Id ? access.Epoch : resource.Epoch);
                if (affectedResources.Contains(cursor.Id)) exposed = Math.Max(exposed, resource.Epoch);
                if (cursor.Restricted || cursor.ParentId is null) break;
                // A parent id missing from the scope's resources aborts the whole containment with
                // 409.
                Require.That(resources.TryGetValue(cursor.ParentId, out cursor), "invalid_resource_parent", 409);
            }
            // Items only grow. Example: a prior item at 3 with new exposure 5 is replaced by (5,
            // target 6, pending), while a prior item at 5 is left alone.
            if (exposed <= 0 || (priorItems.TryGetValue(resource.Id, out var priorExposure) && priorExposure.ExposedEpoch >= exposed)) continue;
            priorItems[resource.Id] = new IncidentItem(resource.Id, exposed, exposed + 1, "pending", null, null);
        }
        // New incidents start open at revision 1. Existing ones keep id, kind and status and bump
        // the revision, and adoption switches the source to organization with the owner's proof
        // and certificate.
        var incident = existing is null
            ? new SecurityIncident(id, scope!, identity!, kind, reason.Trim(), source, Crypto.Now, 1, "open", priorItems.Values.ToArray(), action.Signed, action.Device.Certificate)
            : existing with { Items = priorItems.Values.ToArray(), Revision = existing.Revision + 1, Source = adopting ? "organization" : existing.Source, Proof = adopting ? action.Signed : existing.Proof, Certificate = adopting ? action.Device.Certificate : existing.Certificate };
        // Server containment ends here: none of the revocations or session changes below are
        // applied.
        if (source == "server") {
            tx.Put("server-incident", incident.Id, scope!, incident);
            return incident;
        }
        // The adopted server record is deleted so that the incident lives only under org-incident.
        if (adopting) tx.Remove("server-incident", incident.Id);
        foreach (var access in revokedGrants) {
            // The old revocation proof fields are cleared and the grant points at this action's
            // id. One "access" event is emitted per grant.
            tx.Put("grant", access.Id, scope!, access with { State = "revoked", RevocationProof = null, RevocationCertificate = null, RevocationProofRef = action.Id });
            tx.Emit(scope!, "access", access.ResourceId, access.RecipientId, new { access.ResourceId, grantId = access.Id, action = "revoked", incident.Id });
        }
        // Only resources whose epoch has not moved past the recorded exposure are flagged.
        // Example: epoch 5 with exposure 5 is flagged, while epoch 5 with exposure 3 is not.
        foreach (var resource in active)
            if (priorItems.TryGetValue(resource.Id, out var exposure) && resource.Epoch <= exposure.ExposedEpoch && !resource.RotationRequired) tx.Put("resource", resource.Id, scope!, resource with { RotationRequired = true });
        // Unconsumed invites sent or received by the identity are consumed, and its sharing
        // preparations are deleted.
        foreach (var invite in tx.List<Invite>("invite", scope!).Where(i => !i.Consumed && (i.RecipientId == identity || i.SenderId == identity))) tx.Put("invite", invite.Id, scope!, invite with { Consumed = true });
        foreach (var preparation in tx.List<SharingPreparation>("sharing-preparation", scope!).Where(p => p.CustodianId == identity)) tx.Remove("sharing-preparation", preparation.Id);
        // The final true is the same flag DeviceSecurity passes for "block-device".
        RevokeOrganizationSessions(tx, scope!, identity!, null, null, true);
        // The permission cache is cleared after the revocations so later checks in this
        // transaction recompute.
        tx.Permissions.Clear();
        tx.Put("org-incident", incident.Id, scope!, incident);
        SecurityAudit(tx, scope!, action.Device.IdentityId, "incident.contained", identity, action);
        return incident;
    }
    /// <summary>
    /// Suspends a member with containment, or restores one. Requires security-admin rights and
    /// administrative MFA, plus admin rights when the target is an owner or admin.
    /// </summary>
    public object MemberSecurity(Session session, SignedRequest request, string? code) => Mutate<object>(session, request, "organization.member-security", (tx, action) => {
        var data = Data<MemberSecurityData>(action); SecurityAdmin(tx, session, data.ScopeId);
        var target = tx.Need<Member>("member", data.ScopeId + ":" + data.IdentityId);
        if (target.Role is "owner" or "admin") Admin(tx, session.IdentityId, data.ScopeId, true);
        auth.AdministrativeMfa(tx, session.IdentityId, code);
        // Suspension needs an active member, while restoration does not check Active.
        Require.That(target.Active || !data.Suspended, "member_inactive", 409);
        // Restoring always needs admin rights and only lifts the suspension. Incidents and revoked
        // grants stay as they are.
        if (!data.Suspended) {
            Admin(tx, session.IdentityId, data.ScopeId, true);
            Require.That(target.Suspended, "member_not_suspended", 409);
            var restored = target with { Suspended = false, Verification = null, ProfileRevision = target.ProfileRevision + 1 };
            tx.Put("member", target.Id, data.ScopeId, restored); tx.Permissions.Clear();
            SecurityAudit(tx, data.ScopeId, session.IdentityId, "member.restored", data.IdentityId, action);
            return new { member = restored };
        }
        // Suspending an owner must leave another governance owner. Under two-person approval with
        // fewer than two others, it passes only as an emergency recovery confirmed by someone
        // other than the target, and only when UnilateralOwnerContainment is false.
        if (target.Role == "owner") {
            var remaining = tx.List<Member>("member", data.ScopeId).Count(m => m.IdentityId != target.IdentityId && GovernanceOwner(tx, data.ScopeId, m.IdentityId));
            Require.That(remaining > 0, "last_owner", 409);
            if (GovernancePolicy(tx, data.ScopeId).TwoPersonApproval && remaining < 2)
                Require.That(data.EmergencyRecovery && session.IdentityId != target.IdentityId && !UnilateralOwnerContainment(tx, data.ScopeId), "emergency_recovery_confirmation_required", 409);
        }
        // Containment runs before the member record changes, and a missing incident id reaches
        // Require.Id as an empty string.
        var incident = ContainIdentity(tx, data.ScopeId, data.IdentityId, data.IncidentId ?? "", data.Reason, data.Kind, "organization", action);
        var member = target with { Suspended = true, Verification = null, ProfileRevision = target.ProfileRevision + 1 };
        tx.Put("member", target.Id, data.ScopeId, member); tx.Permissions.Clear();
        // Verifications vouched for by the suspended identity are dropped from the other members.
        foreach (var owner in tx.List<Member>("member", data.ScopeId).Where(m => m.Verification?.OwnerId == data.IdentityId))
            tx.Put("member", owner.Id, data.ScopeId, owner with { Verification = null, ProfileRevision = owner.ProfileRevision + 1 });
        // The event goes to every recipient ("*") and carries the signed action and device
        // certificate.
        tx.Emit(data.ScopeId, "membership-security", data.IdentityId, "*", new { member, incidentId = incident.Id, action.Signed, DeviceCertificate = action.Device.Certificate });
        return new { member, incident = IncidentView(tx, incident) };
    });
    /// <summary>
    /// Ends sessions or blocks a device for one member, with the same admin and MFA gates as
    /// MemberSecurity but without an incident.
    /// </summary>
    public object DeviceSecurity(Session session, SignedRequest request, string? code) => Mutate(session, request, "organization.device-security", (tx, action) => {
        var data = Data<DeviceSecurityData>(action); SecurityAdmin(tx, session, data.ScopeId); auth.AdministrativeMfa(tx, session.IdentityId, code);
        var target = tx.Need<Member>("member", data.ScopeId + ":" + data.IdentityId);
        if (target.Role is "owner" or "admin") Admin(tx, session.IdentityId, data.ScopeId, true);
        Require.That(data.Action is "end-sessions" or "block-device", "invalid_device_action", 400);
        // The device key joins identity and device id, so the device must belong to the target
        // identity as well as the scope.
        if (data.DeviceId is not null) Require.That(tx.Need<Device>("device", data.IdentityId + ":" + data.DeviceId).OrganizationId == data.ScopeId, "wrong_device_scope", 403);
        // A named session must belong to the scope and identity, and to the device when one is
        // given.
        if (data.SessionId is not null) { var s = tx.Need<Session>("session", data.SessionId); Require.That(s.OrganizationId == data.ScopeId && s.IdentityId == data.IdentityId && (data.DeviceId is null || s.DeviceId == data.DeviceId), "wrong_session_scope", 403); }
        Require.That(data.Action != "block-device" || data.DeviceId is not null, "device_required", 400);
        // The narrowest given target is used: the session, else the device, else all of the
        // identity's sessions.
        RevokeOrganizationSessions(tx, data.ScopeId, data.IdentityId, data.DeviceId, data.SessionId, data.Action == "block-device");
        SecurityAudit(tx, data.ScopeId, session.IdentityId, data.Action, data.DeviceId ?? data.SessionId ?? data.IdentityId, action);
        return new { ok = true };
    });
    /// <summary>
    /// A null code reaches the inner overload as an empty string.
    /// </summary>
    public object IncidentUpdate(Session session, SignedRequest request, string? code) => Mutate(session, request, "organization.incident-update", (tx, action) => new { incident = IncidentUpdate(tx, session, code ?? "", action) });
    /// <summary>
    /// An offer nobody acted on: still pending, with no acceptance, no rotation and no recovery
    /// custody record. ContainIdentity revokes these when the contained identity sent them.
    /// </summary>
    private static bool NeverAcceptedOffer(Store.Tx tx, Grant grant) => grant.State == "pending"
        && grant.AcceptanceProof is null && grant.RotationProof is null && grant.RotationProofRef is null
        && !tx.List<RecoveryCustody>("org-recovery-custody", grant.ScopeId).Any(c => c.GrantId == grant.Id);
    /// <summary>
    /// True for a permanent, non-team recovery grant that was rotated and has a custody record for
    /// the same recipient.
    /// </summary>
    private static bool RenewedRecoveryCustody(Store.Tx tx, Grant grant) => grant.Rights.Contains("recovery")
        && (grant.RotationProof ?? grant.RotationProofRef) is not null && grant.ExpiresAt is null && grant.TeamId is null && grant.TeamRevision is null
        && tx.List<RecoveryCustody>("org-recovery-custody", grant.ScopeId).Any(c => c.GrantId == grant.Id && c.RecipientId == grant.RecipientId);
    /// <summary>
    /// An inactive, suspended or missing member record alone is not enough. The log must also hold
    /// a signed removal or suspension of the custodian.
    /// </summary>
    private static bool AuthenticatedCustodianUnavailable(Store.Tx tx, Resource resource) {
        var custodian = Custodian(tx, resource);
        var member = tx.Get<Member>("member", resource.ScopeId + ":" + custodian);
        if (member?.Active == true && !member.Suspended) return false;
        return tx.List<AuthorityEntry>("authority-entry", resource.ScopeId)
            .OrderByDescending(e => e.Revision)
            .Any(e => {
                var action = Crypto.Peek(e.Proof);
                var op = Crypto.Text(action, "op");
                var data = action.GetProperty("data");
                return (op == "membership.change" && Crypto.Text(data, "identityId") == custodian && Crypto.Text(data, "role") == "removed")
                    || (op == "organization.member-security" && Crypto.Text(data, "identityId") == custodian
                        && (GovernanceBoolean(data, "suspended")));
            });
    }
    /// <summary>
    /// Example: anchor A with B under A and C under B. CustodyCovers(A, C) walks from C to B to A
    /// and returns true, but if B is restricted it stops at B and returns false.
    /// </summary>
    private static bool CustodyCovers(Store.Tx tx, string anchor, string id) {
        // The transfer may cover an existing custody boundary itself or any
        // descendant inheriting from it.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (seen.Add(id)) {
            if (id == anchor) return true;
            var resource = tx.Get<Resource>("resource", id);
            if (resource is null || resource.Restricted || resource.ParentId is null) return false;
            id = resource.ParentId;
        }
        return false;
    }
    /// <summary>
    /// Replays the authority log once per scope and transaction and returns which rotation entries
    /// count as custody transfers and which resource keys were voided.
    /// </summary>
    private static (HashSet<string> Transfers, HashSet<string> Voided) AuthenticatedCustodyTransfers(Store.Tx tx, string scope) {
        // Later log entries in the same transaction do not change the cached answer.
        if (tx.CustodyTransferAuthority.TryGetValue(scope, out var cached)) return cached;
        var removed = new HashSet<string>(StringComparer.Ordinal);
        var suspended = new HashSet<string>(StringComparer.Ordinal);
        var closure = new GovernanceClosure { tx = tx }; var moves = closure.moves;
        var transfers = new HashSet<string>(StringComparer.Ordinal);
        var voided = new HashSet<string>(StringComparer.Ordinal);
        // Moves go into the closure's own map, so IdentityAt lookups later in this replay already
        // see earlier moves.
        void Move(string id, long position, string destination) {
            if (!moves.TryGetValue(id, out var list)) moves[id] = list = [];
            list.Add((position, destination));
        }
        foreach (var entry in tx.List<AuthorityEntry>("authority-entry", scope).OrderBy(e => e.Revision)) {
            var action = Crypto.Peek(entry.Proof);
            var op = Crypto.Text(action, "op");
            var data = action.GetProperty("data");
            // The position is the revision minus one, so custodians are looked up as they stood
            // just before this entry.
            var position = entry.Revision - 1;
            if (op == "keys.rotate") {
                var transferMap = Crypto.Data<RotationData>(action).CustodyTransfers;
                if (transferMap is { Count: > 0 }) {
                    // At that point in the log, transfers count only if every key's custodian is
                    // in the suspended set and none is in the removed set. Otherwise every key of
                    // that rotation is voided.
                    var custodians = transferMap.Keys.Select(id => closure.IdentityAt(id, position) ?? "").ToArray();
                    if (custodians.Any(removed.Contains) || !custodians.All(suspended.Contains)) {
                        foreach (var id in transferMap.Keys) voided.Add(id);
                        continue;
                    }
                    // An accepted rotation moves each covered key to the signer ("iss") at this
                    // revision.
                    transfers.Add(entry.Id);
                    foreach (var id in transferMap.Keys)
                        Move(id, entry.Revision, Crypto.Text(action, "iss"));
                }
            } else if (op == "organization.custody-reassign") {
                var target = Crypto.Text(data, "resourceId");
                var custodian = Crypto.Text(data, "identityId");
                // Reassignments whose target no longer exists are skipped. Otherwise every scope
                // resource inside the target's boundary moves.
                if (tx.Get<Resource>("resource", target) is not null)
                    foreach (var resource in tx.List<Resource>("resource", scope).Where(r => CustodyCovers(tx, target, r.Id)))
                        Move(resource.Id, entry.Revision, custodian);
            } else if (op == "membership.change") {
                var identity = Crypto.Text(data, "identityId"); var role = Crypto.Text(data, "role");
                // Any role other than "removed" clears removal, as do invitation acceptance and
                // checkpoint roles below.
                if (role == "removed") removed.Add(identity); else removed.Remove(identity);
            } else if (op == "invitation.accept") {
                removed.Remove(Crypto.Text(action, "iss"));
            } else if (op == "organization.member-security") {
                var identity = Crypto.Text(data, "identityId");
                if (GovernanceBoolean(data, "suspended")) suspended.Add(identity); else suspended.Remove(identity);
            } else if (op == "organization.authority-checkpoint" && data.TryGetProperty("roles", out var roles) && roles.ValueKind == JsonValueKind.Array) {
                foreach (var role in roles.EnumerateArray()) {
                    var identity = Crypto.Text(role, "identityId"); var state = Crypto.Text(role, "role");
                    if (state == "removed") removed.Add(identity); else removed.Remove(identity);
                }
            }
        }
        return tx.CustodyTransferAuthority[scope] = (transfers, voided);
    }
    /// <summary>
    /// Shared by ReassignCustody and, through its JsonElement input, by any caller holding the
    /// signed data.
    /// </summary>
    internal void ValidateCustodyReassignment(Store.Tx tx, JsonElement target) {
        var data = JsonSerializer.Deserialize<RecoveryOwnershipData>(target, Crypto.SignedJson) ?? throw new ApiError(400, "invalid_custody_reassignment");
        var anchor = tx.Need<Resource>("resource", data.ResourceId);
        // The anchor must be a live group that starts a custody boundary, either a root or
        // restricted.
        Require.That(anchor.ScopeId == data.ScopeId && !anchor.Deleted && anchor.Kind == "group" && (anchor.ParentId is null || anchor.Restricted), "custody_boundary_required", 409);
        // Epoch and revision must match what the signer saw, so a changed anchor is rejected with
        // 409.
        Require.That(anchor.Epoch == data.Epoch && anchor.Revision == data.BaseRevision, "custody_target_changed", 409);
        RequireSharingPreparationCustodian(tx, anchor, data.IdentityId);
        // The new custodian must be available and hold an active, permanent, non-team owner or
        // recovery grant that they accepted, inherited by the anchor. That grant must be at its
        // resource's current epoch or be an owner grant with no offer.
        Require.That(AvailableMember(tx, data.ScopeId, data.IdentityId)
            && InheritedGrants(tx, anchor).Any(g => {
                var protectedEscapeRecovery = g.RecipientId == data.IdentityId && g.State == "accepted" && (g.Epoch == tx.Need<Resource>("resource", g.ResourceId).Epoch || (g.Offer == "" && g.Rights.Contains("owner")))
                    && g.ExpiresAt is null && g.TeamId is null && g.TeamRevision is null;
                return protectedEscapeRecovery && (g.Rights.Contains("owner") || g.Rights.Contains("recovery")) && GrantActive(tx, g, []);
            }), "durable_custody_recipient_required", 409);
    }
    /// <summary>
    /// Requires security-admin and admin rights plus MFA, then validates before any write.
    /// </summary>
    public object ReassignCustody(Session session, SignedRequest request, string? code) => Mutate(session, request, "organization.custody-reassign", (tx, action) => {
        var data = Data<RecoveryOwnershipData>(action); SecurityAdmin(tx, session, data.ScopeId); Admin(tx, session.IdentityId, data.ScopeId, true); auth.AdministrativeMfa(tx, session.IdentityId, code);
        ValidateCustodyReassignment(tx, action.Data);
        var resources = tx.List<Resource>("resource", data.ScopeId).Where(r => !r.Deleted && InheritsFrom(tx, r, data.ResourceId)).ToArray();
        // Every live resource inheriting from the anchor gets the new custodian and must be
        // rotated.
        foreach (var resource in resources) tx.Put("resource", resource.Id, data.ScopeId, resource with { CustodianId = data.IdentityId, RotationRequired = true });
        SecurityAudit(tx, data.ScopeId, session.IdentityId, "custody.reassigned", data.ResourceId, action);
        return new { ok = true, affected = resources.Select(r => r.Id).ToArray() };
    });
    /// <summary>
    /// Decides whether a recovery grantee may rotate a resource's keys. Every listed precondition
    /// must hold before custody is examined.
    /// </summary>
    private bool RecoveryRotationAuthority(Store.Tx tx, string identity, Resource resource, Grant grant) {
        if (grant.RecipientId != identity
            || grant.ExpiresAt is not null || grant.TeamId is not null || grant.TeamRevision is not null
            || !grant.Rights.Contains("recovery") || !AvailableMember(tx, resource.ScopeId, identity)
            || !GovernanceGrantActive(tx, grant) || grant.State is not ("accepted" or "pending")
            || !InheritsFrom(tx, resource, grant.ResourceId)) return false;
        var anchor = tx.Need<Resource>("resource", grant.ResourceId);
        // A grant accepted at the anchor's current epoch is enough once the identity is custodian
        // or the custodian is provably gone.
        if (grant.State == "accepted" && grant.Epoch == anchor.Epoch) return Custodian(tx, resource) == identity || AuthenticatedCustodianUnavailable(tx, resource);
        // For pending or stale grants, the identity must also be the anchor's custodian, hold a
        // custody record for this grant, and have signed a transfer statement mapping the anchor
        // id to this grant id.
        if (Custodian(tx, resource) == identity || AuthenticatedCustodianUnavailable(tx, resource))
            return Custodian(tx, anchor) == identity && tx.List<RecoveryCustody>("org-recovery-custody", resource.ScopeId).Any(c => c.GrantId == grant.Id && c.RecipientId == identity)
                && tx.List<AuthorityStatement>("org-custody-transfer", resource.ScopeId).Any(statement => { var action = Crypto.Peek(statement.Proof); var data = Crypto.Data<RotationData>(action); return Crypto.Text(action, "iss") == identity && data.CustodyTransfers?.TryGetValue(anchor.Id, out var revision) == true && revision == grant.Id; });
        return false;
    }
}
