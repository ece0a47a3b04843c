/*
 * Implements the invitation, resource and grant endpoints of the vault service over one shared
 * store. Each change runs through Mutate with an operation name and a callback that gets the
 * transaction and the signed action proof, then stores records under keys such as "invite",
 * "resource", "revision" and "grant". Each read runs inside store.Run. Reads in the caller's
 * organization scope are recorded with ObserveOrganization. Write and the rotation path both store
 * resources through Save, and SupportingRights resolves which rights a grant gives on a resource
 * by walking its parent chain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PasswordVault.Server;

public sealed partial class VaultService
{
	/// <summary>
	/// The code argument is passed to AdministrativeMfa only for admin invites; member invites
	/// ignore it.
	/// </summary>
	public object CreateInvite(Session s, SignedRequest req, string? code = null) => Mutate(s, req, "invitation.create", (tx, a) =>
	{
		var d = Data<InviteData>(a); Require.Id(d.Id); Require.Id(d.RecipientId); Admin(tx, s.IdentityId, d.ScopeId, false);
		Require.That(d.Role is "member" or "admin", "invalid_role", 400);
		// Admin invites check the sender again with the flag set to true and also require the
		// administrative MFA code, where an empty string stands in for a missing code.
		if (d.Role == "admin") { Admin(tx, s.IdentityId, d.ScopeId, true); auth.AdministrativeMfa(tx, s.IdentityId, code ?? ""); }
		// The expiry must lie in the future and no more than 7*24*3600+30 = 604,830 past
		// Crypto.Now, and the token hash must decode to exactly 32 bytes.
		Require.That(d.Expires > Crypto.Now && d.Expires <= Crypto.Now + 7 * 24 * 3600 + 30 && Crypto.Decode(d.TokenHash).Length == 32, "invalid_invitation", 400);
		// Both the invite id and the token hash must be unused, so one token hash can never
		// resolve to two invites.
		Require.That(tx.Get<Invite>("invite", d.Id) is null && tx.Lookup<Invite>("invite-token", d.TokenHash) is null, "id_exists", 409);
		// A recipient may hold only one live invite per scope; consumed or expired ones do not
		// block a new one.
		Require.That(!tx.List<Invite>("invite", d.ScopeId).Any(i => i.RecipientId == d.RecipientId && !i.Consumed && i.Expires > Crypto.Now), "invitation_already_pending", 409);
		OrganizationNames.Ensure(tx, d.ScopeId);
		var member = tx.Get<Member>("member", $"{d.ScopeId}:{d.RecipientId}");
		// A former member whose record is inactive may be invited again, and their stored username
		// and display name act as fallbacks below.
		Require.That(member is null || !member.Active, "already_member", 409);
		// The username comes from the request, else the old membership, and is then allocated
		// within the scope.
		var username = OrganizationNames.AllocateUsername(tx, d.ScopeId, d.RecipientId, d.Username ?? member?.Username);
		// The display name falls back from the request, to the old membership, to the recipient's
		// user record; when all three are null no display name is allocated.
		string? display = d.DisplayName ?? member?.DisplayName ?? tx.Get<User>("user", d.RecipientId)?.DisplayName;
		display = display is not null ? OrganizationNames.AllocateDisplay(tx, d.ScopeId, display, d.RecipientId) : null;
		var invite = new Invite(d.Id, d.ScopeId, s.IdentityId, d.RecipientId, d.Role, d.TokenHash, d.Expires, a.Signed, false, username, display);
		tx.Put("invite", invite.Id, invite.ScopeId, invite);
		// The signed request is kept as an authority statement, so InvitationCertificate can later
		// find its certificate.
		tx.Put("authority", a.Id, d.ScopeId, new AuthorityStatement(a.Id, d.ScopeId, a.Signed, a.Device.Certificate));
		return invite;
	});
	/// <summary>
	/// Lists the caller's pending, unexpired invites. Each is turned into a JSON property map and
	/// gains the scope's authority revision, authority head and the certificate of its proof.
	/// </summary>
	public object Invitations(Session s) { Auth.Control(s); return store.Run(tx => tx.LookupAll<Invite>("invite-recipient", s.IdentityId).Where(i => !i.Consumed && i.Expires > Crypto.Now).Select(i => { var d = JsonSerializer.SerializeToElement(i, Store.Json).EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value); var authority = Head(tx, i.ScopeId); d["authorityRevision"] = authority.Revision; d["authorityHead"] = authority.Head; d["certificate"] = InvitationCertificate(tx, i.Proof); return d; }).ToArray()); }
	private static string? InvitationCertificate(Store.Tx tx, string proof) {
		// The lookup key joins the proof's iss, sub and jti claims with colons; the authority
		// journal entry is preferred over the plain authority statement.
		var element = Crypto.Peek(proof); var key = Crypto.Text(element, "iss") + ":" + Crypto.Text(element, "sub") + ":" + Crypto.Text(element, "jti");
		return tx.Get<AuthorityEntry>("authority-entry", key)?.Certificate ?? tx.Get<AuthorityStatement>("authority", key)?.Certificate; }
	public object AcceptInvite(Session s, SignedRequest req) => Mutate(s, req, "invitation.accept", (tx, a) =>
	{
		var d = Data<IdData>(a); var invite = tx.Need<Invite>("invite", d.Id);
		// The scopeId in the signed data must name the invite's own scope, so a signature made for
		// one organization cannot accept an invite into another.
		Require.That(Crypto.Text(a.Data, "scopeId") == invite.ScopeId, "wrong_invitation_scope", 403);
		// Besides being unconsumed and unexpired now, the invite must also expire after the
		// request's iat claim, so a request signed after expiry is refused.
		Require.That(invite.RecipientId == s.IdentityId && !invite.Consumed && invite.Expires > Crypto.Now && invite.Expires > Crypto.Number(Crypto.Peek(a.Signed), "iat"), "invalid_invitation", 403);
		// The sender's authority is checked again at acceptance, with the flag true for admin
		// invites, so an invite fails if its sender has since lost that standing.
		Admin(tx, invite.SenderId, invite.ScopeId, invite.Role == "admin"); Auth.Join(tx, invite, s.IdentityId); return new { accepted = true, organizationId = invite.ScopeId };
	});
	public object CancelInvite(Session s, SignedRequest req) => Mutate(s, req, "invitation.cancel", (tx, a) =>
	{
		var d = Data<IdData>(a); var invite = tx.Need<Invite>("invite", d.Id); Admin(tx, s.IdentityId, invite.ScopeId, false);
		Require.That(Crypto.Text(a.Data, "scopeId") == invite.ScopeId, "wrong_invitation_scope", 403);
		// Cancelling reuses the Consumed flag, which also makes the acceptance check refuse the
		// invite.
		Require.That(!invite.Consumed, "invalid_invitation", 409);
		tx.Put("invite", invite.Id, invite.ScopeId, invite with { Consumed = true }); return new { cancelled = true };
	});
	/// <summary>
	/// Returns one page of readable resources in ordinal id order, starting after the given cursor.
	/// </summary>
	public object Resources(Session s, string scope, string? after = "", int limit = 40) => store.Run(tx =>
	{
		Auth.Access(tx, s, scope); NeedScope(tx, s.IdentityId, scope); Require.That(limit is > 0 and <= 100, "invalid_limit", 400);
		var output = new List<object>(); var visibleIds = new List<string>(); long bytes = 0; var cursor = after; var more = false;
		// A null cursor compares below every id, so it behaves like the default empty string and
		// starts from the first resource.
		foreach (var resource in tx.List<Resource>("resource", scope).OrderBy(r => r.Id, StringComparer.Ordinal).Where(r => StringComparer.Ordinal.Compare(r.Id, after) > 0))
		{
			var rights = Rights(tx, s.IdentityId, resource);
			// Deleted resources are skipped, and so are those the caller can neither read nor
			// reach through RotationRead; skipped resources still move the cursor on.
			if (!resource.Deleted && (rights.Contains("read") || RotationRead(tx, s.IdentityId, resource)))
			{
				var entry = new { resource = DisclosedResource(tx, s, WithEpochProof(tx, resource)), rights };
				var encoded = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(entry, Store.Json).Length;
				// The first entry is always taken, even if it alone exceeds 6 MiB, so a page is
				// never empty while a readable resource remains. Later entries stop at limit items
				// or 6*1024*1024 bytes of serialized output.
				if (output.Count > 0 && (output.Count >= limit || bytes + encoded > 6 * 1024 * 1024L)) { more = true; break; }
				output.Add(entry); visibleIds.Add(resource.Id); bytes += encoded;
			}
			// On a break this line is not reached, so the cursor stays on the last resource
			// handled and the next page starts with the one that did not fit.
			cursor = resource.Id;
		}
		// Only a non-empty page in the session's own organization is recorded, together with the
		// final cursor and the ids shown.
		if (output.Count > 0 && s.OrganizationId == scope) ObserveOrganization(tx, scope, s.IdentityId, s.DeviceId, "resource.page-authorized", cursor, visibleIds.ToArray());
		return new { resources = output, after = cursor, moreAvailable = more };
	});
	public object Resource(Session s, string id) => store.Run(tx => { var resource = NeedResource(tx, s.IdentityId, id, "read"); Auth.Access(tx, s, resource.ScopeId); if (s.OrganizationId == resource.ScopeId) ObserveOrganization(tx, resource.ScopeId, s.IdentityId, s.DeviceId, "resource.read-authorized", resource.Id); return new { resource = DisclosedResource(tx, s, WithEpochProof(tx, resource)), rights = Rights(tx, s.IdentityId, resource) }; });
	public object Revision(Session s, string id, long revision) => store.Run(tx =>
	{
		var current = NeedResource(tx, s.IdentityId, id, "read"); Auth.Access(tx, s, current.ScopeId);
		// A revision missing from stored history may be rebuilt from a key rotation journal entry;
		// 404 only when both sources fail.
		var r = tx.Get<Resource>("revision", $"{id}:{revision}") ?? JournalRotationRevision(tx, current, revision) ?? throw new ApiError(404, "not_found");
		// Read rights alone are not enough: the caller must also be the key custodian or the
		// issuer of that revision's proof.
		Require.That(Rights(tx, s.IdentityId, current).Contains("read") && (Custodian(tx, current) == s.IdentityId || Crypto.Text(Crypto.Peek(r.Proof), "iss") == s.IdentityId), "history_requires_key_custodian", 403);
		if (s.OrganizationId == current.ScopeId) ObserveOrganization(tx, current.ScopeId, s.IdentityId, s.DeviceId, "resource.history-authorized", current.Id);
		return new { resource = DisclosedResource(tx, s, WithEpochProof(tx, r)), rights = Rights(tx, s.IdentityId, current) };
	});
	/// <summary>
	/// Rebuilds a trimmed revision from the scope's authority journal: revision N is the rotation
	/// item for this resource whose base revision was N-1. The rotation proof and certificate serve
	/// as both revision proof and epoch proof, while the creation proof comes from the current
	/// resource.
	/// </summary>
	private static Resource? JournalRotationRevision(Store.Tx tx, Resource current, long revision) {
		foreach (var entry in tx.List<AuthorityEntry>("authority-entry", current.ScopeId)) {
			var proof = Crypto.Peek(entry.Proof); if (Crypto.Text(proof, "op") != "keys.rotate") continue;
			var item = Crypto.Data<RotationData>(proof).Resources.FirstOrDefault(r => r.Id == current.Id && r.ScopeId == current.ScopeId && r.BaseRevision == revision - 1);
			if (item != null) return new Resource(item.Id, item.ScopeId, item.Kind, item.ParentId, item.Restricted, item.Ciphertext, revision, item.Epoch, item.Deleted, entry.Proof, entry.Certificate, false, Crypto.Text(proof, "iss"), current.CreationProof, current.CreationCertificate, entry.Proof, entry.Certificate);
		}
		return null;
	}
	public object Write(Session s, SignedRequest request) {
		var result = Mutate(s, request, "resource.write", (tx, a) => Save(tx, s, a, Data<WriteData>(a), false));
		// Mutate returns an object, so the result is round-tripped through JSON to recover a
		// Resource before it is disclosed in a fresh read transaction.
		var raw = System.Text.Json.JsonSerializer.Deserialize<Resource>(System.Text.Json.JsonSerializer.SerializeToElement(result, Store.Json), Store.Json)!;
		result = store.Run(tx => DisclosedResource(tx, s, raw));
		var element = System.Text.Json.JsonSerializer.SerializeToElement(result, Store.Json);
		// When the disclosed resource serializes to more than MaxAuthorityStatementBytes of UTF-8,
		// only its id and revision are returned.
		return System.Text.Encoding.UTF8.GetByteCount(element.GetRawText()) <= MaxAuthorityStatementBytes ? result : new { resource = new { id = element.GetProperty("id").GetString(), revision = element.GetProperty("revision").GetInt64() } };
	}
	/// <summary>
	/// Shared by plain writes and key rotation. The rotation flag changes the rights check, the
	/// epoch rule, the custodian and where the epoch proof comes from. floors maps resource ids to
	/// journal epoch and revision values used for rotation.
	/// </summary>
	private object Save(Store.Tx tx, Session s, ActionProof a, WriteData d, bool rotation, Dictionary<string, (int Epoch, long Revision)>? floors = null)
	{
		Require.Id(d.Id); Cipher(d.Ciphertext); Require.That(d.Kind is "record" or "group", "invalid_resource_kind", 400); Require.That(d.Kind == "group" || !d.Restricted, "record_cannot_be_inheritance_boundary", 400);
		Auth.Access(tx, s, d.ScopeId);
		var scope = NeedScope(tx, s.IdentityId, d.ScopeId); var old = tx.Get<Resource>("resource", d.Id);
		if (scope.Kind == "organization") {
			// Organization writes must declare accessProtocol as a JSON integer equal to 2; a
			// string "2" or a missing field fails.
			Require.That(a.Data.TryGetProperty("accessProtocol", out var protocol) && protocol.ValueKind == JsonValueKind.Number && protocol.TryGetInt32(out var value) && value == 2, "access_protocol_upgrade_required", 409);
			Require.That(Crypto.Text(a.Data, "scopeId") == scope.Id, "wrong_authority_scope", 403);
			RequireAuthorityBase(tx, a, scope.Id);
			// Plain updates to an existing organization resource also need that resource to be on
			// protocol 2 already; rotation is exempt.
			if (old is not null && !rotation) Require.That(CurrentAccessProtocol(tx, old) == 2, "access_protocol_rotation_required", 409);
		}
		CheckSharingPreparation(tx, d, a, old);
		RequireUnexposedAncestors(tx, d);
		// Wrapping epochs are checked only outside rotation, since rotation is the step that moves
		// them forward.
		if (!rotation) RequireCurrentWrappingEpochs(tx, d);
		if (old is null) {
			Require.That(d.BaseRevision == 0 && d.Epoch == 1 && !d.Deleted, "invalid_initial_revision", 400);
			// The cap is the smaller of the stored policy and the service options; deleted
			// resources do not count toward it.
			Require.That(tx.List<Resource>("resource", d.ScopeId).Count(r => !r.Deleted) < Math.Min(ServerPolicy.Configuration(tx).MaxResourcesPerScope, options.MaxResourcesPerScope), "resource_limit", 409);
			// Groups need owner on the parent and records need addrecord. The walk counts the
			// parent as depth 1 and adds one per further ancestor, failing as soon as the count
			// reaches CoverageWindow.
			if (d.ParentId != null) { var parent = NeedResource(tx, s.IdentityId, d.ParentId, d.Kind == "group" ? "owner" : "addrecord", false); Require.That(parent.ScopeId == d.ScopeId && parent.Kind == "group", "invalid_parent", 400); if (scope.Kind == "organization") Require.That(CurrentAccessProtocol(tx, parent) == 2, "access_protocol_rotation_required", 409); var depth = 1; for (var node = parent; node.ParentId != null; node = tx.Need<Resource>("resource", node.ParentId)) Require.That(++depth < CoverageWindow, "hierarchy_depth_limit", 409); }
			else if (scope.Kind == "organization") { Require.That(d.Kind == "group", "organization_record_requires_group", 400); Admin(tx, s.IdentityId, scope.Id, true); }
			else Require.That(scope.OwnerId == s.IdentityId, "owner_required", 403);
			// A new organization group gives its creator an accepted owner grant at epoch 1, with
			// the id "initial-" plus the resource id.
			if (d.Kind == "group" && scope.Kind == "organization") { var grant = new Grant($"initial-{d.Id}", d.ScopeId, d.Id, s.IdentityId, s.IdentityId, ["owner"], "", a.Signed, null, "accepted", null, null, 1); tx.Put("grant", grant.Id, scope.Id, grant); }
		}
		else
		{
			// Scope and kind never change, and a deleted resource cannot be written again.
			Require.That(old.ScopeId == d.ScopeId && old.Kind == d.Kind && !old.Deleted, "immutable_resource_scope", 409);
			Require.That(old.Revision == d.BaseRevision, "revision_conflict", 409);
			// Rotation is judged by CanRotate; otherwise the write needs delete rights for a
			// deletion and write rights for anything else.
			Require.That(rotation ? CanRotate(tx, s.IdentityId, old, a) : Rights(tx, s.IdentityId, old).Contains(d.Deleted ? "delete" : "write"), "resource_forbidden", 403);
			Require.That(old.ParentId == d.ParentId && old.Restricted == d.Restricted, "move_or_inheritance_change_requires_migration", 409);
			// A rotation may jump to the journal epoch plus one when the stored resource is below
			// the journal floor; otherwise floor stays null.
			var floor = rotation && floors is not null && floors.TryGetValue(d.Id, out var journal) && BelowJournalFloor(old, journal) ? journal.Epoch + 1 : (int?)null;
			// Example: old epoch 3 with journal epoch 5 below the floor accepts 4 or 6; a plain
			// write must keep epoch 3 and fails while RotationRequired is set.
			Require.That(rotation ? d.Epoch == old.Epoch + 1 || d.Epoch == floor : d.Epoch == old.Epoch && !old.RotationRequired, "key_rotation_required", 409);
			// A group can be deleted only once none of its live children remain.
			if (d.Deleted && d.Kind == "group") Require.That(!tx.List<Resource>("resource", d.ScopeId).Any(r => !r.Deleted && r.ParentId == d.Id), "group_not_empty", 409);
		}
		// Existing resources keep their custodian; a new root or restricted resource is held by
		// the caller, and any other new resource inherits its parent's custodian.
		var custodian = old is not null ? Custodian(tx, old) : d.ParentId == null || d.Restricted ? s.IdentityId : Custodian(tx, tx.Need<Resource>("resource", d.ParentId));
		// A rotation by someone other than the custodian passes CanRotate again and makes the
		// caller the new custodian.
		if (rotation && custodian != s.IdentityId) { Require.That(CanRotate(tx, s.IdentityId, old!, a), "rotation_custodian_required", 403); custodian = s.IdentityId; }
		if (old is not null) old = WithEpochProof(tx, old);
		var firstRevision = old == null ? null : tx.Get<Resource>("revision", old.Id + ":1");
		// The revision is BaseRevision + 1. The creation proof is kept from the old resource, else
		// from revision 1, else taken from this request. The epoch proof is replaced only on
		// rotation or creation.
		var resource = new Resource(d.Id, d.ScopeId, d.Kind, d.ParentId, d.Restricted, d.Ciphertext, d.BaseRevision + 1, d.Epoch, d.Deleted, a.Signed, a.Device.Certificate, false, custodian, old?.CreationProof ?? firstRevision?.Proof ?? a.Signed, old?.CreationCertificate ?? firstRevision?.Certificate ?? a.Device.Certificate, rotation || old is null ? a.Signed : old.EpochProof, rotation || old is null ? a.Device.Certificate : old.EpochCertificate);
		// Each save is stored as the current resource and as the history entry "id:revision"
		// before the history is trimmed.
		tx.Put("resource", resource.Id, resource.ScopeId, resource); tx.Put("revision", resource.Id + ":" + resource.Revision, resource.Id, resource); tx.TrimHistory(resource.Id);
		tx.Emit(resource.ScopeId, "resource", resource.Id, "*", resource); return resource;
	}
	/// <summary>
	/// Only the key custodian with read rights may page history in ascending revision order. The 12
	/// MiB budget starts at 1024 and counts the raw revision rather than its disclosed form. As in
	/// Resources, the first revision is always returned.
	/// </summary>
	public object History(Session s, string id, long after = 0, int limit = 40) => store.Run(tx => { var resource = NeedResource(tx, s.IdentityId, id, "read"); Auth.Access(tx, s, resource.ScopeId); Require.That(Rights(tx, s.IdentityId, resource).Contains("read") && Custodian(tx, resource) == s.IdentityId, "history_requires_key_custodian", 403); Require.That(after >= 0 && limit is > 0 and <= 100, "invalid_cursor", 400); var output = new List<Resource>(); long bytes = 1024; var cursor = after; var more = false; foreach (var r in tx.List<Resource>("revision", id).Where(r => r.Revision > after).OrderBy(r => r.Revision)) { var encoded = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(r, Store.Json).Length; if (output.Count > 0 && (output.Count >= limit || bytes + encoded > 12 * 1024 * 1024L)) { more = true; break; } output.Add(DisclosedResource(tx, s, r)); bytes += encoded; cursor = r.Revision; } if (output.Count > 0 && s.OrganizationId == resource.ScopeId) ObserveOrganization(tx, resource.ScopeId, s.IdentityId, s.DeviceId, "resource.history-authorized", resource.Id); return new { revisions = output, after = cursor, moreAvailable = more }; });
	public object GrantOffer(Session s, SignedRequest req, string? code = null) => Mutate(s, req, "grant.offer", (tx, a) =>
	{
		// At most six rights may be listed before duplicates are removed.
		var d = Data<GrantData>(a); Cipher(d.Offer); Require.Id(d.Id); Require.Id(d.RecipientId); Require.That(d.Rights.Length <= 6, "invalid_grant_rights", 400);
		Require.That(tx.Get<Grant>("grant", d.Id) is null, "id_exists", 409);
		var resource = NeedResource(tx, s.IdentityId, d.ResourceId, "share"); var scope = tx.Need<Scope>("scope", resource.ScopeId);
		RequireVerifiedRecipient(tx, scope, d.RecipientId);
		// In personal scopes every grant must include owner.
		if (scope.Kind == "personal") Require.That(d.Rights.Contains("owner"), "personal_owner_grant_required", 400);
		Require.That(!resource.RotationRequired, "resource_rotation_required", 409); Require.That(resource.Epoch == d.Epoch, "stale_grant_epoch", 409);
		Require.That(!d.Rights.Contains("share") || resource.Kind == "group", "record_cannot_delegate_sharing", 400);
		// Duplicates are dropped and the rights sorted ordinally, so equal sets are always stored
		// the same way.
		string[] rights = [.. d.Rights.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];
		// recovery is allowed for either kind; every other right must belong to the rights set of
		// the resource's kind.
		Require.That(rights.All(r => r == "recovery" || (resource.Kind == "group" ? GroupRights : RecordRights).Contains(r)), "invalid_grant_rights", 400);
		var grant = new Grant(d.Id, scope.Id, resource.Id, s.IdentityId, d.RecipientId, rights, d.Offer, a.Signed, d.ParentGrantId, Epoch: d.Epoch, ExpiresAt: d.ExpiresAt, TeamId: d.TeamId, Justification: d.Justification, TeamRevision: d.TeamRevision);
		// The sender must hold every offered right, and owner for recovery, which no right set
		// holds; the parent grant must still support them.
		Require.That(Rights(tx, s.IdentityId, resource).IsSupersetOf(rights.Select(r => r == "recovery" ? "owner" : r)), "resource_forbidden", 403); Require.That(GrantRenewable(tx, grant, []), "grant_authority_changed", 409);
		// Recovery grants also need administrative MFA, with an empty string when no code is
		// given.
		if (rights.Contains("recovery")) auth.AdministrativeMfa(tx, s.IdentityId, code ?? "");
		// A share from history completes its preparation.
		if (d.HistoryPolicy != null) { RequireFreshSharingBoundary(tx, s, resource, d); tx.Remove("sharing-preparation", d.Id); }
		tx.Put("grant", grant.Id, grant.ScopeId, grant); tx.Emit(grant.ScopeId, "grant", grant.Id, grant.RecipientId, grant); return DisclosedGrant(tx, s, grant, false);
	});
	/// <summary>
	/// Returns the rights a grant gives on a resource by walking up from the resource to the
	/// granted one. The walk stops at a root or at a restricted resource after checking it, and the
	/// seen set ends it if the parent chain loops. A grant from another scope gives nothing.
	/// </summary>
	private System.Collections.Generic.HashSet<string> SupportingRights(Store.Tx tx, Grant grant, Resource resource) {
		if (grant.ScopeId != resource.ScopeId) return [];
		var seen = new HashSet<string>();
		for (var current = resource; seen.Add(current.Id); current = tx.Need<Resource>("resource", current.ParentId)) {
			// A group grant reaching a record keeps read, share, owner and recovery, and maps
			// editrecord to write and deleterecord to delete; for example, editrecord plus read
			// gives read and write. owner then adds every right of the resource's kind.
			if (current.Id == grant.ResourceId) { var result = grant.Rights.ToHashSet(); if (resource.Kind == "record" && current.Kind == "group") { result = grant.Rights.Where(x => x is "read" or "share" or "owner" or "recovery").ToHashSet(); if (grant.Rights.Contains("editrecord")) result.Add("write"); if (grant.Rights.Contains("deleterecord")) result.Add("delete"); } if (result.Contains("owner")) result.UnionWith(resource.Kind == "group" ? GroupRights : RecordRights); return result; }
			if (current.ParentId == null || current.Restricted) break;
		}
		return [];
	}

	/// <summary>
	/// An organization session sees every grant of its organization. Otherwise it sees the grants
	/// of the personal scopes indexed for this identity plus its own personal scope, keeping only
	/// scopes whose kind is personal.
	/// </summary>
	private IEnumerable<Grant> VisibleGrants(Store.Tx tx, Session s) {
		if (s.OrganizationId != null) return tx.List<Grant>("grant", s.OrganizationId);
		var scopes = tx.IndexedScopes("grant-identity", s.IdentityId).Append("personal-" + s.IdentityId).Distinct();
		return scopes.Where(id => tx.Get<Scope>("scope", id)?.Kind == "personal").SelectMany(id => tx.List<Grant>("grant", id));
	}
	public object Grants(Session s, string? after = "", int limit = 40) => store.Run(tx =>
	{
		// Cursors longer than 128 characters are refused; a null cursor counts as length 0.
		Require.That(limit is > 0 and <= 100 && (after?.Length ?? 0) <= 128, "invalid_cursor", 400);
		var output = new List<object>(); var visibleResources = new HashSet<string>(StringComparer.Ordinal); long bytes = 1024; var cursor = after; var more = false;
		// A grant is listed to its sender, its recipient, an owner of the resource, or, in
		// organization sessions, someone allowed to inspect rotation recipients. It must also
		// belong to the session's organization, or to a personal scope outside an organization
		// session.
		var candidates = VisibleGrants(tx, s).Where(g => (g.RecipientId == s.IdentityId || g.SenderId == s.IdentityId || (tx.Get<Resource>("resource", g.ResourceId) is { } resource && (Rights(tx, s.IdentityId, resource).Contains("owner") || s.OrganizationId != null && CanInspectRotationRecipients(tx, s.IdentityId, resource)))) &&
			(s.OrganizationId != null ? g.ScopeId == s.OrganizationId : tx.Get<Scope>("scope", g.ScopeId)?.Kind == "personal"));
		foreach (var grant in candidates.Where(g => StringComparer.Ordinal.Compare(g.Id, after) > 0).OrderBy(g => g.Id, StringComparer.Ordinal)) {
			var published = JsonSerializer.SerializeToElement(DisclosedGrant(tx, s, grant, false), Store.Json).EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
			// The active flag is added after disclosure. Resources named in the grant's rotation
			// proof join the set that is recorded for the page.
			published["active"] = GrantActive(tx, grant, []); var encoded = JsonSerializer.SerializeToUtf8Bytes(published, Store.Json).Length; if (output.Count > 0 && (output.Count >= limit || bytes + encoded > 12 * 1024 * 1024L)) { more = true; break; } output.Add(published); visibleResources.Add(grant.ResourceId); AddProofResources(GrantRotationProof(tx, grant), visibleResources); bytes += encoded; cursor = grant.Id;
		}
		if (s.OrganizationId != null && visibleResources.Count > 0) ObserveOrganization(tx, s.OrganizationId, s.IdentityId, s.DeviceId, "grant.page-authorized", cursor, visibleResources.Order(StringComparer.Ordinal).ToArray());
		return new { grants = output, after = cursor, moreAvailable = more };
	});
	public object AcceptGrant(Session s, SignedRequest req) => Mutate(s, req, "grant.accept", (tx, a) =>
	{
		var d = Data<AcceptData>(a); Cipher(d.Envelope); var grant = tx.Need<Grant>("grant", d.Id); Require.That(grant.RecipientId == s.IdentityId && grant.State == "pending", "invalid_grant", 403);
		var resource = tx.Need<Resource>("resource", grant.ResourceId); Require.That(GrantRenewable(tx, grant, []), "grant_authority_changed", 409);
		// A resource that needs rotation can still accept a grant when RenewedRecoveryCustody
		// holds; resource, grant and request epochs must all match.
		Require.That((!resource.RotationRequired || RenewedRecoveryCustody(tx, grant)) && resource.Epoch == grant.Epoch && d.Epoch == grant.Epoch, "stale_grant_epoch", 409);
		// Organization grants require current membership; personal-scope grants do not.
		var recipientScope = tx.Need<Scope>("scope", grant.ScopeId); Require.That(recipientScope.Kind == "personal" || Membership(tx, s.IdentityId, recipientScope), "not_member", 403);
		RequireVerifiedRecipient(tx, recipientScope, s.IdentityId);
		var accepted = grant with { State = "accepted", AcceptedEnvelope = d.Envelope, AcceptanceProof = a.Signed };
		tx.Put("grant", grant.Id, grant.ScopeId, accepted); RememberRecoveryCustody(tx, accepted, a); tx.Emit(grant.ScopeId, "grant", grant.Id, grant.RecipientId, accepted); return DisclosedGrant(tx, s, accepted, false);
	});
	/// <summary>
	/// Rejecting a pending grant marks every live resource in its scope that InheritsFrom links to
	/// the granted resource as RotationRequired, which blocks their plain writes and new grant
	/// offers until rotation.
	/// </summary>
	public object RejectGrant(Session s, SignedRequest req) => Mutate(s, req, "grant.reject", (tx, _) => { var d = Data<IdData>(_); var grant = tx.Need<Grant>("grant", d.Id); Require.That(grant.RecipientId == s.IdentityId && grant.State == "pending", "invalid_grant", 403); tx.Put("grant", grant.Id, grant.ScopeId, grant with { State = "rejected" }); foreach (var resource in tx.List<Resource>("resource", grant.ScopeId).Where(r => !r.Deleted && InheritsFrom(tx, r, grant.ResourceId))) tx.Put("resource", resource.Id, resource.ScopeId, resource with { RotationRequired = true }); return new { ok = true, rejected = true }; });
}
