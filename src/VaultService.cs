/*
 * Maintains a per-scope authority journal: revision-numbered signed statements plus a head record
 * holding the latest revision and a hash. It decides which operations go into the journal,
 * enforces statement size ceilings, and checks that an action quotes the current revision and head
 * hash before a new entry is appended. It replays the journal to work out denied identities,
 * ignored teams and suspensions, and caches that result per transaction. Grants may point at
 * journal entries instead of holding proofs, and helpers resolve those references. While a scope's
 * journal is still empty, other helpers gather the legacy statements, roles, root groups and grant
 * pins that a migration checkpoint must account for.
 */
using System.Text;
using System.Text.Json;

namespace PasswordVault.Server;

public sealed partial class VaultService(Store store, Auth auth, ServerOptions options)
{
    /// <summary>
    /// The general ceiling is 8 MiB. Operations that StatementCeiling lists get the tighter
    /// MaxSecurityStatementBytes instead.
    /// </summary>
    public const int MaxAuthorityStatementBytes = 8 * 1024 * 1024;
    public const int MaxSecurityStatementBytes = 64 * 1024;
    public const int MaxAuthorityBytes = 256 * 1024 * 1024;
    public const int MaxAuthorityItems = 100_000;
    internal const int CoverageWindow = 64;
    internal const int CoverageWindowResourceIds = 8;
    private const int PageBytes = 12 * 1024 * 1024;
    /// <summary>
    /// Thirty days in seconds, computed as a long: 30 × 24 × 60 × 60 = 2,592,000.
    /// </summary>
    public const long EndedAccessDisclosureWindow = 30L * 24 * 60 * 60;
    /// <summary>
    /// Security and revocation operations are capped at 64 KiB. Any other operation name, including
    /// an unknown one, gets the 8 MiB limit.
    /// </summary>
    internal static int StatementCeiling(string operation) => operation is "organization.member-security" or "organization.device-security" or "organization.incident-update" or "organization.security-policy" or "organization.approval.decide" or "organization.access-revoke" or "organization.custody-reassign" or "organization.approval.propose" or "organization.recovery-ownership" or "organization.sharing-cancel" or "keys.rotation-fence" or "grant.revoke" or "membership.change" or "device.revoke" or "session.logout" ? MaxSecurityStatementBytes : MaxAuthorityStatementBytes;
    /// <summary>
    /// Counts UTF-8 bytes rather than characters, and adds the optional authority link to the
    /// signed text. For example, a 60 KiB statement with a 5 KiB link fails a security operation's
    /// 64 KiB ceiling with 413.
    /// </summary>
    internal static void RequireStatementCeiling(ActionProof action, string operation, string? authorityLink = null) => Require.That(Encoding.UTF8.GetByteCount(action.Signed) + (authorityLink is null ? 0 : Encoding.UTF8.GetByteCount(authorityLink)) <= StatementCeiling(operation), "authority_statement_too_large", 413);
    /// <summary>
    /// On a miss the entry is loaded with tx.Need and stored, so several grants that reference one
    /// entry load it only once per transaction.
    /// </summary>
    internal static AuthorityEntry JournalStatement(Store.Tx tx, string entryId) => tx.JournalStatements.TryGetValue(entryId, out var retained)
        ? retained : tx.JournalStatements[entryId] = tx.Need<AuthorityEntry>("authority-entry", entryId);
    /// <summary>
    /// A grant holds either an inline proof or a reference to the journal entry that carries it.
    /// The reference wins when set; otherwise the inline field is expected to be non-null.
    /// </summary>
    internal static string GrantRotationProof(Store.Tx tx, Grant grant) => grant.RotationProofRef is string entryId
        ? JournalStatement(tx, entryId).Proof : grant.RotationProof!;
    internal static string GrantRevocationProof(Store.Tx tx, Grant grant) => grant.RevocationProofRef is string entryId
        ? JournalStatement(tx, entryId).Proof : grant.RevocationProof!;
    /// <summary>
    /// The certificate is read from the same journal entry as the revocation proof, so the proof
    /// and its certificate stay paired.
    /// </summary>
    internal static string GrantRevocationCertificate(Store.Tx tx, Grant grant) => grant.RevocationProofRef is string entryId
        ? JournalStatement(tx, entryId).Certificate! : grant.RevocationCertificate!;
    /// <summary>
    /// Builds a self-contained copy with both references replaced by inline values. Because `with`
    /// yields a new value, the grant passed in keeps its references.
    /// </summary>
    internal static Grant ExpandedGrant(Store.Tx tx, Grant grant) => ExpandRevocationRef(tx, ExpandRotationRef(tx, grant));
    internal static Grant ExpandRotationRef(Store.Tx tx, Grant grant) => grant.RotationProofRef is null ? grant
        : grant with { RotationProof = GrantRotationProof(tx, grant), RotationProofRef = null };
    internal static Grant ExpandRevocationRef(Store.Tx tx, Grant grant) => grant.RevocationProofRef is null ? grant
        : grant with { RevocationProof = GrantRevocationProof(tx, grant), RevocationCertificate = GrantRevocationCertificate(tx, grant), RevocationProofRef = null };
    /// <summary>
    /// Returns whether an operation belongs in the scope's authority journal. For scope-bound grant
    /// and rotation actions, it also checks that the signed scope matches the stored one.
    /// </summary>
    private static bool JournalOperation(Store.Tx tx, ActionProof action, string operation)
    {
        // Every organization.* operation is journaled except create, update and
        // authority-checkpoint.
        if (operation.StartsWith("organization.", StringComparison.Ordinal) && operation is not ("organization.create" or "organization.update" or "organization.authority-checkpoint")) return true;
        if (operation == "keys.rotation-fence") return true;
        if (operation is "grant.offer" or "grant.revoke" or "keys.rotate")
        {
            // The expected scope comes from stored state: the offered resource, the revoked grant,
            // or the first resource of a rotation batch. The signed scopeId must equal it, or the
            // action fails with 403. An empty rotation batch is rejected with 400.
            string scope = operation switch
            {
                "grant.offer" => tx.Need<Resource>("resource", Data<GrantData>(action).ResourceId).ScopeId,
                "grant.revoke" => tx.Need<Grant>("grant", Data<IdData>(action).Id).ScopeId,
                _ => Data<RotationData>(action).Resources.FirstOrDefault()?.ScopeId ?? throw new ApiError(400, "invalid_rotation_batch")
            };
            Require.That(Crypto.Text(action.Data, "scopeId") == scope, "wrong_authority_scope", 403);
            return true;
        }
        if (operation is "membership.change" or "invitation.create" or "membership.verify" or "organization.sharing-policy" or "invitation.accept" or "invitation.cancel") return true;
        // resource.write is journaled only when it creates (base revision 0) a top-level group in
        // an organization scope. Edits, child items and non-organization scopes are not journaled.
        if (operation != "resource.write") return false; var data = Data<WriteData>(action); return data.BaseRevision == 0 && data.ParentId is null && data.Kind == "group" && tx.Need<Scope>("scope", data.ScopeId).Kind == "organization";
    }
    internal static HashSet<string> AuthorityRefusedMembers(Store.Tx tx, string scope) => AuthorityStanding(tx, scope).Refused;
    internal static HashSet<string> AuthorityIgnoredTeams(Store.Tx tx, string scope) => AuthorityStanding(tx, scope).IgnoredTeams;
    internal static Dictionary<string, long> AuthoritySuspendedMembers(Store.Tx tx, string scope) => AuthorityStanding(tx, scope).Suspended;
    /// <summary>
    /// Replays the journal in revision order to find denied identities (returned as Refused), teams
    /// to ignore, and suspended identities with the revision that suspended them. The result is
    /// cached in tx.AuthorityRefusals, and each uncached replay increments AuthorityJournalScans.
    /// </summary>
    private static (HashSet<string> Refused, HashSet<string> IgnoredTeams, Dictionary<string, long> Suspended) AuthorityStanding(Store.Tx tx, string scope)
    {
        if (tx.AuthorityRefusals.TryGetValue(scope, out var retained)) return retained;
        var denied = new HashSet<string>(StringComparer.Ordinal);
        var ignored = new HashSet<string>(StringComparer.Ordinal);
        var refused = new HashSet<string>(StringComparer.Ordinal);
        var roles = new Dictionary<string, string>(StringComparer.Ordinal);
        // The stored scope owner starts with the owner role, so that owner's invitations can be
        // accepted before any checkpoint or membership change lists roles.
        if (tx.Get<Scope>("scope", scope) is { } owned) roles[owned.OwnerId] = "owner";
        var suspended = new Dictionary<string, long>(StringComparer.Ordinal);
        var invitations = new Dictionary<string, PendingInvite>(StringComparer.Ordinal);
        // Flags every pending invitation issued by or sent to the identity, so that a later accept
        // of it fails.
        void Invalidate(string identity)
        {
            foreach (var id in invitations.Keys.ToArray()) if (invitations[id].Issuer == identity || invitations[id].Recipient == identity) invitations[id] = invitations[id] with { Invalidated = true };
        }
        tx.AuthorityJournalScans++;
        foreach (var entry in tx.List<AuthorityEntry>("authority-entry", scope).OrderBy(e => e.Revision))
        {
            using var doc = Crypto.Claims(entry.Proof); var claims = doc.RootElement; var operation = Crypto.Text(claims, "op"); var issuer = Crypto.Text(claims, "iss"); var data = claims.GetProperty("data");
            if (operation == "organization.authority-checkpoint")
            {
                // A checkpoint replaces the whole role map. Denied identities, suspensions and
                // pending invitations replayed so far are kept.
                roles.Clear(); if (data.TryGetProperty("roles", out var checkpointRoles) && checkpointRoles.ValueKind == JsonValueKind.Array) foreach (var role in checkpointRoles.EnumerateArray()) roles[Crypto.Text(role, "identityId")] = Crypto.Text(role, "role"); continue;
            }
            // Statements from a denied issuer do not change standing. invitation.accept is exempt,
            // because accepting a valid invitation is how a denied identity regains standing.
            var standingAffecting = denied.Contains(issuer) && operation != "invitation.accept";
            // The local refused set holds teams already written by an issuer in good standing.
            // Example: denied D updates team T, so T is ignored; member M renames T and it stays
            // ignored; M deletes T and it moves to refused; a later update by D no longer marks it
            // ignored.
            if (operation == "organization.team.update" && data.TryGetProperty("id", out var teamId) && teamId.ValueKind == JsonValueKind.String)
            {
                var id = teamId.GetString()!; var deleted = data.TryGetProperty("deleted", out var markedDeleted) && markedDeleted.ValueKind == JsonValueKind.True;
                if (standingAffecting) { if (!refused.Contains(id)) ignored.Add(id); }
                else if (!ignored.Contains(id)) refused.Add(id);
                else if (deleted) { ignored.Remove(id); refused.Add(id); }
            }
            // Invitations from denied issuers are still recorded but flagged invalidated, so
            // accepting them cannot grant a role. A missing or non-integer expiry becomes -1,
            // which fails the expiry check once iat is 29 or more.
            if (operation == "invitation.create") { invitations[Crypto.Text(data, "id")] = new(issuer, Crypto.Text(data, "recipientId"), Crypto.Text(data, "role"), data.TryGetProperty("expires", out var expires) && expires.TryGetInt64(out var expiry) ? expiry : -1, standingAffecting); continue; }
            if (standingAffecting) continue;
            if (operation == "invitation.cancel") { invitations.Remove(Crypto.Text(data, "id")); continue; }
            if (operation == "invitation.accept")
            {
                // Only the named recipient can redeem an invitation. An unknown id or a different
                // issuer is skipped, and the invitation is not consumed.
                if (!invitations.TryGetValue(Crypto.Text(data, "id"), out var pending) || pending.Recipient != issuer) continue;
                invitations.Remove(Crypto.Text(data, "id"));
                var issuerRole = roles.GetValueOrDefault(pending.Issuer);
                // Acceptance requires all of the following: the invitation is not invalidated; it
                // expired no more than 30 seconds before the accept's iat; neither party is
                // suspended; the inviter holds owner or admin; and an admin role was offered by an
                // owner. Example: expires 1000 with iat 1025 passes (1000 > 995), but iat 1031
                // fails.
                if (!pending.Invalidated && pending.Expires > Crypto.Number(claims, "iat") - 30 && !suspended.ContainsKey(issuer) && !suspended.ContainsKey(pending.Issuer) && (issuerRole is "owner" or "admin") && (pending.Role != "admin" || issuerRole == "owner")) { denied.Remove(issuer); roles[issuer] = pending.Role; continue; }
                // A failed accept denies the accepter only if they have no role or were removed.
                // An existing member keeps their standing.
                if (!roles.TryGetValue(issuer, out var existingRole) || existingRole == "removed") denied.Add(issuer); continue;
            }
            // A membership change restores the target's standing and overwrites their role. A
            // removal also voids invitations they sent or received.
            if (operation == "membership.change") { var target = Crypto.Text(data, "identityId"); var role = Crypto.Text(data, "role"); denied.Remove(target); roles[target] = role; if (role == "removed") Invalidate(target); continue; }
            if (operation != "organization.member-security" || !data.TryGetProperty("suspended", out var suspension)) continue;
            var identity = Crypto.Text(data, "identityId");
            // A suspension records the revision at which it took effect. A false value lifts it,
            // and any other value is ignored.
            if (suspension.ValueKind == JsonValueKind.True) { suspended[identity] = entry.Revision; Invalidate(identity); }
            else if (suspension.ValueKind == JsonValueKind.False) suspended.Remove(identity);
        }
        // Later calls in the same transaction for this scope reuse the cached tuple instead of
        // replaying the journal.
        return tx.AuthorityRefusals[scope] = (denied, ignored, suspended);
    }
    /// <summary>
    /// Fails with 403 if the replayed journal denies the identity in an organization scope. A
    /// missing scope returns early, the same as a non-organization one.
    /// </summary>
    private static void RequireAuthorityStanding(Store.Tx tx, string identity, string scope, string operation)
    {
        // Standing materialization is an O(authority chain) cache, so signed self-service
        // and row-checked sharing acceleration must not load or scan scope authority state.
        if (Array.IndexOf(UnprivilegedJournalOperations, operation) >= 0 || tx.Get<Scope>("scope", scope)?.Kind != "organization") return;
        Require.That(!AuthorityRefusedMembers(tx, scope).Contains(identity), "member_refused_by_authority", 403);
    }
    /// <summary>
    /// A scope with no stored head counts as revision 0 with no head hash, meaning an empty
    /// journal.
    /// </summary>
    private static AuthorityHead Head(Store.Tx tx, string scope) => tx.Get<AuthorityHead>("authority-head", scope) ?? new(scope, 0, null);
    /// <summary>
    /// A stored legacy checkpoint wins, and once the journal has entries nothing is rebuilt.
    /// Otherwise statements, member verifications, a signed sharing policy and open containments
    /// are merged, deduplicated by proof and sorted ordinally, so the result is deterministic.
    /// </summary>
    private static AuthorityStatement[] LegacyAuthority(Store.Tx tx, string scope)
    {
        if (tx.Get<AuthorityLegacy>("authority-legacy", scope) is { } checkpoint) return checkpoint.Statements;
        if (Head(tx, scope).Revision > 0) return [];
        var values = tx.List<AuthorityStatement>("authority", scope);
        foreach (var m in tx.List<Member>("member", scope)) if (m.Verification is { } v) values.Add(new(Crypto.Hash(v.Proof), scope, v.Proof, v.Certificate));
        // The policy is added only when both its proof and its certificate are present.
        if (tx.Get<SharingPolicy>("sharing-policy", scope) is { Proof: { } p, Certificate: { } c } policy) values.Add(new(Crypto.Hash(p), scope, p, c));
        foreach (var x in LegacyContainments(tx, scope)) values.Add(x);
        return [.. values.DistinctBy(x => x.Proof).OrderBy(x => x.Proof, StringComparer.Ordinal)];
    }
    internal static IEnumerable<AuthorityStatement> LegacyContainments(Store.Tx tx, string scope)
    {
        // Only incidents that are not closed and that target a currently suspended member count.
        // With no suspended members, incidents are not read at all.
        var suspended = tx.List<Member>("member", scope).Where(m => m.Suspended).Select(m => m.IdentityId).ToHashSet(StringComparer.Ordinal);
        return suspended.Count == 0 ? [] : tx.List<SecurityIncident>("org-incident", scope).Where(i => i.Status != "closed" && suspended.Contains(i.IdentityId))
            .Select(i => new AuthorityStatement(Crypto.Hash(i.Proof), scope, i.Proof, i.Certificate));
    }
    /// <summary>
    /// Owners are the founder plus everyone reached through owner appointments made by existing
    /// owners. Example: founder F appoints A, A appoints B, and non-owner C appoints D; the result
    /// is {F, A, B}. Because a name is pushed only when first added to owners, cyclic appointments
    /// still terminate.
    /// </summary>
    internal static HashSet<string> LegacyOwners(AuthorityStatement[] legacy, string founder)
    {
        var epochs = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var claims in legacy.Select(x => Crypto.Peek(x.Proof))) if (Claim(claims, "op") == "membership.change" && Claim(claims, "iss") is { } issuer && claims.TryGetProperty("data", out var data) && Claim(data, "role") == "owner" && Claim(data, "identityId") is { } b) (epochs.TryGetValue(issuer, out var values) ? values : epochs[issuer] = []).Add(b);
        var owners = new HashSet<string>(StringComparer.Ordinal) { founder };
        var pending = new Stack<string>(new[] { founder });
        while (pending.TryPop(out var issuer)) if (epochs.TryGetValue(issuer, out var appointed)) foreach (var owner in appointed) if (owners.Add(owner)) pending.Push(owner);
        return owners;
    }
    /// <summary>
    /// Returns null when the value is not an object or the property is missing or not a string, so
    /// malformed claims are skipped instead of throwing.
    /// </summary>
    private static string? Claim(System.Text.Json.JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
    /// <summary>
    /// Only statements issued by an owner, which can include the founder, and aimed at the founder
    /// are counted. Either a removal or a suspension sets the matching flag.
    /// </summary>
    internal static (bool Revoked, bool Suspended) LegacyFounderSuccession(AuthorityStatement[] legacy, HashSet<string> owners, string founder)
    {
        bool revoked = false, suspended = false;
        foreach (var claims in legacy.Select(x => Crypto.Peek(x.Proof)))
        {
            if (Claim(claims, "iss") is not { } issuer || !owners.Contains(issuer) || !claims.TryGetProperty("data", out var data) || Claim(data, "identityId") != founder) continue;
            if (Claim(claims, "op") == "membership.change" && Claim(data, "role") == "removed") revoked = true;
            if (Claim(claims, "op") == "organization.member-security" && data.TryGetProperty("suspended", out var value) && value.ValueKind == JsonValueKind.True) suspended = true;
        }
        return (revoked, suspended);
    }
    /// <summary>
    /// Only the proofs are hashed, sorted ordinally, so the hash does not depend on input order or
    /// on the other statement fields.
    /// </summary>
    private static string LegacyHash(AuthorityStatement[] values) => Crypto.Hash(JsonSerializer.Serialize(values.Select(x => x.Proof).Order(StringComparer.Ordinal), Store.Json));
    /// <summary>
    /// Inactive members are listed as "removed" whatever their stored role. Sorting by identity
    /// keeps the output stable.
    /// </summary>
    private static AuthorityRole[] MigrationRoles(Store.Tx tx, string scope) => [.. tx.List<Member>("member", scope).Select(m => new AuthorityRole(m.IdentityId, m.Active ? m.Role : "removed")).OrderBy(m => m.IdentityId, StringComparer.Ordinal)];
    /// <summary>
    /// Non-organization scopes have no roots. A root's proof is its creation proof, or else the
    /// proof stored for revision id + ":1", and the root records that proof's issuer and hash.
    /// </summary>
    private static AuthorityRoot[] MigrationRoots(Store.Tx tx, string scope) => tx.Need<Scope>("scope", scope).Kind != "organization" ? [] : [.. tx.List<Resource>("resource", scope).Where(r => r.Kind == "group" && r.ParentId is null).OrderBy(r => r.Id, StringComparer.Ordinal).Select(r => { var proof = r.CreationProof ?? tx.Need<Resource>("revision", r.Id + ":1").Proof; return new AuthorityRoot(r.Id, Crypto.Text(Crypto.Peek(proof), "iss"), Crypto.Hash(proof)); })];
    /// <summary>
    /// Migration is required only while the journal is empty and there is legacy authority or at
    /// least one root group to carry over.
    /// </summary>
    private static bool MigrationRequired(Store.Tx tx, string scope) => Head(tx, scope).Revision == 0 && (LegacyAuthority(tx, scope).Length != 0 || MigrationRoots(tx, scope).Length != 0);
    /// <summary>
    /// A scope with no stored policy reports revision 0, not verified-only, and no proof.
    /// </summary>
    private static object MigrationPolicy(Store.Tx tx, string scope) { var policy = tx.Get<SharingPolicy>("sharing-policy", scope) ?? new(scope, false, 0, null, null); return new { policy.Revision, policy.VerifiedOnly, policy.Proof }; }
    /// <summary>
    /// The action must quote both the current head revision and the head hash. Example: head at
    /// revision 3 with hash H requires authorityRevision 3 and authorityPrevious H; an empty
    /// journal requires revision 0 and an explicit null. A missing or non-integer revision becomes
    /// -1, which always conflicts.
    /// </summary>
    private static void RequireAuthorityBase(Store.Tx tx, ActionProof a, string scope)
    {
        var head = Head(tx, scope); ValidateAuthorityProtocolMarker(a.Data);
        Require.That(!MigrationRequired(tx, scope), "authority_migration_required", 409);
        var revision = a.Data.TryGetProperty("authorityRevision", out var r) && r.ValueKind == JsonValueKind.Number && r.TryGetInt64(out var n) ? n : -1;
        var linked = a.Data.TryGetProperty("authorityPrevious", out var p) && (head.Head is null ? p.ValueKind == JsonValueKind.Null : p.ValueKind == JsonValueKind.String && p.GetString() == head.Head);
        Require.That(revision == head.Revision && linked, "authority_revision_conflict", 409);
    }
    /// <summary>
    /// Writes the entry at the head revision plus one and advances the head to match; no revision
    /// or link check happens here. Personal scopes must supply a link, and the head then hashes
    /// that link. Other scopes must not supply one, and the head hashes the signed statement.
    /// </summary>
    private static void AppendAuthority(Store.Tx tx, ActionProof a, string scope, string? authorityLink = null)
    {
        var head = Head(tx, scope); var personal = tx.Need<Scope>("scope", scope).Kind == "personal";
        Require.That(!personal || authorityLink is not null, "personal_authority_link_required", 409); Require.That(personal || authorityLink is null, "authority_link_forbidden", 403);
        RequireStatementCeiling(a, Crypto.Text(Crypto.Peek(a.Signed), "op"), authorityLink);
        // The entry is keyed by the action id and stored under the scope.
        tx.Put("authority-entry", a.Id, scope, new AuthorityEntry(a.Id, scope, head.Revision + 1, a.Signed, a.Device.Certificate, authorityLink));
        tx.Put("authority-head", scope, scope, new AuthorityHead(scope, head.Revision + 1, Crypto.Hash(personal ? authorityLink! : a.Signed)));
    }
    private static AuthorityGrantPin[] MigrationGrantPins(Store.Tx tx, string scope)
    {
        var journalIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var claims in tx.List<AuthorityEntry>("authority-entry", scope).Select(e => Crypto.Peek(e.Proof)))
        {
            var operation = Crypto.Text(claims, "op"); var data = claims.GetProperty("data");
            // An offer covers its own grant id. A root creation, whether a journaled write or a
            // checkpoint rootCreations item, covers the reserved "initial-" grant id for that
            // resource.
            if (operation == "grant.offer") journalIds.Add(Crypto.Text(data, "id"));
            else if (operation == "resource.write") journalIds.Add("initial-" + Crypto.Text(data, "id"));
            else if (operation == "organization.authority-checkpoint" && data.TryGetProperty("rootCreations", out var roots) && roots.ValueKind == JsonValueKind.Array) foreach (var root in roots.EnumerateArray()) journalIds.Add("initial-" + Crypto.Text(root, "id"));
        }
        // A grant is pinned only if it is a grant.offer, is not covered by the journal, is not a
        // reserved creator grant, and its signed data has no authorityRevision. Pins are sorted by
        // id.
        return [.. tx.List<Grant>("grant", scope).Where(g => { var claims = Crypto.Peek(g.Proof); return Crypto.Text(claims, "op") == "grant.offer" && !journalIds.Contains(g.Id) && !ReservedCreatorGrantId(g.Id) && !claims.GetProperty("data").TryGetProperty("authorityRevision", out _); })
            .OrderBy(g => g.Id, StringComparer.Ordinal).Select(g => new AuthorityGrantPin(g.Id, Crypto.Hash(g.Proof), g.State))];
    }
    /// <summary>
    /// Grant ids with the "initial-" prefix are reserved for creator grants and are excluded from
    /// migration pins.
    /// </summary>
    internal static bool ReservedCreatorGrantId(string id) => id.StartsWith("initial-", StringComparison.Ordinal);
    // A peer from the old binary cannot recovery-ship grants minted while the history
    // still had an empty authority journal, because it has no authority statement that can link
    // them. A pin is immutable: renewing access is new grant/resource authority, not a pin edit.
    // Only already-terminal grants accept a downstream pin. A grant that was non-terminal
    // at checkpoint can still be removed by a later user, counter-sign, expiry, or device
    // revocation; a lagging source must never turn that removal into a permanent rejection.
    public static string ExpectedMigrationPinState(AuthorityGrantPin current, AuthorityGrantPin? prior) =>
        current.State is "pending" or "accepted" && (prior is null || prior.ProofHash != current.ProofHash || prior.State is not ("pending" or "accepted")) ? "revoked" : current.State;
}
