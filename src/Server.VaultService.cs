/*
 * Implements part of a vault server: grant revocation, batched key rotation, per-identity backups,
 * device revocation and renewal, logout, identity profile updates, directory lookups, and helpers
 * that read signed proofs. Each write goes through Mutate with an operation name and a lambda that
 * receives a transaction `tx` and the signed authority `a`, whose `Id`, `Signed` and device
 * certificate are stored as proof references. Reads run inside `store.Run`. Revocation and
 * rotation are linked: revoking flags the affected resources with `RotationRequired`, and rotation
 * re-offers every still-valid grant on the rotated resources as a new pending envelope.
 */
namespace PasswordVault.Server;
using System.Globalization;
using System.Text;
using System.Text.Json;
public sealed partial class VaultService
{
    /// <summary>
    /// Revokes a grant together with every grant re-shared from it, then marks every live resource
    /// under the granted resource as needing key rotation. A missing MFA code is passed on as an
    /// empty string.
    /// </summary>
    public object RevokeGrant(Session s, SignedRequest req, string? code = null) => Mutate(s, req, "grant.revoke", (tx, a) =>
    {
        IdData d = Data<IdData>(a); Grant g = tx.Need<Grant>("grant", d.Id); Resource resource = tx.Need<Resource>("resource", g.ResourceId);
        // Only pending or accepted grants can be revoked, so revoking a grant twice fails with
        // 409.
        Require.That(g.State is "pending" or "accepted", "invalid_grant_state", 409);
        // The caller must be the grant's sender or hold owner rights on the resource.
        Require.That(g.SenderId == s.IdentityId || Rights(tx, s.IdentityId, resource).Contains("owner"), "owner_or_issuer_required", 403);
        if (g.Rights.Contains("recovery")) auth.AdministrativeMfa(tx, s.IdentityId, code ?? "");
        // Rejects the revocation while the recipient is still custodian of any live resource that
        // inherits from the granted resource; custody has to be moved first.
        Require.That(!tx.List<Resource>("resource", g.ScopeId).Any(resource => !resource.Deleted && Custodian(tx, resource) == g.RecipientId && InheritsFrom(tx, resource, g.ResourceId)), "rotation_custodian_transfer_required", 409);
        // Removing an accepted owner grant requires some other user to still hold owner rights, so
        // the resource never loses its last owner.
        if (g.Rights.Contains("owner") && g.State == "accepted") { var owners = tx.List<User>("user").Where(u => u.Id != g.RecipientId); Require.That(owners.Any(u => Rights(tx, u.Id, resource).Contains("owner")), "last_resource_custodian", 409); }
        // The affected set is computed before any grant changes, so the rights being revoked do
        // not alter which resources get flagged.
        HashSet<string> affected = tx.List<Resource>("resource", g.ScopeId).Where(x => !x.Deleted && InheritsFrom(tx, x, g.ResourceId)).Select(x => x.Id).ToHashSet();
        List<Grant> grants = tx.List<Grant>("grant", g.ScopeId); HashSet<string> removed = [g.Id];
        // Repeats passes until nothing new is added, so the result does not depend on list order.
        // Example: if B's parent is A and A's parent is g, and B is listed before A, the first
        // pass adds only A and the second pass adds B.
        bool changed; do { changed = false; foreach (Grant other in grants) if (other.ParentGrantId != null && removed.Contains(other.ParentGrantId) && removed.Add(other.Id)) changed = true; } while (changed);
        RequireRevocationCustodyPreserved(tx, g.ScopeId, grants.Where(item => removed.Contains(item.Id)));
        // Each removed grant records this request's authority id as its revocation reference, and
        // its recipient is sent an access event carrying the proof and certificate.
        foreach (Grant x in grants.Where(x => removed.Contains(x.Id))) { tx.Put("grant", x.Id, x.ScopeId, x with { State = "revoked", RevocationProof = null, RevocationCertificate = null, RevocationProofRef = a.Id }); tx.Emit(x.ScopeId, "access", x.ResourceId, x.RecipientId, new { resourceId = x.ResourceId, grantId = x.Id, state = "revoked", proof = a.Signed, certificate = a.Device.Certificate }); }
        // The revocation statement is stored under the same id the grants reference, so each grant
        // can resolve its proof.
        tx.Put("revocation", a.Id, g.ScopeId, new AuthorityStatement(a.Id, g.ScopeId, a.Signed, a.Device.Certificate));
        foreach (Resource x in tx.List<Resource>("resource", g.ScopeId).Where(x => !x.Deleted && affected.Contains(x.Id))) tx.Put("resource", x.Id, x.ScopeId, x with { RotationRequired = true });
        return new { revoked = removed, rotationRequired = true };
    });
    /// <summary>
    /// Walks the re-share chain upward. `seen` stops cycles, because a grant met twice fails
    /// `seen.Add` and makes the whole chain non-renewable.
    /// </summary>
    private bool GrantRenewable(Store.Tx tx, Grant grant, HashSet<string> seen)
    {
        if (grant.State is not ("accepted" or "pending") || !GovernanceGrantActive(tx, grant) || !seen.Add(grant.Id)) return false;
        Scope scope = tx.Need<Scope>("scope", grant.ScopeId);
        // In organization scopes the recipient must still be a member.
        if (scope.Kind == "organization" && !Membership(tx, grant.RecipientId, scope)) return false;
        Resource resource = tx.Need<Resource>("resource", grant.ResourceId);
        if (grant.ParentGrantId == null) return true;
        Grant? parent = tx.Get<Grant>("grant", grant.ParentGrantId);
        // A child grant stays valid only if its sender is the parent's recipient, the parent
        // carries share or owner rights, the parent's supporting rights cover every right of the
        // child, and the parent is itself renewable.
        return parent != null && parent.RecipientId == grant.SenderId && (parent.Rights.Contains("share") || parent.Rights.Contains("owner")) && SupportingRights(tx, parent, resource).IsSupersetOf(grant.Rights) && GrantRenewable(tx, parent, seen);
    }
    public object Rotate(Session s, SignedRequest req) => Mutate<object>(s, req, "keys.rotate", (tx, a) =>
    {
        // A batch holds 1 to 200 resources.
        RotationData d = Data<RotationData>(a); Require.That(d.Resources.Length is > 0 and <= 200, "invalid_rotation_batch", 400);
        // Duplicate ids shrink the set, so the count comparison detects them.
        HashSet<string> ids = d.Resources.Select(r => r.Id).ToHashSet(); Require.That(ids.Count == d.Resources.Length, "duplicate_resource", 400);
        // The first entry's scope is used for access and capacity checks; the later cross-scope
        // check rejects batches that mix scopes.
        string scope = d.Resources[0].ScopeId;
        Auth.Access(tx, s, scope); NeedScope(tx, s.IdentityId, scope);
        // The bootstrap path applies only to active, unsuspended organization owners or admins.
        bool organizationBootstrap = tx.Need<Scope>("scope", scope).Kind == "organization" && tx.Get<Member>("member", scope + ":" + s.IdentityId) is { Active: true, Suspended: false, Role: "owner" or "admin" };
        // Reserved security capacity is used only when no share is involved and every resource is
        // already flagged `RotationRequired`; every other rotation consumes ordinary capacity.
        if (organizationBootstrap && d.ShareId == null && d.Resources.All(r => tx.Get<Resource>("resource", r.Id) is { RotationRequired: true })) tx.ReserveSecurityCapacity();
        else tx.RequireOrdinaryCapacity();
        Require.That(d.Resources.All(r => r.ScopeId == scope && !r.Deleted), "cross_scope_rotation", 400);
        Dictionary<string, (int Epoch, long Revision)> floors = RequireJournalEpochFloor(tx, scope, d.Resources);
        PrepareSharingRotation(tx, s, d, scope);
        // Custody transfers are allowed only in organization scopes, and each transfer must name a
        // resource in this batch.
        Require.That(d.CustodyTransfers?.Count is null or 0 || tx.Need<Scope>("scope", scope).Kind == "organization", "organization_custody_transfer_required", 403);
        Require.That((d.CustodyTransfers ?? new()).Keys.All(ids.Contains), "invalid_custody_transfer", 409);
        ValidateRotationCustody(tx, s, a, d);
        // Recipients are the grants on rotated resources that either carry an offer or face a
        // custody transfer, and that are active, or pending and still renewable.
        Grant[] recipients = tx.List<Grant>("grant", scope).Where(g => ids.Contains(g.ResourceId) && (g.Offer != "" || (d.CustodyTransfers?.ContainsKey(g.ResourceId) ?? false)) && (GrantActive(tx, g, []) || (g.State == "pending" && GrantRenewable(tx, g, [])))).ToArray();
        // The envelope count must equal the recipient count and every recipient must have an
        // envelope, so extra or missing envelopes are both rejected.
        Dictionary<string, string> envelopes = d.Envelopes ?? []; Require.That(envelopes.Count == recipients.Length && recipients.All(g => envelopes.ContainsKey(g.Id)), "incomplete_recipient_envelopes", 409);
        Dictionary<string, RotationRecipientData>? recipientIntents = d.GrantRecipients; Require.That(recipientIntents != null && recipientIntents.Count == envelopes.Count && recipients.All(grant => recipientIntents.ContainsKey(grant.Id)), "incomplete_rotation_recipients", 409);
        // The signed intent must match the grant exactly. Rights are compared against the grant's
        // rights in ordinal order, so the client must send them sorted.
        foreach (Grant recipient in recipients) { RotationRecipientData intent = recipientIntents![recipient.Id]; Require.That(intent.RecipientId == recipient.RecipientId && intent.ResourceId == recipient.ResourceId && intent.Rights.SequenceEqual(recipient.Rights.Order(StringComparer.Ordinal)) && intent.ExpiresAt == recipient.ExpiresAt && intent.TeamId == recipient.TeamId && intent.TeamRevision == recipient.TeamRevision, "rotation_recipient_mismatch", 409); }
        // Every envelope is passed through `Cipher` before anything is saved.
        foreach (string ct in envelopes.Values) Cipher(ct);
        var saved = d.Resources.Select(r => Save(tx, s, a, r, true, floors)).ToArray();
        if (d.CustodyTransfers?.Count > 0) tx.Put("org-custody-transfer", a.Id, scope, new AuthorityStatement(a.Id, scope, a.Signed, a.Device.Certificate));
        foreach (Grant g in recipients)
        {
            // Resource ids are unique, so `Single` always finds exactly one matching batch entry.
            int epoch = d.Resources.Single(r => r.Id == g.ResourceId).Epoch;
            // The replacement clears the earlier acceptance and returns the grant to pending, so
            // the recipient must accept the new envelope.
            Grant replacement = g with { Offer = envelopes[g.Id], Epoch = epoch, RotationProof = null, RotationProofRef = a.Id, AcceptedEnvelope = null, AcceptanceProof = null, State = "pending" };
            tx.Put("grant", g.Id, g.ScopeId, replacement);
            tx.Emit(g.ScopeId, "grant", g.Id, g.RecipientId, replacement);
        }
        // Estimates response size from 1024 bytes plus each item's serialized length. Once it
        // passes 8 MiB (8,388,608 bytes) only ids and revisions are returned. Example: three 3 MiB
        // items pass the limit on the third.
        long total = 1024; foreach (object item in saved) { total += JsonSerializer.SerializeToUtf8Bytes(item, Store.Json).Length; if (total > 8 * 1024 * 1024) return new { rotated = saved.Cast<Resource>().Select(r => new { r.Id, r.Revision }).ToArray() }; }
        return new { rotated = saved };
    });
    public object PutBackup(Session s, SignedRequest req) => Mutate(s, req, "backup.write", (tx, a) =>
    {
        // Backups are keyed by identity, and the ciphertext is checked before the revision check.
        BackupData d = Data<BackupData>(a); Cipher(d.Ciphertext); Backup? old = tx.Get<Backup>("backup", s.IdentityId);
        // Optimistic concurrency: the first backup must send `BaseRevision` 0 and is stored as
        // revision 1.
        Require.That((old?.Revision ?? 0) == d.BaseRevision, "revision_conflict", 409);
        Backup b = new(s.IdentityId, d.Ciphertext, d.BaseRevision + 1, a.Signed); tx.Put("backup", s.IdentityId, s.IdentityId, b); return b;
    });
    public object GetBackup(Session s) { Auth.Control(s); return store.Run(tx => tx.Need<Backup>("backup", s.IdentityId)); }
    public object Devices(Session s) { Auth.Control(s); return store.Run(tx => tx.List<Device>("device", s.IdentityId)); }
    /// <summary>
    /// Device keys combine identity and device id, so callers can only revoke their own devices.
    /// Every session opened on that device is deleted as well.
    /// </summary>
    public object RevokeDevice(Session s, SignedRequest req) => Mutate(s, req, "device.revoke", (tx, a) => { IdData d = Data<IdData>(a); Device x = tx.Need<Device>("device", s.IdentityId + ":" + d.Id); tx.Put("device", s.IdentityId + ":" + d.Id, s.IdentityId, x with { Revoked = true }); foreach (Session other in tx.List<Session>("session", s.IdentityId).Where(x => x.DeviceId == d.Id)) tx.Remove("session", other.Id); return new { ok = true }; });
    public object RenewDevice(Session s, SignedRequest req) => Mutate(s, req, "device.renew", (tx, a) =>
    {
        Certificate cert = auth.Certificate(Data<DeviceRenewalData>(a).Certificate, true); Device old = tx.Need<Device>("device", s.IdentityId + ":" + s.DeviceId);
        // Only a current, unrevoked device can renew, and the new certificate must be bound to the
        // same identity, device and organization.
        Require.That(!old.Revoked && old.Expires > Crypto.Now, "device_revoked_or_expired", 401); Require.That(cert.IdentityId == s.IdentityId && cert.DeviceId == s.DeviceId && cert.OrganizationId == old.OrganizationId, "wrong_device_binding", 403);
        Require.That(cert.RootKey == tx.Need<User>("user", s.IdentityId).RootKey, "wrong_identity", 403); Require.That(cert.AuthKey == old.AuthKey && cert.ContentKey == old.ContentKey, "device_keys_immutable", 409);
        // An equal `iat` ties the new certificate to the original issuance instead of a newly
        // issued device.
        Require.That(Crypto.Number(Crypto.Peek(cert.Signed), "iat") == Crypto.Number(Crypto.Peek(old.Certificate), "iat"), "device_certificate_lineage_required", 409);
        // Renewal must push the expiry later; equal or earlier expiries fail.
        Require.That(cert.Expires > old.Expires, "device_certificate_not_extended", 409);
        tx.Put("device", s.IdentityId + ":" + s.DeviceId, s.IdentityId, old with { Certificate = cert.Signed, Expires = cert.Expires });
        return new { id = s.DeviceId, cert.Expires, ok = true };
    });
    public object Logout(Session s, SignedRequest req) => Mutate(s, req, "session.logout", (tx, a) => { tx.Remove("session", s.Id); return new { ok = true }; });
    public object UpdateIdentityProfile(Session s, SignedRequest req) => Mutate(s, req, "identity.profile", (tx, a) =>
    {
        IdentityProfileData data = Data<IdentityProfileData>(a);
        User identity = tx.Need<User>("user", s.IdentityId);
        // The statement must verify under the identity's root key with the expected token type.
        JsonElement statement = Crypto.Verify(data.Statement, identity.RootKey, "pv-identity+jwt");
        Require.That(Crypto.Text(statement, "sub") == s.IdentityId && Crypto.Text(statement, "aud") == "passwordvault:identity:v1", "wrong_identity_profile", 403);
        string key = Crypto.Text(statement, "sharingKey"); byte[] rawKey = Crypto.DecodeKey(key);
        // The sharing key must decode to 32 bytes that are not all zero.
        Require.That(rawKey.Length == 32 && rawKey.Any(x => x != 0), "invalid_sharing_key", 400);
        IdentityProfile? old = tx.Get<IdentityProfile>("profile", s.IdentityId);
        // Versions rise by exactly one, starting at 1 when no profile exists.
        long version = Crypto.Number(statement, "version"); Require.That(version == (old?.Version ?? 0) + 1, "revision_conflict", 409);
        IdentityProfile profile = new(s.IdentityId, key, version, data.Statement);
        tx.Put("profile", s.IdentityId, s.IdentityId, profile); return profile;
    });
    /// <summary>
    /// Reads the protocol from the epoch's first proof, or from the resource's own proof if none is
    /// found. A rotation proof without a `grantRecipients` object counts as protocol 1, as does any
    /// proof lacking an integer `accessProtocol`.
    /// </summary>
    private static int CurrentAccessProtocol(Store.Tx tx, Resource resource)
    {
        string proof = WithEpochProof(tx, resource).EpochProof ?? resource.Proof;
        JsonElement data = Crypto.Peek(proof).GetProperty("data");
        if (Crypto.Text(Crypto.Peek(proof), "op") == "keys.rotate" && (!data.TryGetProperty("grantRecipients", out JsonElement recipients) || recipients.ValueKind != JsonValueKind.Object)) return 1;
        return data.TryGetProperty("accessProtocol", out JsonElement protocol) && protocol.ValueKind == JsonValueKind.Number && protocol.TryGetInt32(out int n) ? n : 1;
    }
    /// <summary>
    /// Fills in the proof of the lowest revision in the resource's current epoch. The resource is
    /// returned unchanged if it already has one or if no revision matches.
    /// </summary>
    private static Resource WithEpochProof(Store.Tx tx, Resource r)
    {
        if (r.EpochProof != null) return r;
        Resource? candidate = tx.List<Resource>("revision", r.Id).Where(x => x.Epoch == r.Epoch).OrderBy(x => x.Revision).FirstOrDefault();
        return candidate is null ? r : r with { EpochProof = candidate.Proof, EpochCertificate = candidate.Certificate };
    }
    /// <summary>
    /// Uses the explicit custodian first; otherwise an unrestricted child inherits its parent's
    /// custodian. A root or restricted resource falls back to the issuer of its revision 1 proof.
    /// </summary>
    private static string Custodian(Store.Tx tx, Resource r) => r.CustodianId ??
        (r.ParentId != null && !r.Restricted ? Custodian(tx, tx.Need<Resource>("resource", r.ParentId)) : Crypto.Text(Crypto.Peek(tx.Need<Resource>("revision", r.Id + ":1").Proof), "iss"));
    /// <summary>
    /// Adds the resource ids named by a signed payload for three operations; other operations add
    /// nothing.
    /// </summary>
    private static void AddProofResources(string? signed, HashSet<string> ids)
    {
        if (signed == null) return;
        JsonElement p = Crypto.Peek(signed);
        string op = Crypto.Text(p, "op");
        JsonElement data = p.GetProperty("data");
        switch (op)
        {
            case "keys.rotate":
                foreach (JsonElement r in data.GetProperty("resources").EnumerateArray()) ids.Add(Crypto.Text(r, "id"));
                break;
            case "resource.write":
                ids.Add(Crypto.Text(data, "id"));
                break;
            case "grant.offer":
                ids.Add(Crypto.Text(data, "resourceId"));
                break;
        }
    }
    /// <summary>
    /// Collects every resource id referenced by the given entries or their proofs, deduplicated and
    /// returned in ordinal order.
    /// </summary>
    private static string[] AuthorizationReadResources(Store.Tx tx, IEnumerable<(string Category, object Value)> entries)
    {
        HashSet<string> ids = [];
        foreach ((string category, object value) in entries)
        {
            switch (value)
            {
                case Grant grant:
                    ids.Add(grant.ResourceId);
                    AddProofResources(GrantRotationProof(tx, grant), ids);
                    break;
                case AuthorityEntry entry:
                    AddProofResources(entry.Proof, ids);
                    break;
                case AuthorityStatement statement:
                    AddProofResources(statement.Proof, ids);
                    break;
                case RecoveryCustody custody:
                    ids.Add(custody.ResourceId);
                    AddProofResources(GrantRotationProof(tx, custody.Grant), ids);
                    break;
                default:
                    // Entries in the "creations" category are serialized so that a string `proof`
                    // property can be read.
                    if (category == "creations")
                    {
                        JsonElement entry = JsonSerializer.SerializeToElement(value, Store.Json);
                        if (entry.TryGetProperty("proof", out JsonElement proof) && proof.ValueKind == JsonValueKind.String) AddProofResources(proof.GetString(), ids);
                    }
                    break;
            }
        }
        return [.. ids.Order(StringComparer.Ordinal)];
    }
    private static long? ProofIssuedAt(string? proof) => proof != null && Crypto.Peek(proof).TryGetProperty("iat", out JsonElement issuedAt) && issuedAt.TryGetInt64(out long iat) ? iat : null;
    /// <summary>
    /// Access ends at the revocation proof's `iat` for revoked grants and at the expiry for live
    /// ones; any other state yields null.
    /// </summary>
    private static long? GrantAccessEndedAt(Store.Tx tx, Grant g) => g.State switch
    {
        "revoked" => ProofIssuedAt(GrantRevocationProof(tx, g)),
        "pending" or "accepted" => g.ExpiresAt,
        _ => null
    };
    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`. Example: access ending at 1000 stays disclosable while
    /// `Crypto.Now` is below 1000 plus the window.
    /// </summary>
    private bool RecipientAuthorizationWindow(Store.Tx tx, Grant g) =>
        g.State == "pending" && GovernanceGrantActive(tx, g) || GrantAccessEndedAt(tx, g) is { } ended && ended + EndedAccessDisclosureWindow > Crypto.Now;
    /// <summary>
    /// Looks up the accepting device by the proof's `iss` and `sub`. The result is null when there
    /// is no acceptance proof or no such device.
    /// </summary>
    private static string? AcceptanceCertificate(Store.Tx tx, Grant grant) =>
        grant.AcceptanceProof == null ? null : (tx.Get<Device>("device", Crypto.Text(Crypto.Peek(grant.AcceptanceProof), "iss") + ":" +
            Crypto.Text(Crypto.Peek(grant.AcceptanceProof), "sub")))?.Certificate;
    /// <summary>
    /// Gathers the scopes an identity belongs to through memberships, grants and invitations, plus
    /// its personal scope.
    /// </summary>
    private static HashSet<string> ContextScopes(Store.Tx tx, string identity)
    {
        HashSet<string> scopes = new(tx.IndexedScopes("member-identity", identity), StringComparer.Ordinal);
        scopes.UnionWith(tx.IndexedScopes("grant-identity", identity));
        scopes.UnionWith(tx.IndexedScopes("invite-recipient", identity));
        scopes.Add("personal-" + identity);
        return scopes;
    }
    public object Directory(Session s, string identity) => store.Run(tx =>
    {
        User user = tx.Need<User>("user", identity);
        // Two identities are related if they are the same or share any context scope.
        bool related = identity == s.IdentityId || ContextScopes(tx, identity).Overlaps(ContextScopes(tx, s.IdentityId));
        return new
        {
            user.Id, user.RootKey, user.DisplayName, profile = tx.Get<IdentityProfile>("profile", identity),
            devices = tx.List<Device>("device", identity).Where(d => related && (d.OrganizationId == null || d.OrganizationId == s.OrganizationId)).Select(d => new { d.Id, d.Certificate, d.Revoked })
        };
    });
    private static readonly string[] UnprivilegedJournalOperations = ["invitation.accept", "grant.offer", "grant.revoke", "keys.rotation-fence", "resource.write"];
    private static readonly string[] GovernanceOperations = [
        "organization.team.update", "organization.template.update",
        "organization.security-policy", "organization.review.start", "organization.review.attest",
        "organization.review.close", "organization.approval.propose", "organization.approval.decide"
    ];
    private static readonly string[] RecordRights = ["read", "write", "delete", "share", "owner"];
    /// <summary>
    /// Group rights are the record rights plus three record-management rights.
    /// </summary>
    private static readonly string[] GroupRights = ["read", "write", "delete", "share", "owner", "addrecord", "deleterecord", "editrecord"];
    internal static string Json(string text)
    {
        StringBuilder output = new("\"");
        foreach (char ch in text)
            _ = ch switch { '"' => output.Append("\\\""), '\\' => output.Append("\\\\"), '\n' => output.Append("\\n"), '\r' => output.Append("\\r"), '\t' => output.Append("\\t"), '\b' => output.Append("\\b"), '\f' => output.Append("\\f"),
                < ' ' => output.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture)), _ => output.Append(ch) };
        return output.Append('"').ToString();
    }
    /// <summary>
    /// Returns false when either argument is null.
    /// </summary>
    private static bool ResolvableRevocationRef(IReadOnlySet<string>? resolvable, string? reference) => reference != null && resolvable != null && resolvable.Contains(reference);
}
