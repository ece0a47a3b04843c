/*
 * Manages recovery custody and rotation authority for vault resources. Custody records are written
 * when a recovery grant is accepted, and authenticated custody transfers are checked alongside
 * them. Together they decide whether a custodian may receive an owner grant through
 * RecoveryOwnership, and who may rotate keys or inspect rotation recipients. Revoking a member's
 * organization access also removes every grant chained under theirs, refuses to leave a custodian
 * uncovered, and opens an incident that flags affected resources for rotation. Member verification
 * and the sharing policy feed RequireVerifiedRecipient, and the last helpers build per-resource
 * projections of a signed action and bind disclosure proofs to that action's token claims.
 */
using System.Text.Json;

namespace PasswordVault.Server;

public sealed partial class VaultService
{

    /// <summary>
    /// Decides whether a resource's custodian may be handed a recovery owner grant. Because
    /// &amp;&amp; binds tighter than ||, the guard rejects any of these: a deleted or non-group
    /// resource, a resource with a parent unless it is restricted, a custodian who is not an
    /// available member, or a custodian who already holds owner rights.
    /// </summary>
    private bool RecoveryOwnershipEligible(Store.Tx tx, Resource resource)
    {
        var identity = Custodian(tx, resource);
        if (resource.Deleted || resource.Kind != "group" || resource.ParentId != null && !resource.Restricted || !AvailableMember(tx, resource.ScopeId, identity) || Rights(tx, identity, resource).Contains("owner")) return false;
        // A custody record counts only for the current epoch and custodian. The offering device
        // must still hold the certificate seen at offer, and one of the custodian's devices the
        // certificate seen at acceptance, so re-enrolling either device voids the record.
        var valid = tx.List<RecoveryCustody>("org-recovery-custody", resource.ScopeId).Where(c => c.ResourceId == resource.Id && c.Epoch == resource.Epoch && c.RecipientId == identity && tx.Get<Device>("device", Crypto.Text(Crypto.Peek(c.Grant.Proof), "iss") + ":" + Crypto.Text(Crypto.Peek(c.Grant.Proof), "sub"))?.Certificate == c.Certificate && tx.List<Device>("device", identity).Any(d => d.Certificate == c.AcceptanceCertificate)).ToList();
        // Transfers holds ids of authenticated transfer statements, while Voided holds resource
        // ids, which is why each entry is loaded as a resource below.
        var authentic = AuthenticatedCustodyTransfers(tx, resource.ScopeId);
        // Any voided custody transfer on a resource at this same epoch blocks recovery outright.
        if (authentic.Voided.Any(id => tx.Need<Resource>("resource", id).Epoch == resource.Epoch)) return false;
        // The custody record's grant must be the one that an authenticated transfer signed by the
        // custodian names for this resource.
        return valid.Any(c => tx.List<AuthorityStatement>("org-custody-transfer", resource.ScopeId).Any(t => authentic.Transfers.Contains(t.Id) && Crypto.Text(Crypto.Peek(t.Proof!), "iss") == identity && Crypto.Data<RotationData>(Crypto.Peek(t.Proof!)).CustodyTransfers?.GetValueOrDefault(resource.Id) == c.GrantId));
    }

    /// <summary>
    /// Malformed JSON and a null result both become 400. Scope and custodian are checked first
    /// (403), then freshness, then eligibility, so a stale target reports
    /// recovery_ownership_target_changed before eligibility is evaluated.
    /// </summary>
    internal void ValidateRecoveryOwnershipTarget(Store.Tx tx, System.Text.Json.JsonElement target)
    {
        RecoveryOwnershipData data;
        try { data = JsonSerializer.Deserialize<RecoveryOwnershipData>(target, Crypto.SignedJson) ?? throw new ApiError(400, "invalid_recovery_ownership"); }
        catch (JsonException) { throw new ApiError(400, "invalid_recovery_ownership"); }
        var resource = tx.Need<Resource>("resource", data.ResourceId);
        Require.That(tx.Need<Scope>("scope", data.ScopeId).Kind == "organization" && resource.ScopeId == data.ScopeId && Custodian(tx, resource) == data.IdentityId, "wrong_recovery_custodian", 403);
        // Epoch and Revision must equal what the signer saw. For example, a target built at
        // revision 4 fails with 409 once the resource reaches revision 5.
        Require.That(resource.Epoch == data.Epoch && resource.Revision == data.BaseRevision, "recovery_ownership_target_changed", 409);
        Require.That(RecoveryOwnershipEligible(tx, resource), "recovery_ownership_unavailable", 409);
    }

