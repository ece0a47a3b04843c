/*
 * Tests organization governance: teams, permission templates, the security policy, access reviews,
 * two-person owner approvals, paged governance reports, and grants tied to team membership or to
 * temporary-access rules. Organization returns a vault whose founder holds an organization
 * session, and each test disposes the Vault through a using discard. Governance changes go through
 * Govern, which signs organization.<operation> over WithAuthority data with a fresh code. Most
 * bodies carry a baseRevision, so a stale one conflicts. Approval tests follow one path: a
 * proposal, a decision by a different owner, then the guarded change naming approvalId, after
 * which the approval is consumed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PasswordVault.Server.Tests;

public class GovernanceTests
{
    /// <summary>A server with an organization and its founder's organization session.</summary>
    static async Task<(Vault Vault, string Org, Client Owner)> Organization()
    {
        // The Vault is not disposed here; it is returned so the caller's using disposes it.
        var vault = new Vault();
        var founder = await vault.Owner();
        var org = await founder.CreateOrganization();
        // Unlock opens the founder's organization session, which every later governance call in
        // the test uses.
        return (vault, org, await founder.Unlock(org));
    }
    /// <summary>
    /// Changes the identity's role to owner. approvalId stays null unless a two-person approval is
    /// being spent.
    /// </summary>
    static async Task<HttpResponseMessage> Promote(Client owner, string org, string identityId, string? approvalId = null)
        => await owner.Act("/v1/memberships", "membership.change", await owner.WithAuthority(org, new { scopeId = org, identityId, role = "owner", approvalId }), owner.Code());
    static async Task<Client> JoinAsOwner(Client owner, string org) { var user = await owner.Join(org); await Client.Ok(Promote(owner, org, user.Id)); return user; }
    /// <summary>Posts a signed governance operation with the authority base and a fresh code.</summary>
    static async Task<HttpResponseMessage> Govern(Client admin, string org, string operation, object data)
        => await admin.Act("/v1/organizations/governance/" + operation, "organization." + operation, await admin.WithAuthority(org, data), admin.Code());
    /// <summary>
    /// Defaults give no temporary-access requirement, a 168-hour maximum, 90-day reviews and no
    /// recovery custodians. baseRevision must match the policy's current revision.
    /// </summary>
    static object Policy(string org, long baseRevision, bool twoPerson, bool temporary = false, int hours = 168)
        => new { scopeId = org, baseRevision, twoPersonApproval = twoPerson, requireTemporaryAccess = temporary, maxTemporaryAccessHours = hours, accessReviewDays = 90, minimumRecoveryCustodians = 0 };
    /// <summary>
    /// Offers read rights at epoch 1 with no parent grant. expiresAt null asks for no expiry.
    /// teamId and teamRevision tie the grant to a team at that revision.
    /// </summary>
    static async Task<HttpResponseMessage> Offer(Client owner, string org, string id, string resourceId, string recipientId, long? expiresAt = null, string? teamId = null, long? teamRevision = null)
        => await owner.Act("/v1/grants", "grant.offer", await owner.WithAuthority(org, new { id, scopeId = org, resourceId, recipientId, rights = new[] { "read" }, offer = Client.Cipher(), parentGrantId = (string?)null, epoch = 1, expiresAt, teamId, teamRevision }));
    /// <summary>Three owners with two-person approval on, and a member to promote.</summary>
    static async Task<(Vault Vault, string Org, Client First, Client Second, Client Member)> TwoPersonOrganization()
    {
        // Two more owners make three, which two-person approval needs. The member remains for
        // promotion tests. Setting the policy from base 0 leaves it at revision 1.
        var (vault, org, first) = await Organization();
        var second = await JoinAsOwner(first, org); await JoinAsOwner(first, org);
        var member = await first.Join(org);
        await Client.Ok(Govern(first, org, "security-policy", Policy(org, 0, true)));
        return (vault, org, first, second, member);
    }
    /// <summary>
    /// Propose and Decide both build the target from this one function, so the hash the decision
    /// sends matches the proposed target.
    /// </summary>
    static JsonElement Target(string org, string identityId) => JsonSerializer.SerializeToElement(new { scopeId = org, identityId, role = "owner" });
    static Task<HttpResponseMessage> Propose(Client owner, string org, string id, string identityId)
        => Govern(owner, org, "approval.propose", new { scopeId = org, id, operation = "membership.change", targetData = Target(org, identityId), expiresAt = Crypto.Now + 3600 });
    /// <summary>
    /// baseRevision defaults to 1, the approval's revision right after it is proposed.
    /// </summary>
    static Task<HttpResponseMessage> Decide(Client owner, string org, string id, string identityId, long baseRevision = 1)
        => Govern(owner, org, "approval.decide", new { scopeId = org, id, approved = true, reason = "checked", baseRevision, targetHash = VaultService.ApprovalTargetHash("membership.change", Target(org, identityId)) });

    [Fact]
    public async Task Team_is_created_renamed_and_deleted()
    {
        var (vault, org, owner) = await Organization(); using var _ = vault;
        var a = await owner.Join(org); var b = await owner.Join(org);
        // Each accepted update raises the team revision by one: creation gives 1, the rename 2,
        // and the delete 3.
        var team = await Client.Ok(Govern(owner, org, "team.update", new { scopeId = org, id = "t1", name = "Ops", memberIds = new[] { a.Id, b.Id }, baseRevision = 0 }));
        Assert.Equal(1, team["revision"]!.GetValue<long>());
        await Client.Ok(Govern(owner, org, "team.update", new { scopeId = org, id = "t1", name = "Operations", memberIds = new[] { a.Id, b.Id }, baseRevision = 1 }));
        // "OPERATIONS" clashes with "Operations", so team names are compared without regard to
        // case.
        await Client.Refused(Govern(owner, org, "team.update", new { scopeId = org, id = "t2", name = "OPERATIONS", memberIds = new[] { a.Id }, baseRevision = 0 }), 409, "team_name_taken");
        // Deleting keeps the team in the report, marked deleted, with its revision raised to 3.
        await Client.Ok(Govern(owner, org, "team.update", new { scopeId = org, id = "t1", name = "Operations", memberIds = Array.Empty<string>(), baseRevision = 2, deleted = true }));
        var stored = (await owner.Get($"/v1/organizations/{org}/governance"))["teams"]!.AsArray().Single()!;
        Assert.True(stored["deleted"]!.GetValue<bool>());
        Assert.Equal(3, stored["revision"]!.GetValue<long>());
    }

    [Theory]
    [InlineData("group", "addrecord")]
    [InlineData("record", "write")]
    public async Task Permission_template_is_stored_for_its_kind(string kind, string right)
    {
        var (vault, org, owner) = await Organization(); using var _ = vault;
        // Rights come back sorted by ordinal comparison, so ["addrecord","read"] and
        // ["write","read"] are stored as ["addrecord","read"] and ["read","write"].
        await Client.Ok(Govern(owner, org, "template.update", new { scopeId = org, id = "p1", name = "Editors", kind, rights = new[] { right, "read" }, baseRevision = 0 }));
        var stored = (await owner.Get($"/v1/organizations/{org}/governance"))["templates"]!.AsArray().Single()!;
        Assert.Equal(kind, stored["kind"]!.GetValue<string>());
        Assert.Equal(new[] { "read", right }.Order(StringComparer.Ordinal), stored["rights"]!.AsArray().Select(r => r!.GetValue<string>()));
    }

    [Fact]
    public async Task Security_policy_turns_on_two_person_approval_and_temporary_access()
    {
        var (vault, org, owner) = await Organization(); using var _ = vault;
        // With only the founder as owner the policy is refused. After two more owners join, the
        // same request from base 0 is accepted and the policy reaches revision 1.
        await Client.Refused(Govern(owner, org, "security-policy", Policy(org, 0, true, true, 8)), 409, "three_active_owners_required");
        await JoinAsOwner(owner, org); await JoinAsOwner(owner, org);
        await Client.Ok(Govern(owner, org, "security-policy", Policy(org, 0, true, true, 8)));
        var policy = (await owner.Get($"/v1/organizations/{org}/governance"))["policy"]!;
        Assert.True(policy["twoPersonApproval"]!.GetValue<bool>());
        Assert.True(policy["requireTemporaryAccess"]!.GetValue<bool>());
        Assert.Equal(8, policy["maxTemporaryAccessHours"]!.GetValue<int>());
        Assert.Equal(1, policy["revision"]!.GetValue<long>());
    }

    [Fact]
    public async Task Access_review_is_started_attested_and_closed()
    {
        var (vault, org, owner) = await Organization(); using var _ = vault;
        // Writing resource g1 gives the owner something to review, so the review holds a single
        // item for the owner.
        await Client.Ok(owner.Write(org, "g1"));
        var review = await Client.Ok(Govern(owner, org, "review.start", new { scopeId = org, id = "r1", title = "Quarterly", dueAt = Crypto.Now + 86400 }));
        var item = review["items"]!.AsArray().Single()!;
        Assert.Equal(owner.Id, item["identityId"]!.GetValue<string>());
        // The attestation is based on revision 1 from the start, and closing is based on revision
        // 2 after the attestation.
        await Client.Ok(Govern(owner, org, "review.attest", new { scopeId = org, id = "r1", identityId = owner.Id, resourceId = "g1", decision = "retain", note = "", baseRevision = 1 }));
        await Client.Ok(Govern(owner, org, "review.close", new { scopeId = org, id = "r1", baseRevision = 2 }));
        var stored = (await owner.Get($"/v1/organizations/{org}/governance"))["reviews"]!.AsArray().Single()!;
        Assert.Equal("closed", stored["state"]!.GetValue<string>());
        Assert.Equal("retain", stored["items"]![0]!["decision"]!.GetValue<string>());
    }

    [Fact]
    public async Task Approval_proposed_by_one_owner_and_decided_by_another_lets_the_change_through()
    {
        var (vault, org, first, second, member) = await TwoPersonOrganization(); using var _ = vault;
        // With two-person approval on, promoting without an approval is refused, and the proposer
        // cannot decide its own proposal.
        await Client.Refused(Promote(first, org, member.Id), 409, "owner_approval_required");
        await Client.Ok(Propose(first, org, "a1", member.Id));
        await Client.Refused(Decide(first, org, "a1", member.Id), 403, "distinct_owner_required");
        // The second owner's decision approves it. The promotion naming "a1" then succeeds and
        // leaves the approval consumed.
        Assert.Equal("approved", (await Client.Ok(Decide(second, org, "a1", member.Id)))["state"]!.GetValue<string>());
        Assert.Equal("owner", (await Client.Ok(Promote(first, org, member.Id, "a1")))["role"]!.GetValue<string>());
        var approval = (await first.Get($"/v1/organizations/{org}/governance"))["approvals"]!.AsArray().Single()!;
        Assert.Equal("consumed", approval["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task An_approval_is_consumed_once()
    {
        var (vault, org, first, second, member) = await TwoPersonOrganization(); using var _ = vault;
        var other = await first.Join(org);
        await Client.Ok(Propose(first, org, "a1", member.Id));
        await Client.Ok(Decide(second, org, "a1", member.Id));
        // The approval covers only the proposed member. Using it for another member is refused,
        // and so is a second use after it is spent.
        await Client.Refused(Promote(first, org, other.Id, "a1"), 409, "invalid_owner_approval");
        await Client.Ok(Promote(first, org, member.Id, "a1"));
        await Client.Refused(Promote(first, org, member.Id, "a1"), 409, "invalid_owner_approval");
        // A consumed approval cannot be decided again, even with its newer base revision.
        await Client.Refused(Decide(second, org, "a1", member.Id, 2), 409, "approval_unavailable");
    }

    [Fact]
    public async Task A_review_closes_only_once_a_revoke_is_carried_out_and_rotated()
    {
        var (vault, org, owner) = await Organization(); using var _ = vault;
        var a = await owner.Join(org);
        await Client.Ok(owner.Write(org, "g1"));
        // The grant is offered to member a and accepted, so a review scoped to a lists gr1 among
        // a's items.
        await Client.Ok(Offer(owner, org, "gr1", "g1", a.Id));
        await Client.Ok(a.Act("/v1/grants/accept", "grant.accept", new { id = "gr1", envelope = Client.Cipher(), epoch = 1 }));
        var review = await Client.Ok(Govern(owner, org, "review.start", new { scopeId = org, id = "r1", title = "Quarterly", dueAt = Crypto.Now + 86400, identityId = a.Id }));
        Assert.Equal("gr1", review["items"]!.AsArray().Single()!["grantIds"]![0]!.GetValue<string>());
        await Client.Ok(Govern(owner, org, "review.attest", new { scopeId = org, id = "r1", identityId = a.Id, resourceId = "g1", decision = "revoke", note = "left the project", baseRevision = 1 }));
        // After a revoke decision the review stays open until the grant is revoked. Even after the
        // revoke, closing is still refused until rotation.
        await Client.Refused(Govern(owner, org, "review.close", new { scopeId = org, id = "r1", baseRevision = 2 }), 409, "review_revocation_pending");
        await Client.Ok(owner.Act("/v1/grants/revoke", "grant.revoke", await owner.WithAuthority(org, new { id = "gr1", scopeId = org })));
        await Client.Refused(Govern(owner, org, "review.close", new { scopeId = org, id = "r1", baseRevision = 2 }), 409, "review_rotation_pending");
    }

    [Fact]
    public async Task Turning_two_person_approval_off_needs_an_approval()
    {
        var (vault, org, first, second, _) = await TwoPersonOrganization(); using var __ = vault;
        // Turning two-person approval off is itself guarded. The target is serialized from the
        // same Policy call that the proposal's hash covers.
        await Client.Refused(Govern(first, org, "security-policy", Policy(org, 1, false)), 409, "owner_approval_required");
        var target = JsonSerializer.SerializeToElement(Policy(org, 1, false));
        await Client.Ok(Govern(first, org, "approval.propose", new { scopeId = org, id = "p1", operation = "organization.security-policy", targetData = target, expiresAt = Crypto.Now + 3600 }));
        await Client.Ok(Govern(second, org, "approval.decide", new { scopeId = org, id = "p1", approved = true, reason = "", baseRevision = 1, targetHash = VaultService.ApprovalTargetHash("organization.security-policy", target) }));
        // The final body spells out the same policy fields as the target, plus approvalId, which
        // spends the approval.
        var policy = await Client.Ok(Govern(first, org, "security-policy", new { scopeId = org, baseRevision = 1, twoPersonApproval = false, requireTemporaryAccess = false, maxTemporaryAccessHours = 168, accessReviewDays = 90, minimumRecoveryCustodians = 0, approvalId = "p1" }));
        Assert.False(policy["twoPersonApproval"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Stale_revisions_conflict()
    {
        var (vault, org, owner) = await Organization(); using var _ = vault;
        await Client.Ok(owner.Write(org, "g1"));
        await Client.Ok(Govern(owner, org, "team.update", new { scopeId = org, id = "t1", name = "Ops", memberIds = Array.Empty<string>(), baseRevision = 0 }));
        // Each kind of governance record refuses a second change that names a base revision it has
        // already moved past.
        await Client.Refused(Govern(owner, org, "team.update", new { scopeId = org, id = "t1", name = "Ops", memberIds = Array.Empty<string>(), baseRevision = 0 }), 409, "revision_conflict");
        await Client.Ok(Govern(owner, org, "template.update", new { scopeId = org, id = "p1", name = "Readers", kind = "record", rights = new[] { "read" }, baseRevision = 0 }));
        await Client.Refused(Govern(owner, org, "template.update", new { scopeId = org, id = "p1", name = "Readers", kind = "record", rights = new[] { "read" }, baseRevision = 0 }), 409, "revision_conflict");
        await Client.Ok(Govern(owner, org, "security-policy", Policy(org, 0, false)));
        await Client.Refused(Govern(owner, org, "security-policy", Policy(org, 0, false)), 409, "revision_conflict");
        await Client.Ok(Govern(owner, org, "review.start", new { scopeId = org, id = "r1", title = "Quarterly", dueAt = Crypto.Now + 86400 }));
        await Client.Ok(Govern(owner, org, "review.attest", new { scopeId = org, id = "r1", identityId = owner.Id, resourceId = "g1", decision = "retain", note = "", baseRevision = 1 }));
        // The review is at revision 2 after the attestation, so closing it from revision 1 is
        // refused with the review's own conflict code.
        await Client.Refused(Govern(owner, org, "review.close", new { scopeId = org, id = "r1", baseRevision = 1 }), 409, "review_revision_conflict");
    }

    [Fact]
    public async Task Governance_report_pages_under_one_snapshot()
    {
        var (vault, org, owner) = await Organization(); using var _ = vault;
        // Two teams with limit 1 give one team per page. hasMore marks the first page, and the
        // snapshot it returns must be sent back with after=1 to get the second.
        foreach (var id in new[] { "t1", "t2" }) await Client.Ok(Govern(owner, org, "team.update", new { scopeId = org, id, name = id, memberIds = Array.Empty<string>(), baseRevision = 0 }));
        var first = await owner.Get($"/v1/organizations/{org}/governance?limit=1");
        Assert.True(first["hasMore"]!.GetValue<bool>());
        Assert.Equal("t1", first["teams"]![0]!["id"]!.GetValue<string>());
        var next = $"/v1/organizations/{org}/governance?after=1&limit=1&snapshot={Uri.EscapeDataString(first["snapshot"]!.GetValue<string>())}";
        Assert.Equal("t2", (await owner.Get(next))["teams"]![0]!["id"]!.GetValue<string>());
        // Renaming t2 changes the data under the snapshot, so the same next-page request is then
        // refused.
        await Client.Ok(Govern(owner, org, "team.update", new { scopeId = org, id = "t2", name = "Renamed", memberIds = Array.Empty<string>(), baseRevision = 1 }));
        await Client.Refused(owner.Http.GetAsync(next), 409, "governance_snapshot_changed");
    }

    [Fact]
    public async Task A_team_grant_follows_team_membership()
    {
        var (vault, org, owner) = await Organization(); using var _ = vault;
        var a = await owner.Join(org); var b = await owner.Join(org);
        await Client.Ok(owner.Write(org, "g1"));
        // Team t1 is at revision 1 with only member a, so a team grant to b at that revision is
        // refused.
        await Client.Ok(Govern(owner, org, "team.update", new { scopeId = org, id = "t1", name = "Ops", memberIds = new[] { a.Id }, baseRevision = 0 }));
        await Client.Refused(Offer(owner, org, "gr0", "g1", b.Id, teamId: "t1", teamRevision: 1), 409, "team_membership_changed");
        await Client.Ok(Offer(owner, org, "gr1", "g1", a.Id, teamId: "t1", teamRevision: 1));
        await Client.Ok(a.Act("/v1/grants/accept", "grant.accept", new { id = "gr1", envelope = Client.Cipher(), epoch = 1 }));
        await a.Get("/v1/resources/g1");
        // Adding b raises the team to revision 2 and a keeps access. Removing a at revision 3
        // takes away a's access, and a team offer still naming revision 1 is refused.
        await Client.Ok(Govern(owner, org, "team.update", new { scopeId = org, id = "t1", name = "Operations", memberIds = new[] { a.Id, b.Id }, baseRevision = 1 }));
        await a.Get("/v1/resources/g1");
        await Client.Ok(Govern(owner, org, "team.update", new { scopeId = org, id = "t1", name = "Operations", memberIds = new[] { b.Id }, baseRevision = 2 }));
        await Client.Refused(a.Http.GetAsync("/v1/resources/g1"), 403, "resource_forbidden");
        await Client.Refused(Offer(owner, org, "gr2", "g1", b.Id, teamId: "t1", teamRevision: 1), 409, "team_membership_changed");
    }

    [Fact]
    public async Task Temporary_access_beyond_the_policy_hours_is_refused()
    {
        var (vault, org, owner) = await Organization(); using var _ = vault;
        var a = await owner.Join(org);
        await Client.Ok(owner.Write(org, "g1"));
        // The policy now requires temporary access with at most 2 hours. An offer without expiry
        // is refused, 3 hours ahead is too long, and 1 hour ahead is accepted.
        await Client.Ok(Govern(owner, org, "security-policy", Policy(org, 0, false, true, 2)));
        await Client.Refused(Offer(owner, org, "gr1", "g1", a.Id), 409, "temporary_access_required");
        await Client.Refused(Offer(owner, org, "gr1", "g1", a.Id, Crypto.Now + 3 * 3600), 400, "invalid_grant_expiry");
        await Client.Ok(Offer(owner, org, "gr1", "g1", a.Id, Crypto.Now + 3600));
    }
}
