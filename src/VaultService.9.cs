/*
 * Runs signed mutations and answers the permission questions they depend on. Mutate is the shared
 * pipeline, run inside one store transaction. It picks a capacity class, verifies the action
 * proof, authorizes it and detects a replayed action id. It then binds scope budgets and the
 * security reserve, handles the authority journal and governance, runs the operation body and
 * records its result for later replays. The helpers that follow decide scope visibility, whether
 * grant chains are active, and each resource's rights, including inheritance and a per-transaction
 * cache. The organization and member operations at the end pass their bodies through Mutate.
 */
using System.Text.Json;
using NSec.Cryptography;

namespace PasswordVault.Server;

public sealed partial class VaultService
{
    /// <summary>
    /// The body fn runs only after capacity, proof, authorization, replay and governance checks
    /// have passed. Its result is then stored under the action id. A later call with the same id
    /// and digest returns that stored result and does not run fn again.
    /// </summary>
    public T Mutate<T>(Session session, SignedRequest request, string operation, Func<Store.Tx, ActionProof, T> fn) =>
        store.Run(tx =>
        {
            // Operations listed first reserve security capacity. The five in the middle branch
            // wait until their data has been read: membership.change, sharing-cancel and
            // grant.revoke choose a class further down, while keys.rotate and keys.rotation-fence
            // make no capacity call anywhere in this method. Every other operation needs ordinary
            // capacity.
            if (operation is "device.revoke" or "device.renew" or "session.logout" or
                "organization.member-security" or "organization.device-security" or
                "organization.incident-update" or "organization.security-policy" or
                "organization.approval.decide" or "organization.access-revoke" or
                "organization.authority-checkpoint" or "organization.authorization-upgrade" or
                "organization.custody-reassign" or "organization.approval.propose" or
                "organization.recovery-ownership")
                tx.ReserveSecurityCapacity();
            else if (operation is "keys.rotate" or "keys.rotation-fence" or "grant.revoke" or "membership.change" or "organization.sharing-cancel")
                ;
            else
                tx.RequireOrdinaryCapacity();
            tx.PruneReceipts();
            // The resulting ActionProof supplies the Id, Digest and signed Data that every later
            // step reads.
            ActionProof action = auth.Action(tx, session, request, operation);
            // Resource and backup writes are the only operations that skip the statement ceiling
            // check.
            if (operation is not "resource.write" and not "backup.write") RequireStatementCeiling(action, operation);
            // A key rotation whose payload carries a projection or originalProofHash field fails
            // with 400.
            if (operation == "keys.rotate")
                Require.That(!action.Data.TryGetProperty("projection", out _) && !action.Data.TryGetProperty("originalProofHash", out _),
                    "projected_mutation_forbidden", 400);
            // Authorization runs before the data-dependent capacity choices below, so those grant
            // and member lookups happen only after access has passed.
            AuthorizeOperation(tx, session, action, operation);
            if (operation == "membership.change")
            {
                // Removing a member is handled as a security action; any other role change needs
                // ordinary capacity.
                if (Crypto.Text(action.Data, "role") == "removed") tx.ReserveSecurityCapacity();
                else tx.RequireOrdinaryCapacity();
            }
            if (operation == "organization.sharing-cancel")
            {
                // Member records are keyed "scopeId:identityId". A cancel made by an active,
                // unsuspended owner or admin of that scope counts as a security action.
                var existing = tx.Get<Member>("member", Crypto.Text(action.Data, "scopeId") + ":" + session.IdentityId);
                if (existing is { Active: true, Suspended: false, Role: "owner" or "admin" }) tx.ReserveSecurityCapacity();
                else tx.RequireOrdinaryCapacity();
            }
            if (operation == "grant.revoke")
            {
                // The grant is resolved to its scope. Revoking inside an organization reserves
                // security capacity only when the caller is an active owner or admin there;
                // personal scopes and all other callers use ordinary capacity.
                var scope=tx.Need<Scope>("scope", tx.Need<Grant>("grant",Data<IdData>(action).Id).ScopeId);
                if(scope.Kind=="organization" && tx.Get<Member>("member", scope.Id+":"+session.IdentityId) is {Active:true,Suspended:false,Role:"owner"or"admin"}) tx.ReserveSecurityCapacity();
                else tx.RequireOrdinaryCapacity();
            }
            // Replay detection is keyed by the action id. A matching digest returns the stored
            // result, and a different digest fails with 409 operation_id_reused.
            Operation? replay = tx.Get<Operation>("operation", action.Id);
            if (replay is not null)
            {
                Require.That(replay.Digest == action.Digest, "operation_id_reused", 409);
                var replayResult = JsonSerializer.Deserialize<JsonElement>(replay.Result, Store.Json);
                // A stored receipt pointer is loaded from the "revision" table and round-tripped
                // through JSON into T. The caller therefore gets the resource at the recorded
                // revision, not the pointer object.
                if (replayResult.ValueKind == JsonValueKind.Object && replayResult.TryGetProperty("receiptResource", out var receiptId))
                    return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(tx.Need<Resource>("revision", receiptId.GetString()!), Store.Json), Store.Json)!;
                return JsonSerializer.Deserialize<T>(replay.Result, Store.Json)!;
            }
            // An id already present in the authority journal is also treated as reuse, even when
            // it has no operation record.
            Require.That(tx.Get<AuthorityEntry>("authority-entry", action.Id) is null, "operation_id_reused", 409);
            var journalScope = JournalOperation(tx, action, operation) ? Crypto.Text(action.Data, "scopeId") : null;
            // Device and session operations have no scope. Otherwise the journal scope comes
            // first, then the grant's scope for grant operations, then any string scopeId in the
            // data. Example: grant.accept with id "g1", whose grant has ScopeId "org-a", resolves
            // to "org-a".
            var scopeId = operation is "device.revoke" or "device.renew" or "session.logout" ? null :
                journalScope ?? (operation is "grant.accept" or "grant.reject" or "grant.revoke" ?
                    tx.Need<Grant>("grant", Crypto.Text(action.Data, "id")).ScopeId :
                    action.Data.TryGetProperty("scopeId", out var scopeValue) && scopeValue.ValueKind == JsonValueKind.String
                        ? scopeValue.GetString() : null);
            // A budget and reserve are bound only for a scope that exists. Device and session
            // operations bind the reserve to "account:" plus the identity, with that identity as
            // both actor and owner.
            if (scopeId is not null && tx.Get<Scope>("scope", scopeId) is { } authorizedScope)
            {
                tx.BeginAuthorizationBudget(scopeId);
                tx.BindSecurityReserve(scopeId, session.IdentityId, authorizedScope.OwnerId);
            }
            else if (operation is "device.revoke" or "device.renew" or "session.logout")
                tx.BindSecurityReserve("account:" + session.IdentityId, session.IdentityId, session.IdentityId);
            // For journaled operations, standing, base and disclosures are checked or saved before
            // fn runs. The authority entry is appended only after fn returns.
            if (journalScope is not null)
            {
                RequireAuthorityStanding(tx, session.IdentityId, journalScope, operation);
                RequireAuthorityBase(tx, action, journalScope);
                SavePersonalDisclosures(tx, action, request, journalScope);
            }
            EnforceGovernance(tx, session, action, operation);
            var result = fn(tx, action);
            if (journalScope is not null) AppendAuthority(tx, action, journalScope, request.AuthorityLink);
            if (session.OrganizationId is not null)
            {
                // The subject is the first string value among resourceId, identityId and id,
                // falling back to the organization id. Example: data {"identityId":"u2","id":"x"}
                // gives "u2".
                var subject = new[] { "resourceId", "identityId", "id" }
                    .Select(key => action.Data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString() : null).FirstOrDefault(value => value is not null) ?? session.OrganizationId;
                ObserveOrganization(tx, session.OrganizationId, session.IdentityId, session.DeviceId, operation, subject);
            }
            // A Resource result is stored as {"receiptResource":"id:revision"}; any other result
            // is stored as its serialized JSON. This record is what the replay branch above reads.
            tx.Put("operation", action.Id, session.IdentityId, new Operation(action.Id, action.Digest,
                result is Resource changed ? JsonSerializer.Serialize(new { receiptResource = changed.Id + ":" + changed.Revision },
                    Store.Json) : JsonSerializer.Serialize(result, Store.Json), Crypto.Now));
            // The budget is checked after the work, using the same scope resolution as the binding
            // step.
            if (journalScope is not null) tx.CheckAuthorizationBudget(journalScope);
            else if (operation is "grant.accept" or "grant.reject" or "grant.revoke")
                tx.CheckAuthorizationBudget(tx.Need<Grant>("grant", Crypto.Text(action.Data, "id")).ScopeId);
            else if (scopeId is not null && tx.Get<Scope>("scope",scopeId) is not null)
                tx.CheckAuthorizationBudget(scopeId);
            return result;
        });

    private void AuthorizeOperation(Store.Tx tx, Session s, ActionProof a, string op)
    {
        // Organization operations other than create, update and authority-checkpoint take the
        // scope from the signed scopeId. The rest map per operation, and some read the existing
        // invite, resource or grant to find it. Unlisted operations get null.
        var scope = op.StartsWith("organization.", StringComparison.Ordinal) && op is not "organization.create" and not "organization.update" and not "organization.authority-checkpoint" ? Crypto.Text(a.Data, "scopeId")
            : op switch
            {
                "resource.write" => Data<WriteData>(a).ScopeId,
                "keys.rotation-fence" => Crypto.Text(a.Data, "scopeId"),
                "organization.update" => Data<ScopeUpdateData>(a).Id,
                "membership.change" => Data<MemberData>(a).ScopeId,
                "membership.profile" => Data<MemberProfileData>(a).ScopeId,
                "organization.authority-checkpoint" => Crypto.Text(a.Data, "scopeId"),
                "membership.verify" => Data<VerifyMemberData>(a).ScopeId,
                "organization.sharing-policy" => Data<SharingPolicyData>(a).ScopeId,
                "invitation.create" => Data<InviteData>(a).ScopeId,
                "invitation.cancel" => tx.Need<Invite>("invite", Data<IdData>(a).Id).ScopeId,
                "grant.offer" => tx.Need<Resource>("resource", Data<GrantData>(a).ResourceId).ScopeId,
                "grant.accept" => tx.Need<Grant>("grant", Data<AcceptData>(a).Id).ScopeId,
                "grant.reject" or "grant.revoke" => tx.Need<Grant>("grant", Data<IdData>(a).Id).ScopeId,
                _ => null
            };
        // For organization.create the new scope id is used only in the signed-scope comparison
        // below; scope stays null, so no access check runs against it.
        var actionScope = scope ?? (op == "organization.create" ? Data<ScopeData>(a).Id : null);
        // When the signed data carries a scopeId, it must be a string equal to the resolved scope;
        // otherwise the call fails with 403 wrong_action_scope.
        if (actionScope is not null && a.Data.TryGetProperty("scopeId", out var signedScope))
            Require.That(signedScope.ValueKind == JsonValueKind.String && signedScope.GetString() == actionScope,
                "wrong_action_scope", 403);
        if (scope is not null)
        {
            // Scope access is checked first, and governance is swept for every operation except
            // team updates.
            Auth.Access(tx, s, scope);
            if (op != "organization.team.update")
                SweepGovernance(tx, scope);
        }
        else if (op == "keys.rotate")
        {
            // A rotation can span scopes, so access is checked once for the scope of each listed
            // resource change.
            foreach (var change in Data<RotationData>(a).Resources) Auth.Access(tx, s, change.ScopeId);
        }
        else if (op is not ("session.logout" or "device.renew")) Auth.Control(s);
    }

    /// <summary>
    /// A null deserialization result and malformed JSON both surface as 400 invalid_data.
    /// </summary>
    public static T Data<T>(ActionProof action)
    {
        try { return JsonSerializer.Deserialize<T>(action.Data, Crypto.SignedJson) ?? throw new ApiError(400, "invalid_data"); }
        catch (JsonException) { throw new ApiError(400, "invalid_data"); }
    }

    public void Cipher(string value)
    {
        // The encoded length is bounded at twice the byte limit before decoding. The decoded
        // length must then lie between 32 and the limit. Example: a limit of 1024 allows up to
        // 2048 characters and 32 to 1024 bytes, and both failures return 413.
        Require.That(!string.IsNullOrEmpty(value) && value.Length <= options.MaxCiphertextBytes * 2,
            "invalid_ciphertext", 413);
        var raw = Crypto.Decode(value);
        Require.That(raw.Length >= 32 && raw.Length <= options.MaxCiphertextBytes,
            "invalid_ciphertext", 413);
    }

    private bool Membership(Store.Tx tx, string identity, Scope scope)
    {
        // A suspended account is never a member. A personal scope admits only its owner, and an
        // organization needs an active, unsuspended member record.
        if (ServerPolicy.Account(tx, identity).Suspended) return false;
        if (scope.Kind == "personal") return scope.OwnerId == identity;
        var m = tx.Get<Member>("member", scope.Id + ":" + identity);
        return m is { Active: true, Suspended: false };
    }

    /// <summary>
    /// Read access granted to the custodian of an organization resource that needs rotation, unless
    /// that custodian is explicitly excluded. NeedResource uses it only for "read".
    /// </summary>
    private bool RotationRead(Store.Tx tx, string identity, Resource r) =>
        r.RotationRequired && tx.Need<Scope>("scope", r.ScopeId).Kind == "organization" &&
        AvailableMember(tx, r.ScopeId, identity) && Custodian(tx, r) == identity &&
        !CustodianExplicitlyExcluded(tx, identity, r);

    /// <summary>
    /// Deleted scopes are never visible. A personal scope is also visible to a recipient of any
    /// active grant in it.
    /// </summary>
    private bool CanSeeScope(Store.Tx tx, string identity, Scope scope) =>
        !scope.Deleted && (Membership(tx, identity, scope) ||
            scope.Kind == "personal" && tx.List<Grant>("grant", scope.Id)
                .Any(g => g.RecipientId == identity && GrantActive(tx, g, [])));

    private Scope NeedScope(Store.Tx tx, string identity, string id)
    {
        // Governance is swept before the scope is loaded, so the visibility check sees the swept
        // state.
        SweepGovernance(tx,id);
        var scope = tx.Need<Scope>("scope", id);
        Require.That(CanSeeScope(tx, identity, scope), "scope_forbidden", 403);
        return scope;
    }

    /// <summary>
    /// With ownerOnly set, only owners pass; otherwise owners or admins do. The scope must be an
    /// undeleted organization.
    /// </summary>
    private void Admin(Store.Tx tx, string identity, string scopeId, bool ownerOnly = false)
    {
        Require.That(tx.Get<Scope>("scope", scopeId) is { Kind: "organization", Deleted: false }, "organization_unavailable", 403);
        var member = tx.Get<Member>("member", scopeId + ":" + identity);
        Require.That(member is { Active: true, Suspended: false } && (member.Role == "owner" || !ownerOnly && member.Role == "admin"),
            "organization_admin_required", 403);
    }

    /// <summary>
    /// Matches a self-grant with id "initial-" plus the resource id on an unrestricted child group
    /// in an organization. Example: resource "r7" gives "initial-r7". GrantActive rejects these, so
    /// they confer no rights.
    /// </summary>
    private static bool DerivedCreatorGrant(Store.Tx tx, Grant g) =>
        g.Id == "initial-" + g.ResourceId && g.SenderId == g.RecipientId &&
        tx.Get<Scope>("scope", g.ScopeId)?.Kind == "organization" &&
        tx.Get<Resource>("resource", g.ResourceId) is { Kind: "group", ParentId: not null, Restricted: false };

    /// <summary>
    /// visited stops parent-grant cycles, because a grant seen twice reports inactive. Each call
    /// from Rights or CanSeeScope starts with a fresh set.
    /// </summary>
    private bool GrantActive(Store.Tx tx, Grant g, HashSet<string> visited)
    {
        if (!GovernanceGrantActive(tx, g) || !visited.Add(g.Id)) return false;
        var scope = tx.Get<Scope>("scope", g.ScopeId);
        if (scope == null || DerivedCreatorGrant(tx, g)) return false;
        // Accepted grants pass this check. A pending grant passes only when it holds "recovery"
        // and its recipient has recovery-rotation authority over the existing target resource.
        if (g.State != "accepted" && !(g.State == "pending" && g.Rights.Contains("recovery")) ||
            (g.State == "pending" &&
                !(tx.Get<Resource>("resource", g.ResourceId) is { } target && RecoveryRotationAuthority(tx, g.RecipientId, target, g)))) return false;
        if (scope.Kind == "organization" && !Membership(tx, g.RecipientId, scope)) return false;
        // A chained grant stays active only while its parent exists, was received by this grant's
        // sender, and is itself active.
        if (g.ParentGrantId is null) return true;
        var parent = tx.Get<Grant>("grant", g.ParentGrantId);
        return parent != null && parent.RecipientId == g.SenderId && GrantActive(tx, parent, visited);
    }

    public HashSet<string> Rights(Store.Tx tx, string identity, Resource resource, HashSet<string>? path = null)
    {
        // Cached rights are returned as a copy, so callers cannot change the cache. A scope the
        // identity cannot see returns an empty set and is not cached.
        if (tx.Permissions.TryGetValue((identity, resource.Id), out var cached)) return new(cached);
        var scope = tx.Need<Scope>("scope", resource.ScopeId);
        if (!CanSeeScope(tx, identity, scope)) return [];
        path ??= [];
        // path holds the resources on the current ancestor walk; seeing one twice means the parent
        // links loop, and the call fails with 409.
        if (!path.Add(resource.Id)) throw new ApiError(409, "hierarchy_cycle");
        var values = new HashSet<string>(StringComparer.Ordinal);
        if (scope.Kind == "personal" && scope.OwnerId == identity) values.Add("owner");
        foreach (var grant in tx.ResourceGrants(resource.ScopeId, resource.Id).Where(g => g.RecipientId == identity))
            if (GrantActive(tx, grant, []))
                values.UnionWith(grant.Rights);
        // Records always inherit from their parent, and groups inherit only when not restricted.
        if (resource.ParentId is not null && (resource.Kind == "record" || !resource.Restricted))
        {
            var parent = tx.Need<Resource>("resource", resource.ParentId);
            var inherited = Rights(tx,identity,parent,path);
            // A group takes every inherited right. A record copies read, share, owner and recovery
            // directly, and maps editrecord to write and deleterecord to delete.
            if(resource.Kind=="group") values.UnionWith(inherited);
            else {
                foreach (var item in new[]{"read","share","owner","recovery"})
                    if (inherited.Contains(item)) values.Add(item);
                if (inherited.Contains("editrecord")) values.Add("write");
                if (inherited.Contains("deleterecord")) values.Add("delete");
            }
        }
        // Holding "owner" expands to the full right set for the resource kind.
        if (values.Contains("owner")) values.UnionWith(resource.Kind == "group" ? GroupRights : RecordRights);
        tx.Permissions[(identity, resource.Id)] = new(values);
        return values;
    }

    private Resource NeedResource(Store.Tx tx, string identity, string id, string permission, bool includeDeleted = false)
    {
        var resource = tx.Need<Resource>("resource", id);
        // Deleted resources are refused unless includeDeleted is set. A "read" request can also
        // succeed through RotationRead.
        Require.That((includeDeleted || !resource.Deleted) && (Rights(tx, identity, resource).Contains(permission) || permission == "read" && RotationRead(tx, identity, resource)), "resource_forbidden", 403);
        return resource;
    }

    /// <summary>
    /// An organization session sees only its own organization, so personal scopes drop out. Without
    /// one, every visible scope is listed, but other organizations' ciphertext and proof are
    /// blanked and they are flagged as requiring TOTP elevation.
    /// </summary>
    public object Scopes(Session session) => store.Run(tx => tx.List<Scope>("scope").Where(s => CanSeeScope(tx, session.IdentityId, s)
        && (session.OrganizationId is null || session.OrganizationId == s.Id))
        .Select(s => new { s.Id, s.Kind, s.OwnerId,
            Ciphertext = s.Kind == "personal" || session.OrganizationId == s.Id ? s.Ciphertext : "",
            Proof = s.Kind == "personal" || session.OrganizationId == s.Id ? s.Proof : "",
            s.Revision, requiresElevation = s.Kind == "organization" && session.OrganizationId != s.Id, authenticationMethod = s.Kind == "organization" ? "totp" : null, Deleted = false }).ToArray());

    public object CreateOrganization(Session s, SignedRequest req) => Mutate(s, req, "organization.create", (tx, a) =>
    {
        var data = Data<ScopeData>(a);
        Require.Id(data.Id);
        Require.That(!data.Id.StartsWith("personal-", StringComparison.Ordinal), "reserved_scope_id", 400);
        Cipher(data.Ciphertext);
        ServerPolicy.CanCreate(tx,s.IdentityId);
        Require.That(tx.Get<Scope>("scope", data.Id) is null, "id_exists", 409);
        // The owned count must stay below the smaller of the stored and configured limits.
        // Example: limits 5 and 3 let the fourth creation fail.
        var owned = tx.List<Scope>("scope").Count(x => x.Kind == "organization" && x.OwnerId == s.IdentityId);
        Require.That(owned < Math.Min(ServerPolicy.Configuration(tx).MaxOrganizationsPerIdentity,options.MaxOrganizationsPerIdentity), "organization_limit", 409);
        // A new organization starts at revision 1 with its creator as the only owner member.
        var scope = new Scope(data.Id, "organization", s.IdentityId, data.Ciphertext, a.Signed, 1, false);
        tx.Put("scope", scope.Id, s.IdentityId, scope);
        var owner = OrganizationNames.Joined(tx,new Member(data.Id + ":" + s.IdentityId, data.Id, s.IdentityId, "owner", true, a.Signed,null,null));
        tx.Put("member", owner.Id, data.Id, owner);
        tx.Emit(data.Id, "scope", data.Id, "*", scope);
        return scope;
    });

    public object UpdateOrganization(Session s, SignedRequest req) => Mutate(s, req, "organization.update", (tx, a) =>
    {
        var data = Data<ScopeUpdateData>(a);
        var current = NeedScope(tx, s.IdentityId, data.Id);
        // Only owners may update, and the base revision must match or the call fails with 409.
        // Deletion also requires every resource in the scope to be deleted.
        Admin(tx, s.IdentityId, data.Id, true);
        Require.That(current.Kind == "organization" && current.Revision == data.BaseRevision, "revision_conflict", 409);
        Cipher(data.Ciphertext);
        if (data.Deleted) Require.That(!tx.List<Resource>("resource", data.Id).Any(r => !r.Deleted), "organization_not_empty", 409);
        var next = current with { Ciphertext = data.Ciphertext, Revision = current.Revision + 1, Deleted = data.Deleted, Proof = a.Signed };
        tx.Put("scope", data.Id, current.OwnerId, next);
        tx.Emit(data.Id, "scope", data.Id, "*", next);
        return next;
    });

    public object Members(Session s, string scope) => store.Run(tx =>
    {
        // Session access is checked before scope visibility, and member names are ensured before
        // the list is returned.
        Auth.Access(tx, s, scope);
        NeedScope(tx, s.IdentityId, scope);
        OrganizationNames.Ensure(tx,scope);
        return tx.List<Member>("member", scope);
    });
    public object UpdateGlobalName(Session s, SignedRequest req) =>
        Mutate(s, req, "identity.name", (tx, a) =>
        {
            var data = Data<IdentityNameData>(a);
            // The display name is normalized once, and that value is both stored and returned.
            var normalized = OrganizationNames.Display(data.DisplayName);
            var account = tx.Need<User>("user", s.IdentityId);
            tx.Put("user", account.Id, account.Id, account with { DisplayName = normalized });
            return new { displayName = normalized };
        });

    public object UpdateMemberProfile(Session s, SignedRequest req) => Mutate(s, req, "membership.profile", (tx, a) =>
    {
        var data = Data<MemberProfileData>(a);
        var actor = tx.Need<Member>("member", data.ScopeId + ":" + s.IdentityId);
        // Members may edit their own profile; only owners may edit someone else's, and Rename is
        // told whether the actor is an owner.
        Require.That(actor.Active && !actor.Suspended &&
            (data.IdentityId == s.IdentityId || actor.Role == "owner"), "self_or_owner_required", 403);
        OrganizationNames.Ensure(tx, data.ScopeId);
        var member = tx.Need<Member>("member", data.ScopeId + ":" + data.IdentityId);
        Require.That(member.Active, "member_inactive", 409);
        // A verified profile is locked and cannot be renamed.
        Require.That(member.Verification is null, "verified_names_locked", 409);
        var updated = OrganizationNames.Rename(tx,member,data,actor.Role=="owner");
        tx.Put("member", updated.Id, updated.ScopeId, updated);
        ServerPolicy.Audit(tx,s.IdentityId,"membership.profile",updated.Id);
        tx.Emit(updated.ScopeId, "member-profile", updated.IdentityId, "*", new
        {
            member=updated,
            authorityProof=a.Signed,
            administratorCertificate=a.Device.Certificate
        });
        return updated;
    });

    public object ChangeMember(Session s, SignedRequest req, string code) => Mutate(s, req, "membership.change", (tx, a) =>
    {
        var data = Data<MemberData>(a);
        // Changing roles needs an owner plus a valid administrative MFA code. Setting the role a
        // member already has fails with 409.
        Admin(tx, s.IdentityId, data.ScopeId, true);
        auth.AdministrativeMfa(tx, s.IdentityId, code);
        Require.That(new[] { "owner", "admin", "member", "removed" }.Contains(data.Role), "invalid_role", 400);
        var existing = tx.Need<Member>("member", data.ScopeId + ":" + data.IdentityId);
        Require.That(existing.Role != data.Role, "member_role_unchanged", 409);
        if (existing.Role == "owner" && data.Role != "owner") RequireOwnerCapacity(tx, data.ScopeId, data.IdentityId);
        // Demoting or removing an owner needs more than one available owner, counting the target.
        // Example: with two owners, one suspended, the other cannot be demoted.
        if (existing.Role == "owner" && data.Role != "owner")
            Require.That(tx.List<Member>("member", data.ScopeId).Count(m => m.Role == "owner" &&
                AvailableMember(tx, data.ScopeId, m.IdentityId)) > 1, "last_owner", 409);
        // For each undeleted resource the removed member owns, another available member must also
        // hold owner rights on it.
        if (data.Role == "removed")
            foreach (var resource in tx.List<Resource>("resource", data.ScopeId).Where(r => !r.Deleted))
                if (Rights(tx, data.IdentityId, resource).Contains("owner"))
                    Require.That(tx.List<Member>("member", data.ScopeId).Any(m => AvailableMember(tx, data.ScopeId, m.IdentityId) && m.IdentityId != data.IdentityId && Rights(tx, m.IdentityId, resource).Contains("owner")), "last_resource_custodian", 409);
        if (data.Role == "removed")
            Require.That(!tx.List<Resource>("resource", data.ScopeId).Any(r => !r.Deleted && Custodian(tx, r) == data.IdentityId), "rotation_custodian_transfer_required", 409);
        // Removal starts containment under a fresh id, after the custodian checks have passed.
        if (data.Role == "removed") ContainIdentity(tx,data.ScopeId,data.IdentityId,Guid.NewGuid().ToString("N"),"Organization membership removed","offboarding","organization",a);
        var member = existing with
        {
            Role = data.Role, Active = data.Role != "removed", Proof = a.Signed,
            Verification = null, ProfileRevision = existing.ProfileRevision + 1
        };
        tx.Put("member", member.Id, data.ScopeId, member);
        // The authority statement is stored under the action id along with the signing device's
        // certificate.
        tx.Put("authority", a.Id, data.ScopeId, new AuthorityStatement(a.Id, data.ScopeId, a.Signed,
            a.Device.Certificate));
        // When an owner loses the role, verifications they issued are cleared. If the target's own
        // record was among them, member is replaced so the emitted copy reflects the cleared
        // version.
        if (existing.Role == "owner" && data.Role != "owner")
            foreach (var verified in tx.List<Member>("member", data.ScopeId)
                .Where(m => m.Verification?.OwnerId == data.IdentityId))
            {
                var cleared = verified with
                {
                    Verification = null,
                    ProfileRevision = verified.ProfileRevision + 1
                };
                tx.Put("member", cleared.Id, cleared.ScopeId, cleared);
                if (cleared.Id == member.Id) member = cleared;
                ServerPolicy.Audit(tx, s.IdentityId, "membership.verifier-removed", cleared.Id);
                tx.Emit(cleared.ScopeId, "member-profile", cleared.IdentityId, "*", cleared);
            }
        // Cached rights can depend on membership and grants that just changed, so the whole cache
        // is cleared.
        tx.Permissions.Clear();
        ServerPolicy.Audit(tx,s.IdentityId,"membership.change",data.ScopeId+":"+data.IdentityId+":"+data.Role);
        tx.Emit(data.ScopeId, "membership", data.IdentityId, "*", new
        {
            member,
            administratorCertificate = a.Device.Certificate
        });
        return member;
    });
}