    /// <summary>
    /// The caller must pass both the security-admin and the admin check plus administrative MFA
    /// before the target is revalidated inside the same transaction.
    /// </summary>
    public object RecoveryOwnership(Session session, SignedRequest request, string code) => Mutate(session, request, "organization.recovery-ownership", (tx, action) =>
    {
        var data = Data<RecoveryOwnershipData>(action);
        SecurityAdmin(tx, session, data.ScopeId);
        Admin(tx, session.IdentityId, data.ScopeId, true);
        auth.AdministrativeMfa(tx, session.IdentityId, code);
        ValidateRecoveryOwnershipTarget(tx, action.Data);
        // The grant id is derived from the signed action's jti, so one signed request yields one
        // id, and a repeated jti is stopped by the id_exists check.
        string id = Require.Id("recovery-owner-" + Crypto.Text(Crypto.Peek(action.Signed), "jti"));
        Require.That(tx.Get<Grant>("grant", id) is null, "id_exists", 409);
        // An owner grant from the administrator to the custodian, written already accepted and
        // pinned to the epoch that was just validated.
        var grant = new Grant(id, data.ScopeId, data.ResourceId, session.IdentityId, data.IdentityId, ["owner"], "", action.Signed, null, "accepted", null, null, data.Epoch);
        tx.Put("grant", id, data.ScopeId, grant);
        // Permissions is emptied after the grant is written, so nothing computed in it earlier in
        // this transaction outlives the new owner right.
        tx.Permissions.Clear();
        SecurityAudit(tx, data.ScopeId, session.IdentityId, "recovery.ownership-authorized", data.ResourceId, action);
        tx.Emit(data.ScopeId, "grant", id, data.IdentityId, grant);
        return grant;
    });
    /// <summary>
    /// Refuses a revocation that would leave some live resource's custodian without any owner or
    /// recovery grant covering that resource.
    /// </summary>
    private void RequireRevocationCustodyPreserved(Store.Tx tx, string scope, IEnumerable<Grant> grants)
    {
        var removed = grants.ToArray(); var ids = removed.Select(g => g.Id).ToHashSet();
        // The survivors: accepted owner or recovery grants outside the removed set that are not
        // creator-derived, are governance-active, and are renewable.
        var remaining = tx.List<Grant>("grant", scope).Where(g => !ids.Contains(g.Id) && g.State == "accepted" && (g.Rights.Contains("owner") || g.Rights.Contains("recovery")) && !DerivedCreatorGrant(tx, g) && GovernanceGrantActive(tx, g) && GrantRenewable(tx, g, new(StringComparer.Ordinal))).ToArray();
        var vault = tx.Need<Scope>("scope", scope);
        // The check fails only when a removed grant covered the resource's custodian and no
        // survivor does. A personal vault's own owner is exempt.
        Require.That(!tx.List<Resource>("resource", scope).Any(r => !r.Deleted && removed.Any(g => g.RecipientId == Custodian(tx, r) && InheritsFrom(tx, r, g.ResourceId))
            && !(vault.Kind == "personal" && vault.OwnerId == Custodian(tx, r)) && !remaining.Any(g => g.RecipientId == Custodian(tx, r) && InheritsFrom(tx, r, g.ResourceId))), "rotation_custodian_transfer_required", 409);
    }

