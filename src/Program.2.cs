/*
 * Controls what a caller sees of personal-scope authority history, and guards the
 * sharing-preparation flow and key-epoch ordering for resource writes. When a personal scope
 * records an action, SavePersonalDisclosures checks the signed authority link and stores
 * per-resource and per-grant views under the action digest. Reads by someone other than the owner
 * go through DisclosedProof, DisclosedResource, DisclosedGrant and DisclosedAuthority, which swap
 * in those views or mark the record as needing an authorization upgrade. PrepareSharingRotation
 * opens a SharingPreparation on a subtree, CheckSharingPreparation and
 * RequireSharingPreparationCustodian block conflicting work under it, and CancelSharing or
 * RequireFreshSharingBoundary end it. The journal-floor helpers stop writes from rolling a
 * resource back below an epoch already recorded by a keys.rotate entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PasswordVault.Server;

public sealed partial class VaultService
{
    static void SavePersonalDisclosures(Store.Tx tx, ActionProof action, SignedRequest request, string scope)
    {
        // Only personal scopes record disclosures; organization scopes return without writing
        // anything.
        if (tx.Need<Scope>("scope", scope).Kind != "personal") return;
        var operation = Crypto.Text(Crypto.Peek(action.Signed), "op");
        Require.That(request.AuthorityLink != null, "personal_authority_link_required", 409);
        var (resourceIds, grantIds) = PersonalDisclosureIds(operation, action.Data);
        var resourceViews = request.ResourceViews ?? [];
        var grantViews = request.GrantViews ?? [];
        // The payload carries only hashes of scope-qualified ids and of each view proof, so the
        // authority link signs the inventory without exposing raw ids; the id arrays are sorted
        // ordinally so the signed form is deterministic.
        var payload = JsonSerializer.SerializeToElement(new
        {
            scopeId = scope,
            authorityRevision = action.Data.GetProperty("authorityRevision"),
            authorityPrevious = action.Data.GetProperty("authorityPrevious"),
            entry = action.Digest,
            operation,
            resourceIds = resourceIds.Select(id => Crypto.Hash($"{scope}/resource/{id}")).Order(StringComparer.Ordinal).ToArray(),
            grantIds = grantIds.Select(id => Crypto.Hash($"{scope}/grant/{id}")).Order(StringComparer.Ordinal).ToArray(),
            resourceViews = resourceViews.ToDictionary(p => Crypto.Hash($"{scope}/resource/{p.Key}"), p => Crypto.Hash(p.Value)),
            grantViews = grantViews.ToDictionary(p => Crypto.Hash($"{scope}/grant/{p.Key}"), p => Crypto.Hash(p.Value))
        }, Store.Json);
        VerifyDisclosure(action, request.AuthorityLink, "authority.link", payload);
        // For keys.rotate, the sorted view keys must match resourceIds and grantIds exactly, with
        // no missing or extra entries; any other operation must send no views at all.
        Require.That(operation == "keys.rotate"
            ? resourceViews.Keys.Order(StringComparer.Ordinal).SequenceEqual(resourceIds)
                && grantViews.Keys.Order(StringComparer.Ordinal).SequenceEqual(grantIds)
            : resourceViews.Count == 0 && grantViews.Count == 0, "personal_disclosure_inventory", 409);
        if (operation == "keys.rotate")
        {
            // Indexes the rotated resources by id, so each view can be checked against the
            // projection of the resource it claims to cover.
            var resources = action.Data.GetProperty("resources").EnumerateArray()
                .ToDictionary(r => Crypto.Text(r, "id"), r => r);
            foreach (var (id, proof) in resourceViews)
                VerifyDisclosure(action, proof, "keys.rotate", ProjectionData(action, resources[id], null));
            foreach (var (id, proof) in grantViews)
            {
                // A grant view is checked against the projection of the resource the grant's
                // recipient entry points at, so that resource must be among those rotated in this
                // action.
                var resourceId = Crypto.Text(action.Data.GetProperty("grantRecipients").GetProperty(id), "resourceId");
                Require.That(resources.ContainsKey(resourceId), "personal_disclosure_resource", 403);
                VerifyDisclosure(action, proof, "keys.rotate", ProjectionData(action, resources[resourceId], id));
            }
        }
        // Stored under the action digest, which is where DisclosedProof later looks up the views.
        tx.Put("authority-disclosure", action.Digest, scope, new AuthorityDisclosure(
            scope, action.Digest, request.AuthorityLink, resourceViews, grantViews));
    }

    /// <summary>
    /// True only for a personal scope read by someone other than its owner; such readers get
    /// disclosed views instead of full proofs.
    /// </summary>
    static bool PersonalRecipient(Store.Tx tx, Session session, string scope)
    {
        var item = tx.Need<Scope>("scope", scope);
        return item is { Kind: "personal" } && item.OwnerId != session.IdentityId;
    }

    /// <summary>
    /// Returns the stored proof unchanged when there is none, when the caller owns the scope or is
    /// outside a personal scope, or when the proof is not a keys.rotate. Otherwise it returns the
    /// matching resource or grant view. It returns null when no disclosure or view exists, and
    /// callers treat that as a need for an authorization upgrade.
    /// </summary>
    static string? DisclosedProof(Store.Tx tx, Session session, string scope, string? proof, string id, bool grant = false)
    {
        if (proof is null || !PersonalRecipient(tx, session, scope)
            || Crypto.Text(Crypto.Peek(proof), "op") != "keys.rotate") return proof;
        var disclosure = tx.Get<AuthorityDisclosure>("authority-disclosure", Crypto.Hash(proof));
        var views = grant ? disclosure?.GrantViews : disclosure?.ResourceViews;
        return views is not null && views.TryGetValue(id, out var view) ? view : null;
    }

    static Resource DisclosedResource(Store.Tx tx, Session session, Resource resource)
    {
        var proof = DisclosedProof(tx, session, resource.ScopeId, resource.Proof, resource.Id);
        var epochProof = DisclosedProof(tx, session, resource.ScopeId, resource.EpochProof, resource.Id);
        var creationProof = DisclosedProof(tx, session, resource.ScopeId, resource.CreationProof, resource.Id);
        // An upgrade is needed when the main proof has no view, or when an epoch or creation proof
        // exists but has no view. For example, a resource with an EpochProof whose view is missing
        // gets an empty Ciphertext even if its main proof was disclosed.
        var upgrade = proof is null || resource.EpochProof is not null && epochProof is null
            || resource.CreationProof is not null && creationProof is null;
        return resource with
        {
            Proof = proof ?? "", EpochProof = epochProof, CreationProof = creationProof,
            Ciphertext = upgrade ? "" : resource.Ciphertext,
            AuthorizationUpgradeRequired = upgrade && !resource.Deleted
        };
    }

    Grant DisclosedGrant(Store.Tx tx, Session session, Grant grant, bool lineageOnly = false,
        IReadOnlySet<string>? resolvable = null)
    {
        // Lineage-only reads of someone else's grant in a personal scope get a redacted copy: the
        // offer from the signed proof data (an empty string when it is absent or not a string),
        // with rotation and acceptance material removed.
        if (lineageOnly && PersonalRecipient(tx, session, grant.ScopeId)
            && grant.RecipientId != session.IdentityId)
        {
            var data = Crypto.Peek(grant.Proof).GetProperty("data");
            var sensitiveOffer = data.TryGetProperty("offer", out var offer) && offer.ValueKind == JsonValueKind.String
                ? offer.GetString() : "";
            var redacted = grant with
            {
                Offer = sensitiveOffer, RotationProof = null, RotationProofRef = null,
                AcceptedEnvelope = null, AcceptanceProof = null, AuthorizationUpgradeRequired = false
            };
            // The revocation proof stays a reference only when the caller says it can resolve it;
            // otherwise ExpandRevocationRef inlines it.
            return ResolvableRevocationRef(resolvable, redacted.RevocationProofRef) ? redacted
                : ExpandRevocationRef(tx, redacted);
        }
        var rotation = GrantRotationProof(tx, grant);
        var disclosed = DisclosedProof(tx, session, grant.ScopeId, rotation, grant.Id, true);
        // The rotation proof is kept as a reference only when the caller can resolve it and the
        // disclosed view is the full proof itself; a substituted view is always sent inline.
        var compact = ResolvableRevocationRef(resolvable, grant.RotationProofRef) && disclosed == rotation;
        var degraded = grant with
        {
            RotationProof = compact ? null : disclosed,
            RotationProofRef = compact ? grant.RotationProofRef : null,
            AuthorizationUpgradeRequired = rotation is not null && disclosed is null
                && grant.State is "accepted" or "pending" && GovernanceGrantActive(tx, grant)
                && GrantRenewable(tx, grant, [])
        };
        return ResolvableRevocationRef(resolvable, degraded.RevocationProofRef)
            ? degraded : ExpandRevocationRef(tx, degraded);
    }

    static object DisclosedAuthority(Store.Tx tx, Session session, Scope scope,
        AuthorityEntry entry, HashSet<string> grantIds)
    {
        // Owners, and every scope that is not personal, see entries unchanged.
        if (scope.Kind != "personal" || scope.OwnerId == session.IdentityId) return entry;
        var signed = Crypto.Peek(entry.Proof);
        var operation = Crypto.Text(signed, "op");
        var data = signed.GetProperty("data");
        // Authorization upgrades, and offers or revocations of grants in the supplied set, are
        // returned whole because they concern grants the caller can see.
        var direct = operation == "organization.authorization-upgrade"
            || operation is "grant.offer" or "grant.revoke" && grantIds.Contains(Crypto.Text(data, "id"));
        if (direct) return entry;
        // Any other entry must carry an authority link before a summary is given.
        Require.That(entry.AuthorityLink != null, "personal_authorization_upgrade_required", 409);
        // Full signed history can exceed the admission cap; checkpoint clients
        // need its chain position and the stateless proof digest, not bodies.
        return new { entry.Id, entry.ScopeId, entry.Revision, entry.Certificate, entry.AuthorityLink,
            Proof = Crypto.Hash(entry.Proof) };
    }

    /// <summary>
    /// Walks from item up through its parents and returns true on reaching rootId. A restricted
    /// node or a parentless node ends the walk with false, but only after its own id is compared,
    /// so a restricted root still counts as its own descendant. Revisiting an id leaves the loop
    /// and raises hierarchy_cycle.
    /// </summary>
    static bool InheritsFrom(Store.Tx tx, Resource item, string rootId)
    {
        for (var seen = new HashSet<string>(); seen.Add(item.Id); item = tx.Need<Resource>("resource", item.ParentId))
        {
            if (item.Id == rootId) return true;
            if (item.ParentId is null || item.Restricted) return false;
        }
        throw new ApiError(409, "hierarchy_cycle");
    }

    static void RequireUnexposedAncestors(Store.Tx tx, WriteData data)
    {
        // A restricted item does not inherit a parent key, so its ancestors are not checked.
        if (data.Restricted) return;
        var parent = data.ParentId;
        var seen = new HashSet<string> { data.Id };
        // Each ancestor up to and including the first restricted one must be a group in the same
        // scope. That restricted ancestor is the one whose key the item would use.
        while (parent is not null)
        {
            Require.That(seen.Add(parent), "hierarchy_cycle", 409);
            var ancestor = tx.Need<Resource>("resource", parent);
            Require.That(ancestor.ScopeId == data.ScopeId && ancestor.Kind == "group", "invalid_parent", 400);
            // A repair must finish before a restricted parent can lend its key.
            Require.That(!ancestor.RotationRequired, "ancestor_key_rotation_required", 409);
            if (ancestor.Restricted) return;
            parent = ancestor.ParentId;
        }
    }

    static void RequireCurrentWrappingEpochs(Store.Tx tx, WriteData data)
    {
        // ParentEpochs maps ancestor ids to the epochs the client wrapped against; a missing or
        // empty map skips the check.
        var expected = data.ParentEpochs;
        if (expected is not { Count: > 0 }) return;
        Require.That(expected.Count <= CoverageWindow, "invalid_parent_epochs", 400);
        var chain = new Dictionary<string, int>(StringComparer.Ordinal);
        // A restricted item has an empty chain, so any epochs it names fail with
        // parent_epoch_conflict.
        var parent = data.Restricted ? null : data.ParentId;
        var seen = new HashSet<string>(StringComparer.Ordinal) { data.Id };
        while (parent is not null)
        {
            Require.That(seen.Add(parent), "hierarchy_cycle", 409);
            var ancestor = tx.Need<Resource>("resource", parent);
            Require.That(ancestor.ScopeId == data.ScopeId && ancestor.Kind == "group", "invalid_parent", 400);
            // Records ancestor epochs up to and including the first restricted ancestor.
            chain[ancestor.Id] = ancestor.Epoch;
            if (ancestor.Restricted) break;
            parent = ancestor.ParentId;
        }
        // Every named ancestor must appear in the chain at its current epoch; ancestors the client
        // left out are not required.
        Require.That(expected.All(e => chain.TryGetValue(e.Key, out var epoch) && epoch == e.Value),
            "parent_epoch_conflict", 409);
    }

    /// <summary>
    /// Compares (Epoch, Revision) in order: with floor (3, 8), stored (2, 20) and (3, 7) are below
    /// it, while (3, 8) and (4, 1) are not.
    /// </summary>
    internal static bool BelowJournalFloor(Resource? stored, (int Epoch, long Revision) floor) =>
        stored is not null && (stored.Epoch < floor.Epoch
            || stored.Epoch == floor.Epoch && stored.Revision < floor.Revision);

    static Dictionary<string, (int Epoch, long Revision)> RequireJournalEpochFloor(
        Store.Tx tx, string scope, WriteData[] writes)
    {
        var floors = JournalEpochFloors(tx, scope);
        foreach (var item in writes)
            if (floors.TryGetValue(item.Id, out var floor))
            {
                var rebirth = BelowJournalFloor(tx.Get<Resource>("resource", item.Id), floor);
                // A write to a journaled id must raise the epoch above the floor epoch. It must
                // also start at or past the floor revision, unless the stored copy is already
                // below the floor. With floor (3, 8), epoch 4 with BaseRevision 8 passes, while
                // BaseRevision 7 passes only as a rebirth.
                Require.That(item.Epoch > floor.Epoch && (rebirth || item.BaseRevision + 1 > floor.Revision),
                    "epoch_rollback", 409);
            }
        return floors;
    }

    static Dictionary<string, (int Epoch, long Revision)> JournalEpochFloors(
        Store.Tx tx, string scope)
    {
        // The result is cached per scope on the transaction, so repeated checks in one transaction
        // scan the journal once; AuthorityJournalScans counts the scans that actually happen.
        if (tx.JournalEpochFloors.TryGetValue(scope, out var cached)) return cached;
        var floors = new Dictionary<string, (int Epoch, long Revision)>(StringComparer.Ordinal);
        tx.AuthorityJournalScans++;
        foreach (var entry in tx.List<AuthorityEntry>("authority-entry", scope))
        {
            using var claims = Crypto.Claims(entry.Proof);
            var op = claims.RootElement;
            if (Crypto.Text(op, "op") != "keys.rotate") continue;
            if (!op.GetProperty("data").TryGetProperty("resources", out var resources)
                || resources.ValueKind != JsonValueKind.Array) continue;
            foreach (var resource in resources.EnumerateArray())
            {
                // Only well-formed resource objects of this scope count; entries that are not
                // arrays or objects are skipped.
                if (resource.ValueKind != JsonValueKind.Object
                    || Crypto.Text(resource, "scopeId") != scope) continue;
                // A rotated resource without an int32 epoch defaults to epoch 1; its floor
                // revision is the one after its base revision.
                var epoch = resource.TryGetProperty("epoch", out var value) && value.TryGetInt32(out var prepared)
                    ? prepared : 1;
                var floor = (epoch, Crypto.Number(resource, "baseRevision") + 1);
                var id = Crypto.Text(resource, "id");
                // Keeps the largest (epoch, revision) per id. For example, (2, 9) replaces (2, 5),
                // and (3, 1) replaces (2, 9).
                if (!floors.TryGetValue(id, out var old)
                    || floor.epoch > old.Epoch
                    || floor.epoch == old.Epoch && floor.Item2 > old.Revision) floors[id] = floor;
            }
        }
        return tx.JournalEpochFloors[scope] = floors;
    }

    static void RequireSharingPreparationCustodian(Store.Tx tx, Resource resource, string recipient)
    {
        foreach (var preparation in tx.List<SharingPreparation>("sharing-preparation", resource.ScopeId))
        {
            var root = tx.Need<Resource>("resource", preparation.RootId);
            // Allows the action only when the recipient is the preparation's custodian, or when
            // the resource and the preparation root are unrelated in the hierarchy in both
            // directions.
            Require.That(preparation.CustodianId == recipient
                || !InheritsFrom(tx, resource, root.Id) && !InheritsFrom(tx, root, resource.Id),
                "sharing_preparation_in_progress", 409);
        }
    }

    static void CheckSharingPreparation(Store.Tx tx, WriteData data, ActionProof action, Resource? old)
    {
        foreach (var preparation in tx.List<SharingPreparation>("sharing-preparation", data.ScopeId))
        {
            var signed = Crypto.Peek(action.Signed);
            var rotation = Crypto.Text(signed, "op") == "keys.rotate";
            // An existing resource is inside a preparation when it lies under the root, or, for a
            // rotation, when the root lies under it. A new resource is inside when its parent lies
            // under the root.
            var inside = old is not null
                ? InheritsFrom(tx, old, preparation.RootId)
                    || rotation && InheritsFrom(tx, tx.Need<Resource>("resource", preparation.RootId), old.Id)
                : data.ParentId is not null
                && InheritsFrom(tx, tx.Need<Resource>("resource", data.ParentId), preparation.RootId);
            if (inside)
            {
                var grant = rotation ? Data<RotationData>(action) : null;
                // Any write inside a preparation must be a keys.rotate that names this
                // preparation's share id and root; other writes are rejected.
                Require.That(grant?.ShareId == preparation.Id && grant.ShareRootId == preparation.RootId,
                    "sharing_preparation_in_progress", 409);
            }
        }
    }

    void PrepareSharingRotation(Store.Tx tx, Session session, RotationData data, string scope)
    {
        // ShareId and ShareRootId must both be present or both absent; absent means an ordinary
        // rotation with no preparation.
        Require.That((data.ShareId is null) == (data.ShareRootId is null), "invalid_sharing_preparation", 400);
        if (data.ShareId is null) return;
        Require.Id(data.ShareId); Require.Id(data.ShareRootId);
        Require.That(tx.Get<Grant>("grant", data.ShareId) is null, "id_exists", 409);
        // The caller must be the custodian of the root's key, since the rotation is what starts
        // the share boundary.
        var root = NeedResource(tx, session.IdentityId, data.ShareRootId, "share", false);
        Require.That(root.ScopeId == scope && Custodian(tx, root) == session.IdentityId,
            "share_requires_key_custodian", 403);
        // Every rotated resource must be live, in this scope and under the root.
        Require.That(data.Resources.All(r => tx.Get<Resource>("resource", r.Id) is { Deleted: false } stored
            && stored.ScopeId == scope && InheritsFrom(tx, stored, root.Id)),
            "invalid_sharing_rotation_resources", 409);
        var preparation = tx.Get<SharingPreparation>("sharing-preparation", data.ShareId);
        // Repeating a rotation for an existing preparation is allowed only with the same scope,
        // root and custodian, and does not write the preparation again.
        if (preparation is not null)
        {
            Require.That(preparation.ScopeId == scope && preparation.RootId == root.Id
                && preparation.CustodianId == session.IdentityId, "sharing_preparation_conflict", 409);
            return;
        }
        // A new preparation requires the root to be the first rotated resource, and its subtree
        // must not overlap any other open preparation in either direction.
        Require.That(data.Resources[0].Id == root.Id, "sharing_rotation_root_first", 409);
        foreach (var other in tx.List<SharingPreparation>("sharing-preparation", scope))
        {
            var existing = tx.Need<Resource>("resource", other.RootId);
            Require.That(!InheritsFrom(tx, root, existing.Id) && !InheritsFrom(tx, existing, root.Id),
                "sharing_preparation_in_progress", 409);
        }
        tx.Put("sharing-preparation", data.ShareId, scope,
            new SharingPreparation(data.ShareId, scope, root.Id, session.IdentityId));
    }

    public object CancelSharing(Session session, SignedRequest request, string code) =>
        Mutate(session, request, "organization.sharing-cancel", (tx, action) =>
        {
            var data = Data<SharingCancelData>(action);
            Require.Id(data.ShareId); Require.Id(data.RootId);
            var scope = tx.Need<Scope>("scope", data.ScopeId);
            // Organization scopes require an active, unsuspended membership; otherwise only the
            // owner of a personal scope may cancel, so owner is always true on the personal path.
            var member = scope.Kind == "organization"
                ? tx.Need<Member>("member", data.ScopeId + ":" + session.IdentityId) : null;
            if (member is not null)
                Require.That(member is { Active: true, Suspended: false }, "organization_forbidden", 403);
            else Require.That(scope.Kind == "personal" && scope.OwnerId == session.IdentityId,
                "sharing_cancel_custodian_required", 403);
            var owner = member is not null ? member.Role == "owner" : scope.OwnerId == session.IdentityId;
            auth.AdministrativeMfa(tx, session.IdentityId, code);
            var root = tx.Need<Resource>("resource", data.RootId);
            Require.That(root.ScopeId == data.ScopeId && !root.Deleted, "wrong_resource_scope", 403);
            var preparation = tx.Get<SharingPreparation>("sharing-preparation", data.ShareId);
            string custodian;
            if (preparation is not null)
            {
                Require.That(preparation.ScopeId == data.ScopeId && preparation.RootId == root.Id,
                    "sharing_preparation_mismatch", 409);
                custodian = preparation.CustodianId;
            }
            else
            {
                // With no stored preparation, the custodian comes from the issuer of the root's
                // epoch proof, or of its main proof. That proof must be the keys.rotate that named
                // this share and root.
                var signed = Crypto.Peek(WithEpochProof(tx, root).EpochProof ?? root.Proof!);
                var created = Crypto.Text(signed, "op") == "keys.rotate"
                    ? Crypto.Data<RotationData>(signed) : null;
                Require.That(created?.ShareId == data.ShareId && created.ShareRootId == root.Id,
                    "sharing_preparation_not_found", 404);
                custodian = Crypto.Text(signed, "iss");
            }
            // A share whose grant already exists cannot be cancelled.
            Require.That(tx.Get<Grant>("grant", data.ShareId) is null, "sharing_already_completed", 409);
            Require.That(custodian == session.IdentityId || owner, "sharing_cancel_custodian_required", 403);
            // Removing the preparation unblocks the subtree. Every live resource under the root,
            // the root included, is then marked RotationRequired, because its key was already
            // rotated for a share that will not happen.
            if (preparation is not null) tx.Remove("sharing-preparation", data.ShareId);
            var restricted = tx.List<Resource>("resource", data.ScopeId)
                .Where(r => !r.Deleted && InheritsFrom(tx, r, root.Id)).ToArray();
            foreach (var item in restricted)
                tx.Put("resource", item.Id, data.ScopeId, item with { RotationRequired = true });
            SecurityAudit(tx, data.ScopeId, session.IdentityId, "sharing.cancelled", data.ShareId, action);
            return new { cancelled = true, shareId = data.ShareId, rootId = root.Id,
                restricted = restricted.Select(r => r.Id).ToArray() };
        });

    void RequireFreshSharingBoundary(Store.Tx tx, Session session, Resource root, GrantData grant)
    {
        var preparation = tx.Get<SharingPreparation>("sharing-preparation", grant.Id);
        // A from-share grant needs an open preparation by this caller on this root, and its epoch
        // must equal the root's current epoch.
        Require.That(grant.HistoryPolicy == "from-share" && preparation is not null
            && preparation.ScopeId == root.ScopeId && preparation.RootId == root.Id
            && preparation.CustodianId == session.IdentityId && grant.Epoch == root.Epoch,
            "share_history_boundary_required", 409);
        var provenance = new Dictionary<string, Dictionary<string, WriteData>>();
        foreach (var item in tx.List<Resource>("resource", root.ScopeId)
            .Where(r => !r.Deleted && InheritsFrom(tx, r, root.Id)))
        {
            // Every live resource in the subtree must have been rotated past epoch 1, must not be
            // waiting on a repair, and must be held by the caller.
            Require.That(item.Epoch > 1 && !item.RotationRequired
                && Custodian(tx, item) == session.IdentityId,
                "share_history_boundary_required", 409);
            // Verification runs once per distinct proof, because one rotation proof usually covers
            // many resources.
            if (!provenance.TryGetValue(item.Proof!, out var sent))
            {
                var user = tx.Need<User>("user", session.IdentityId);
                // Checks the device certificate against the caller's root key and the action
                // against the certificate's contentKey. The action must be the caller's
                // keys.rotate for this share and root, signed by the same device subject, for this
                // origin's /v1 audience.
                var key = Crypto.VerifyStored(item.Certificate, user.RootKey, "pv-device+jwt");
                Require.That(Crypto.Identity(Crypto.Text(key, "iss")) == session.IdentityId
                    && Crypto.Text(key, "aud") == options.PublicOrigin,
                    "share_history_boundary_required", 409);
                var action = Crypto.VerifyStored(item.Proof!, Crypto.Text(key, "contentKey"), "pv-action+jwt");
                Require.That(Crypto.Text(action, "op") == "keys.rotate"
                    && Crypto.Text(action, "iss") == session.IdentityId
                    && Crypto.Text(action, "sub") == Crypto.Text(key, "sub")
                    && Crypto.Text(action, "aud") == options.PublicOrigin + "/v1",
                    "share_history_boundary_required", 409);
                var rotation = Crypto.Data<RotationData>(action);
                Require.That(rotation.ShareId == grant.Id && rotation.ShareRootId == root.Id,
                    "share_history_boundary_required", 409);
                sent = rotation.Resources.ToDictionary(r => r.Id);
                provenance[item.Proof!] = sent;
            }
            // The stored resource must equal the write in that rotation, and its revision must be
            // exactly one past the base. Any later change to the resource therefore breaks the
            // boundary.
            Require.That(sent.TryGetValue(item.Id, out var match)
                && match.ScopeId == item.ScopeId && match.Kind == item.Kind
                && match.ParentId == item.ParentId && match.Restricted == item.Restricted
                && !match.Deleted && match.Ciphertext == item.Ciphertext
                && match.Epoch == item.Epoch && match.BaseRevision == item.Revision - 1,
                "share_history_boundary_required", 409);
        }
    }
}