    /// <summary>
    /// Lazily yields the resource's own grants, then each ancestor's. The walk stops after a
    /// restricted resource or a root, and the seen set ends it if the parent chain revisits an id.
    /// </summary>
    private static IEnumerable<Grant> InheritedGrants(Store.Tx tx, Resource resource)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (seen.Add(resource.Id))
        {
            foreach (var grant in tx.ResourceGrants(resource.ScopeId, resource.Id)) yield return grant;
            if (resource.Restricted || resource.ParentId == null) break;
            resource = tx.Need<Resource>("resource", resource.ParentId);
        }
    }

    /// <summary>
    /// Cached per identity and resource id in tx.CustodyExclusions for the transaction. One usable
    /// custody grant clears exclusion. Only without one does a revocation by grant.revoke or
    /// organization.access-revoke, or an owner or recovery grant with inactive governance, mark the
    /// identity excluded.
    /// </summary>
    private bool CustodianExplicitlyExcluded(Store.Tx tx, string identity, Resource resource)
    {
        if (tx.CustodyExclusions.TryGetValue((identity, resource.Id), out var cached)) return cached;
        var grants = InheritedGrants(tx, resource).Where(g => g.RecipientId == identity).ToArray();
        if (grants.Any(g =>
        {
            if (DerivedCreatorGrant(tx, g)) return false;
            // A pending grant still counts if it carries a rotation proof issued by this identity
            // and the identity is currently the resource's custodian.
            if (g.State != "accepted")
            {
                if (g.State != "pending") return false;
                var claim = GrantRotationProof(tx, g);
                if (claim == null || Custodian(tx, resource) != identity
                    || Crypto.Text(Crypto.Peek(claim), "iss") != identity) return false;
            }
            return (g.Rights.Contains("owner") || g.Rights.Contains("recovery")) && GovernanceGrantActive(tx, g) && GrantRenewable(tx, g, []);
        })) return tx.CustodyExclusions[(identity, resource.Id)] = false;
        return tx.CustodyExclusions[(identity, resource.Id)] = grants.Any(g =>
            (g.State == "revoked" && GrantRevocationProof(tx, g) is string revocation
                && Crypto.Text(Crypto.Peek(revocation), "op") is "grant.revoke" or "organization.access-revoke")
            || ((g.Rights.Contains("owner") || g.Rights.Contains("recovery")) && !GovernanceGrantActive(tx, g)));
    }

    /// <summary>
    /// The inspector needs rotation to be pending or read rights, must be an available member and
    /// not excluded, and must be the custodian or hold an active inherited recovery grant.
    /// </summary>
    private bool CanInspectRotationRecipients(Store.Tx tx, string identity, Resource resource) =>
        (resource.RotationRequired || Rights(tx, identity, resource).Contains("read")) && AvailableMember(tx, resource.ScopeId, identity) && !CustodianExplicitlyExcluded(tx, identity, resource)
        && (Custodian(tx, resource) == identity || InheritedGrants(tx, resource).Any(grant => grant.RecipientId == identity && grant.Rights.Contains("recovery") && GrantActive(tx, grant, [])));

    /// <summary>
    /// Exclusion is checked first, so even the custodian is refused once excluded.
    /// </summary>
    private bool CanRotate(Store.Tx tx, string identity, Resource resource, ActionProof action)
    {
        if (CustodianExplicitlyExcluded(tx, identity, resource)) return false;
        // The custodian of a personal vault needs only membership, while elsewhere the custodian
        // must be an available member.
        if (Custodian(tx, resource) == identity) return tx.Need<Scope>("scope", resource.ScopeId).Kind == "personal" ? Membership(tx, identity, tx.Need<Scope>("scope", resource.ScopeId)) : AvailableMember(tx, resource.ScopeId, identity);
        var data = Data<RotationData>(action);
        // A non-custodian must name a grant for this resource id in the action's custodyTransfers,
        // and an empty id is refused.
        if (data.CustodyTransfers is not { } transfers || !transfers.TryGetValue(resource.Id, out var grantId) || string.IsNullOrEmpty(grantId)) return false;
        var grant = tx.Get<Grant>("grant", grantId);
        if (grant == null) return false;
        // RecoveryRotationAuthority is tried first. The checks below are a second route for a
        // recovery grant held on an ancestor.
        if (RecoveryRotationAuthority(tx, identity, resource, grant)) return true;
        var previous = tx.Need<Resource>("resource", grant.ResourceId);
        // The grant must be a non-expiring, non-team, accepted recovery grant to this identity.
        // Its own resource must already carry this very signed action as proof, be held by this
        // identity, sit exactly one epoch past the grant, and be mapped to the same grant id in
        // custodyTransfers.
        return grant.RecipientId == identity && grant.ExpiresAt == null && grant.TeamId == null && grant.TeamRevision == null && grant.Rights.Contains("recovery")
            && AvailableMember(tx, resource.ScopeId, identity) && GovernanceGrantActive(tx, grant) && InheritsFrom(tx, resource, grant.ResourceId)
            && grant.State == "accepted" && previous.Proof == action.Signed && Custodian(tx, previous) == identity && previous.Epoch == grant.Epoch + 1
            && (data.CustodyTransfers?.TryGetValue(previous.Id, out var previousId) ?? false) && previousId == grantId;
    }

    private void ValidateRotationCustody(Store.Tx tx, Session session, ActionProof action, RotationData data)
    {
        // When any custody transfer is present, the action's scopeId must match the first written
        // resource's scope.
        if (data.CustodyTransfers?.Count > 0) Require.That(Crypto.Text(action.Data, "scopeId") == data.Resources[0].ScopeId, "wrong_custody_scope", 403);
        // Every written resource must pass CanRotate, and a single failure rejects the whole
        // rotation with 403.
        foreach (var write in data.Resources) Require.That(CanRotate(tx, session.IdentityId, tx.Need<Resource>("resource", write.Id), action), "rotation_custodian_required", 403);
    }

    /// <summary>
    /// Stores the custody record that RecoveryOwnershipEligible later requires. Grants without the
    /// recovery right leave nothing behind.
    /// </summary>
    private void RememberRecoveryCustody(Store.Tx tx, Grant grant, ActionProof acceptance)
    {
        if (!grant.Rights.Contains("recovery")) return;
        var proof = Crypto.Peek(grant.Proof);
        var deviceId = Crypto.Text(proof, "iss");
        var identity = Crypto.Text(proof, "sub");
        // The offering device is keyed as iss:sub from the grant's proof, the same key the
        // eligibility check reads to compare certificates.
        var offerCertificate = tx.Need<Device>("device", deviceId + ":" + identity).Certificate;
        // The id joins grant id and epoch, giving one record per grant per epoch, with both the
        // offer and acceptance certificates captured.
        var custody = new RecoveryCustody($"{grant.Id}:{grant.Epoch}", grant.Id, grant.ScopeId, grant.ResourceId, grant.RecipientId, grant.Epoch, grant, offerCertificate, acceptance.Device.Certificate);
        tx.Put("org-recovery-custody", custody.Id, custody.ScopeId, custody);
    }

    /// <summary>
    /// Takes scope, member, target resource and reason from the signed data, requires
    /// security-admin rights and MFA, and fails with 409 if the member holds no matching grant.
    /// </summary>
    public object RevokeOrganizationAccess(Session session, SignedRequest request, string code) => Mutate(session, request, "organization.access-revoke", (tx, action) =>
    {
        var scope = Crypto.Text(action.Data, "scopeId");
        var identity = Crypto.Text(action.Data, "identityId");
        var targetId = Crypto.Text(action.Data, "resourceId");
        var reason = Crypto.Text(action.Data, "reason");
        SecurityAdmin(tx, session, scope);
        auth.AdministrativeMfa(tx, session.IdentityId, code);
        int reasonLength = reason.Length;
        // The untrimmed reason must be 1 to 1000 characters long, and the incident stores the
        // trimmed text.
        Require.That(reasonLength is > 0 and <= 1000, "invalid_incident_reason", 400);
        var member = tx.Need<Member>("member", scope + ":" + identity);
        // Revoking an owner's or admin's access additionally requires the caller to pass the Admin
        // check.
        if (member.Role is "owner" or "admin") Admin(tx, session.IdentityId, scope, true);
        var target = tx.Need<Resource>("resource", targetId);
        Require.That(target.ScopeId == scope, "wrong_resource_scope", 403);
        var grants = tx.List<Grant>("grant", scope);
        // Direct matches are the member's pending or accepted grants on the target or its
        // ancestors, or on resources that inherit from the target.
        var removed = grants.Where(g => g.RecipientId == identity && g.State is "pending" or "accepted" && (InheritsFrom(tx, target, g.ResourceId) || tx.Get<Resource>("resource", g.ResourceId) is { } held && InheritsFrom(tx, held, target.Id))).Select(g => g.Id).ToHashSet();
        Require.That(removed.Count > 0, "no_access_to_revoke", 409);
        bool changed;
        // Repeats until a full pass adds nothing, so chained grants at any depth and in any state
        // are caught. With C under B under A and C listed first, pass one adds B, pass two adds C,
        // and pass three stops.
        do
        {
            changed = false;
            foreach (var grant in grants) if (grant.ParentGrantId != null && removed.Contains(grant.ParentGrantId) && removed.Add(grant.Id)) changed = true;
        } while (changed);
        var roots = grants.Where(g => removed.Contains(g.Id)).Select(g => g.ResourceId).ToHashSet();
        // Every live resource under any removed grant's resource is impacted and is flagged
        // RotationRequired below.
        var impacted = tx.List<Resource>("resource", scope).Where(r => !r.Deleted && roots.Any(root => InheritsFrom(tx, r, root))).ToArray();
        // Runs before any write, so a rejected revocation leaves every grant unchanged.
        RequireRevocationCustodyPreserved(tx, scope, grants.Where(g => removed.Contains(g.Id)));
        // Revoked grants point at this action through RevocationProofRef, with the embedded
        // revocation proof fields cleared.
        foreach (var grant in grants.Where(g => removed.Contains(g.Id))) { tx.Put("grant", grant.Id, scope, grant with { State = "revoked", RevocationProof = null, RevocationCertificate = null, RevocationProofRef = action.Id }); tx.Emit(scope, "access", grant.ResourceId, grant.RecipientId, new { grant.ResourceId, grantId = grant.Id, state = "revoked", proof = action.Signed, certificate = action.Device.Certificate }); }
        foreach (var r in impacted) tx.Put("resource", r.Id, scope, r with { RotationRequired = true });
        tx.Permissions.Clear();
        // With Permissions cleared, the member must end with no rights at all on the target, or
        // the action fails with 409.
        Require.That(Rights(tx, identity, target).Count == 0, "access_revocation_incomplete", 409);
        var incidentId = Guid.NewGuid().ToString("N");
        // Each impacted resource becomes a pending incident item moving from its current epoch to
        // the next.
        var incident = new SecurityIncident(incidentId, scope, identity, "access-revocation", reason.Trim(), "organization", Crypto.Now, 1, "open", impacted.Select(r => new IncidentItem(r.Id, r.Epoch, r.Epoch + 1, "pending", null, null)).ToArray(), action.Signed, action.Device.Certificate);
        tx.Put("org-incident", incidentId, scope, incident);
        SecurityAudit(tx, scope, session.IdentityId, "access.revoked", targetId, action);
        return new { removed, impacted = impacted.Select(r => r.Id).ToArray(), incident = IncidentView(tx, incident) };
    });

    /// <summary>
    /// Sets or clears a member's verification, possibly renaming them. Administrator rights and MFA
    /// are required and the member must be active.
    /// </summary>
    public object VerifyMember(Session s, SignedRequest req, string code) => Mutate(s, req, "membership.verify", (tx, a) =>
    {
        var data = Data<VerifyMemberData>(a);
        Admin(tx, s.IdentityId, data.ScopeId, true);
        auth.AdministrativeMfa(tx, s.IdentityId, code);
        OrganizationNames.Ensure(tx, data.ScopeId);
        var old = tx.Need<Member>("member", data.ScopeId + ":" + data.IdentityId);
        Require.That(old.Active, "member_inactive", 409);
        // Names must already be canonical as OrganizationNames produces them, since nothing is
        // normalized here.
        Require.That(data.DisplayName == OrganizationNames.Display(data.DisplayName) && data.Username == OrganizationNames.Username(data.Username), "canonical_names_required", 400);
        // VerifiedAt may be up to 300 before and 60 after Crypto.Now. With Now at 1000, values
        // from 700 to 1060 pass.
        Require.That(data.VerifiedAt >= Crypto.Now - 300 && data.VerifiedAt <= Crypto.Now + 60, "invalid_verification_time", 400);
        // Unverifying must keep the existing display name and username.
        Require.That(data.Verified || (data.DisplayName == old.DisplayName && data.Username == old.Username), "unverify_cannot_rename", 400);
        var renamed = OrganizationNames.Rename(tx, old, new(data.ScopeId, data.IdentityId, data.DisplayName, data.Username, data.BaseRevision), owner: true);
        // Verification records the verifier, the time, the signed action and the device
        // certificate. Unverifying sets it to null.
        renamed = renamed with { Verification = data.Verified ? new MemberVerification(s.IdentityId, data.VerifiedAt, a.Signed, a.Device.Certificate) : null };
        tx.Put("member", renamed.Id, renamed.ScopeId, renamed);
        ServerPolicy.Audit(tx, s.IdentityId, data.Verified ? "membership.verified" : "membership.unverified", renamed.Id);
        tx.Emit(renamed.ScopeId, "member-profile", renamed.IdentityId, "*", new { member = renamed, proof = a.Signed, certificate = a.Device.Certificate });
        return renamed;
    });

    /// <summary>
    /// A scope without a stored policy reports a default that is not verified-only, at revision 0.
    /// </summary>
    public object GetSharingPolicy(Session s, string scope) => store.Run(tx => { Auth.Access(tx, s, scope); NeedScope(tx, s.IdentityId, scope); return tx.Get<SharingPolicy>("sharing-policy", scope) ?? new SharingPolicy(scope, false, 0); });
    public object SetSharingPolicy(Session s, SignedRequest req, string code) => Mutate(s, req, "organization.sharing-policy", (tx, a) =>
    {
        var data = Data<SharingPolicyData>(a);
        Admin(tx, s.IdentityId, data.ScopeId, true);
        auth.AdministrativeMfa(tx, s.IdentityId, code);
        var old = tx.Get<SharingPolicy>("sharing-policy", data.ScopeId) ?? new SharingPolicy(data.ScopeId, false, 0);
        // Optimistic concurrency: the first write must send BaseRevision 0 and produces revision
        // 1, and a stale base gets 409.
        Require.That(data.BaseRevision == old.Revision, "policy_revision_conflict", 409);
        var policy = new SharingPolicy(data.ScopeId, data.VerifiedOnly, old.Revision + 1, a.Signed, a.Device.Certificate);
        tx.Put("sharing-policy", policy.ScopeId, policy.ScopeId, policy);
        ServerPolicy.Audit(tx, s.IdentityId, "organization.sharing-policy", policy.ScopeId);
        tx.Emit(policy.ScopeId, "sharing-policy", policy.ScopeId, "*", policy);
        return policy;
    });

    /// <summary>
    /// Enforced only in organization scopes whose policy is verified-only. There the recipient must
    /// be an active member with a verification.
    /// </summary>
    private static void RequireVerifiedRecipient(Store.Tx tx, Scope scope, string recipient)
    {
        if (scope.Kind != "organization" || tx.Get<SharingPolicy>("sharing-policy", scope.Id)?.VerifiedOnly != true) return;
        var member = tx.Get<Member>("member", scope.Id + ":" + recipient);
        Require.That(member is { Active: true, Verification: not null }, "verified_recipient_required", 403);
    }

    /// <summary>
    /// Per operation, returns the resource ids to include and the proof ids to disclose. Ids are
    /// sorted ordinally (and de-duplicated where taken from arrays) so the order is deterministic,
    /// and unknown operations return two empty arrays.
    /// </summary>
    private static (string[] Include, string[] Proofs) PersonalDisclosureIds(string operation, System.Text.Json.JsonElement data) => operation switch
    {
        "grant.offer" => ([Crypto.Text(data, "resourceId")], [Crypto.Text(data, "id")]),
        "grant.revoke" => (Array.Empty<string>(), [Crypto.Text(data, "id")]),
        "keys.rotation-fence" => (data.TryGetProperty("resourceIds", out var ids) && ids.ValueKind == JsonValueKind.Array
            ? (JsonSerializer.Deserialize<string[]>(ids, Crypto.SignedJson) ?? Array.Empty<string>()).Where(x => x != null).Distinct().Order(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>(),
          Array.Empty<string>()),
        "keys.rotate" => (data.TryGetProperty("resources", out var r) && r.ValueKind == JsonValueKind.Array
            ? r.EnumerateArray().Select(x => Crypto.Text(x, "id")).Distinct().Order(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>(),
          data.TryGetProperty("envelopes", out var e) && e.ValueKind == JsonValueKind.Object
            ? e.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>()),
        _ => (Array.Empty<string>(), Array.Empty<string>())
    };

    /// <summary>
    /// Builds a reduced copy of the action's data for a single resource. With no grantId it keeps
    /// the full resource, while with a grantId it keeps only id, scopeId, epoch and baseRevision
    /// plus that grant's envelope and recipient. originalProofHash ties the copy to the full
    /// action, and GetProperty throws if a required property is absent.
    /// </summary>
    private static JsonElement ProjectionData(ActionProof action, JsonElement resource, string? grantId)
    {
        var data = action.Data;
        var projection = new Dictionary<string, object?>
        {
            ["scopeId"] = data.GetProperty("scopeId"), ["authorityRevision"] = data.GetProperty("authorityRevision"),
            ["authorityPrevious"] = data.GetProperty("authorityPrevious"), ["originalProofHash"] = action.Digest,
            ["projection"] = grantId == null ? "resource" : "grant",
            ["resources"] = new[] { grantId == null ? resource : JsonSerializer.SerializeToElement(new { id = resource.GetProperty("id"), scopeId = resource.GetProperty("scopeId"), epoch = resource.GetProperty("epoch"), baseRevision = resource.GetProperty("baseRevision") }) },
            ["envelopes"] = grantId == null ? new Dictionary<string, JsonElement>() : new Dictionary<string, JsonElement> { [grantId] = data.GetProperty("envelopes").GetProperty(grantId) },
            ["grantRecipients"] = grantId == null ? new Dictionary<string, JsonElement>() : new Dictionary<string, JsonElement> { [grantId] = data.GetProperty("grantRecipients").GetProperty(grantId) },
            ["accessProtocol"] = 2
        };
        // shareId and shareRootId are copied only when present.
        foreach (var key in new[] { "shareId", "shareRootId" })
            if (data.TryGetProperty(key, out var value)) projection[key] = value;
        // Only the resource projection carries a custody transfer, and only the entry for this
        // resource.
        if (grantId == null && data.TryGetProperty("custodyTransfers", out var transfers) && transfers.ValueKind == JsonValueKind.Object
            && transfers.TryGetProperty(Crypto.Text(resource, "id"), out var transfer))
            projection["custodyTransfers"] = new Dictionary<string, JsonElement> { [Crypto.Text(resource, "id")] = transfer };
        return JsonSerializer.SerializeToElement(projection, Store.Json);
    }

    /// <summary>
    /// Verifies the disclosure token with the action device's content key.
    /// </summary>
    private static void VerifyDisclosure(ActionProof action, string proof, string operation, JsonElement expected)
    {
        var claims = Crypto.Verify(proof, action.Device.ContentKey, "pv-action+jwt");
        var inner = Crypto.Peek(action.Signed);
        // The disclosure must repeat the action token's iss, sub, aud, iat, exp and jti exactly,
        // binding it to that one signed action.
        foreach (var name in new[] { "iss", "sub", "aud", "iat", "exp", "jti" }) Require.That(JsonElement.DeepEquals(claims.GetProperty(name), inner.GetProperty(name)), "personal_disclosure_binding", 403);
        Require.That(Crypto.Text(claims, "op") == operation && SameMetadata(claims.GetProperty("data"), expected), "personal_disclosure_mismatch", 403);
    }
}
