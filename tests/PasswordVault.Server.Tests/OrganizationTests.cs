/*
 * Drives the organization routes end to end on an in-process Vault: creation, invitations,
 * membership and profile changes, unlocking, and the authority journal. Organization returns the
 * server owner, a new organization, and the owner's session unlocked for it. The static helpers
 * wrap single routes and return the raw response, so tests can pass it to Client.Ok or to
 * Client.Refused with an expected status and error code. Bodies for invitations, role and security
 * changes are built through WithAuthority before Act sends them, and role changes and admin
 * invitations also carry the session's current TOTP code. Each test builds its own Vault.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace PasswordVault.Server.Tests;

public class OrganizationTests
{
    /// <summary>The server owner, an organization of theirs, and the owner's session unlocked for it.</summary>
    static async Task<(Client Owner, Client Org, string Id)> Organization(Vault vault)
    {
        // The organization is created from the owner's personal session; Unlock then returns a
        // separate client for the organization session.
        var owner = await vault.Owner(); var id = await owner.CreateOrganization();
        return (owner, await owner.Unlock(id), id);
    }
    /// <summary>
    /// The token reaches the server only as Crypto.Hash(token); the id is "inv" plus ten hex
    /// characters and the expiry is one hour ahead. WithAuthority finishes the body before Act
    /// posts it, which is why the two tasks are chained with ContinueWith and Unwrap.
    /// </summary>
    static Task<HttpResponseMessage> Invite(Client org, string scope, string recipient, string token, string role = "member", string? username = null, string? displayName = null, string? code = null)
        => org.WithAuthority(scope, new { id = "inv" + Guid.NewGuid().ToString("N")[..10], scopeId = scope, recipientId = recipient, role, tokenHash = Crypto.Hash(token), expires = Crypto.Now + 3600, username, displayName })
            .ContinueWith(data => org.Act("/v1/invitations", "invitation.create", data.Result, code)).Unwrap();
    /// <summary>The invitee accepts the invitation listed for them, signed against the authority head the list shows.</summary>
    static async Task<HttpResponseMessage> Accept(Client user, string invitationId)
    {
        // Single throws unless exactly one listed invitation has this id, so a hidden or missing
        // invitation fails here rather than at the server.
        var invite = (await user.Get("/v1/invitations")).AsArray().Single(i => i!["id"]!.GetValue<string>() == invitationId)!;
        // The revision and head are sent exactly as listed; authorityPrevious is null when the
        // listing has no head.
        return await user.Act("/v1/invitations/accept", "invitation.accept", new { id = invitationId, scopeId = invite["scopeId"]!.GetValue<string>(), authorityRevision = invite["authorityRevision"]!.GetValue<long>(), authorityPrevious = invite["authorityHead"]?.GetValue<string>() });
    }
    /// <summary>Accepts against the authority head read by the organization session (also for invitations the list hides).</summary>
    static async Task<HttpResponseMessage> Accept(Client user, Client org, string scope, string invitationId)
        => await user.Act("/v1/invitations/accept", "invitation.accept", await org.WithAuthority(scope, new { id = invitationId, scopeId = scope }));
    /// <summary>Invites a new user, who accepts; returns the member's personal client.</summary>
    static async Task<Client> Join(Vault vault, Client org, string scope, string role = "member", string? displayName = null)
    {
        var user = await vault.Member();
        // Admin invitations carry the inviting session's TOTP code, and member invitations are
        // sent without one; Admins_invite_members_but_only_owners_invite_admins shows the refusal
        // when the code is missing.
        var body = await Client.Ok(Invite(org, scope, user.Id, Crypto.Random(), role, displayName: displayName, code: role == "admin" ? org.Code() : null));
        await Client.Ok(Accept(user, body["id"]!.GetValue<string>()));
        return user;
    }
    /// <summary>Unlock from a new organization-bound device, returning the raw answer.</summary>
    static async Task<HttpResponseMessage> Unlock(Client user, string scope)
    {
        // A separate device gets a certificate bound to this scope; the binding test shows that a
        // personal certificate is refused.
        var device = user.OtherDevice(); device.Certificate = device.MakeCertificate(scope);
        // The "organization" assertion signs over the certificate and scope, and the user's
        // current TOTP code is added.
        return await device.Post("/auth/organization/unlock", new { organizationId = scope, certificate = device.Certificate, assertion = await device.Assert("organization", device.Certificate, scope), code = user.Code() });
    }
    static async Task<HttpResponseMessage> Register(Client user, string? invitationToken = null)
    {
        // A fresh certificate is made for each registration, so the same client can be used for a
        // refused attempt.
        user.Certificate = user.MakeCertificate();
        return await user.Post("/auth/register", new { certificate = user.Certificate, assertion = await user.Assert("register", user.Certificate), invitationToken, bootstrapToken = (string?)null });
    }
    /// <summary>
    /// Single throws unless exactly one member row carries this identity id.
    /// </summary>
    static async Task<JsonNode> Member(Client org, string scope, string identity)
        => (await org.Get($"/v1/organizations/{scope}/members")).AsArray().Single(m => m!["identityId"]!.GetValue<string>() == identity)!;
    /// <summary>
    /// The role "removed" takes the member out; every change sends an authority body and the
    /// session's TOTP code.
    /// </summary>
    static async Task<HttpResponseMessage> ChangeMember(Client org, string scope, string identity, string role)
        => await org.Act("/v1/memberships", "membership.change", await org.WithAuthority(scope, new { scopeId = scope, identityId = identity, role }), org.Code());

    [Fact]
    public async Task Owner_creates_renames_and_runs_an_organization_with_its_members()
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        // The rename sends a new ciphertext against baseRevision 1, the revision at creation, and
        // the answer raises it to 2.
        var renamed = await Client.Ok(org.Act("/v1/organizations/update", "organization.update", new { id, ciphertext = Client.Cipher(), baseRevision = 1 }));
        Assert.Equal(2, renamed["revision"]!.GetValue<long>());
        var user = await Join(vault, org, id, displayName: "Ann");
        Assert.Equal("member", (await Member(org, id, user.Id))["role"]!.GetValue<string>());

        // Promotion to admin is what lets the user unlock the organization and edit their own
        // profile below.
        var admin = await Client.Ok(ChangeMember(org, id, user.Id, "admin"));
        Assert.Equal("admin", admin["role"]!.GetValue<string>());
        var memberOrg = await user.Unlock(id);
        var self = await Member(memberOrg, id, user.Id);
        // The member edits their own display name against their current profileRevision; only the
        // letter case changes, "Ann" to "ann".
        Assert.Equal("ann", (await Client.Ok(memberOrg.Act("/v1/memberships/profile", "membership.profile", new { scopeId = id, identityId = user.Id, displayName = "ann", username = (string?)null, baseRevision = self["profileRevision"]!.GetValue<long>() })))["displayName"]!.GetValue<string>());
        var member = await Member(org, id, user.Id);
        // Verification comes from the owner's session: it sets a new display name and username,
        // marks the member verified with a time, and needs the authority body and a TOTP code.
        var verified = await Client.Ok(org.Act("/v1/memberships/verify", "membership.verify", await org.WithAuthority(id, new { scopeId = id, identityId = user.Id, displayName = "Ann Lee", username = "ann.lee", baseRevision = member["profileRevision"]!.GetValue<long>(), verified = true, verifiedAt = Crypto.Now }), org.Code()));
        Assert.Equal("Ann Lee", verified["displayName"]!.GetValue<string>());
        Assert.NotNull(verified["verification"]);

        // The sharing policy starts at revision 0, and the value set here is read back through the
        // policy route.
        var policy = await Client.Ok(org.Act("/v1/organizations/sharing-policy", "organization.sharing-policy", await org.WithAuthority(id, new { scopeId = id, verifiedOnly = true, baseRevision = 0 }), org.Code()));
        Assert.True(policy["verifiedOnly"]!.GetValue<bool>());
        Assert.True((await org.Get($"/v1/organizations/{id}/sharing-policy"))["verifiedOnly"]!.GetValue<bool>());


        var removed = await Client.Ok(ChangeMember(org, id, user.Id, "removed"));
        // Removal keeps the member row and marks it inactive.
        Assert.False(removed["active"]!.GetValue<bool>());
        // The removed member's open organization session stops at once with 401 session_expired.
        await Client.Refused(memberOrg.Http.GetAsync($"/v1/organizations/{id}/members"), 401, "session_expired");
        }

    [Fact]
    public async Task Member_unlocks_the_organization_with_a_bound_device_and_locks_it_again()
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        // The organization session lists only this organization among its scopes.
        Assert.Equal(id, (await org.Get("/v1/scopes")).AsArray().Single()!["id"]!.GetValue<string>());
        Assert.Single((await org.Get($"/v1/organizations/{id}/members")).AsArray());
        // Lock revokes the organization session, so requests made with it afterwards get 401
        // session_expired.
        Assert.True((await Client.Ok(org.Post("/auth/organization/lock", new { })))["revoked"]!.GetValue<bool>());
        await Client.Refused(org.Http.GetAsync($"/v1/organizations/{id}/members"), 401, "session_expired");
        // The same bound device unlocks again; the personal session stays open, and a personal
        // certificate cannot unlock.
        org.Use(await Client.Ok(org.Post("/auth/organization/unlock", new { organizationId = id, certificate = org.Certificate, assertion = await org.Assert("organization", org.Certificate, id), code = owner.Code() })));
        Assert.Single((await org.Get($"/v1/organizations/{id}/members")).AsArray());
        // Lock is refused from the personal session, because it holds no organization session to
        // end.
        await Client.Refused(owner.Post("/auth/organization/lock", new { }), 400, "organization_session_required");
        // The owner's personal certificate is not bound to the organization, so it cannot unlock
        // it.
        await Client.Refused(owner.Post("/auth/organization/unlock", new { organizationId = id, certificate = owner.Certificate, assertion = await owner.Assert("organization", owner.Certificate, id), code = owner.Code() }), 401, "wrong_organization_binding");
    }

    [Fact]
    public async Task Invitee_registers_on_an_invitation_only_server_and_joins()
    {
        using var vault = new Vault();
        var owner = new Client(vault);
        // The bootstrap token runs setup; registration "invitation" closes open sign-up, and the
        // other fields set server limits.
        await owner.Register(setup: new { name = "Test", registration = "invitation", organizationCreation = "any", maxUsers = 100, maxOrganizationsPerIdentity = 10, maxResourcesPerScope = 1000, revision = 0 }, bootstrapToken: vault.SetupToken);
        var id = await owner.CreateOrganization(); var org = await owner.Unlock(id);
        // The invitee has no account yet; the client exists so its Id can be named in the
        // invitation before registering.
        var invitee = new Client(vault); var token = Crypto.Random();
        var invite = await Client.Ok(Invite(org, id, invitee.Id, token, username: "New.Comer", displayName: "Newcomer"));
        Assert.Equal(Crypto.Hash(token), invite["tokenHash"]!.GetValue<string>());
        // The username is stored lowercase: "New.Comer" becomes "new.comer".
        Assert.Equal("new.comer", invite["username"]!.GetValue<string>());
        // Without a token, registration is refused once the server is invitation-only.
        await Client.Refused(Register(new Client(vault)), 403, "registration_closed");
        await invitee.Register(invitationToken: token);

        var listed = (await invitee.Get("/v1/invitations")).AsArray().Single()!;
        Assert.Equal("Newcomer", listed["displayName"]!.GetValue<string>());
        // The listed invitation carries the certificate along with the display name.
        Assert.NotNull(listed["certificate"]);
        var accepted = await Client.Ok(Accept(invitee, invite["id"]!.GetValue<string>()));
        Assert.Equal(id, accepted["organizationId"]!.GetValue<string>());
        // An accepted invitation is no longer listed.
        Assert.Empty((await invitee.Get("/v1/invitations")).AsArray());
        Assert.Equal("new.comer", (await Member(org, id, invitee.Id))["username"]!.GetValue<string>());

        var other = new Client(vault); var otherToken = Crypto.Random();
        var second = await Client.Ok(Invite(org, id, other.Id, otherToken));
        // The cancel route reports cancelled true, and the next line shows that the cancelled
        // token no longer admits a new account.
        Assert.True((await Client.Ok(org.Act("/v1/invitations/cancel", "invitation.cancel", await org.WithAuthority(id, new { id = second["id"]!.GetValue<string>(), scopeId = id }))))["cancelled"]!.GetValue<bool>());
        await Client.Refused(Register(other, otherToken), 403, "invalid_invitation");
    }

    [Fact]
    public async Task Founder_checkpoints_the_authority_journal_once()
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        // A local function gives both calls the same body: revision 0 with no previous head, the
        // hash of an empty legacy statement list "[]", the owner as the only role, no root
        // creations, and a policy at revision 0.
        object Checkpoint() => new { scopeId = id, authorityRevision = 0, authorityPrevious = (string?)null, legacyStatementsHash = Crypto.Hash("[]"), roles = new[] { new { identityId = owner.Id, role = "owner" } }, rootCreations = Array.Empty<object>(), policy = new { revision = 0, verifiedOnly = false, proof = (string?)null } };
        var head = await Client.Ok(org.Act("/v1/organizations/authority-checkpoint", "organization.authority-checkpoint", Checkpoint(), org.Code()));
        // The checkpoint becomes authority revision 1, both in the answer and in the scope's
        // authorization route.
        Assert.Equal(1, head["revision"]!.GetValue<long>());
        Assert.Equal(1, (await org.Get($"/v1/scopes/{id}/authorization"))["authorityRevision"]!.GetValue<long>());
        // A second identical checkpoint is refused with 409, because the journal is already
        // initialised.
        await Client.Refused(org.Act("/v1/organizations/authority-checkpoint", "organization.authority-checkpoint", Checkpoint(), org.Code()), 409, "authority_already_initialized");
        // The journal goes on from the checkpoint: the owner still invites.
        await Join(vault, org, id);
    }

    [Fact]
    public async Task Sessions_stay_on_their_side_of_the_organization_boundary()
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        // A second organization is created but never unlocked.
        var other = await owner.CreateOrganization();
        // The personal session reaches neither the member list nor the update route of an
        // organization it has not unlocked.
        await Client.Refused(owner.Http.GetAsync($"/v1/organizations/{id}/members"), 403, "organization_unlock_required");
        await Client.Refused(owner.Act("/v1/organizations/update", "organization.update", new { id, ciphertext = Client.Cipher(), baseRevision = 1 }), 403, "organization_unlock_required");
        // A session unlocked for one organization cannot read another organization's members.
        await Client.Refused(org.Http.GetAsync($"/v1/organizations/{other}/members"), 403, "organization_unlock_required");
        // Creating organizations and listing invitations need the personal (control) session, not
        // an organization session.
        await Client.Refused(org.Act("/v1/organizations", "organization.create", new { id = "orgx" + Guid.NewGuid().ToString("N")[..8], ciphertext = Client.Cipher() }), 403, "control_session_required");
        await Client.Refused(org.Http.GetAsync("/v1/invitations"), 403, "control_session_required");
    }

    [Fact]
    public async Task Only_active_unsuspended_members_unlock()
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        // The stranger is a registered user who was never invited.
        var stranger = await vault.Member();
        await Client.Refused(Unlock(stranger, id), 403, "organization_forbidden");
        var user = await Join(vault, org, id);
        // Suspension goes through member-security with an incident id, a reason and a kind, and it
        // needs an authority body and a TOTP code.
        await Client.Ok(org.Act("/v1/organizations/member-security", "organization.member-security", await org.WithAuthority(id, new { scopeId = id, identityId = user.Id, suspended = true, incidentId = "inc" + Guid.NewGuid().ToString("N")[..8], reason = "Lost laptop", kind = "compromise" }), org.Code()));
        // The suspended user is still a member but is refused with the same code as the stranger.
        await Client.Refused(Unlock(user, id), 403, "organization_forbidden");
        // TOTP only: a recovery code does not unlock.
        var device = owner.OtherDevice(); device.Certificate = device.MakeCertificate(id);
        // The owner's first recovery code is sent where the TOTP code goes and is refused.
        await Client.Refused(device.Post("/auth/organization/unlock", new { organizationId = id, certificate = device.Certificate, assertion = await device.Assert("organization", device.Certificate, id), code = owner.RecoveryCodes[0] }), 401, "invalid_or_reused_mfa");
    }

    [Theory]
    [InlineData("expired")]
    [InlineData("accepted")]
    [InlineData("stranger")]
    public async Task A_spent_or_foreign_invitation_is_refused(string how)
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        var user = await vault.Member(); var token = Crypto.Random();
        var invitationId = (await Client.Ok(Invite(org, id, user.Id, token)))["id"]!.GetValue<string>();
        // For "stranger", a second user tries to take an invitation issued to someone else.
        var taker = how == "stranger" ? await vault.Member() : user;
        if (how == "accepted") await Client.Ok(Accept(user, org, id, invitationId));
        // The expiry is written one second into the past directly in the store, since creation
        // refuses a past expiry (see An_invitation_is_refused_at_creation).
        if (how == "expired") vault.Store.Run(tx => { var i = tx.Need<Invite>("invite", invitationId); tx.Put("invite", i.Id, i.ScopeId, i with { Expires = Crypto.Now - 1 }); return 0; });
        // The authority head is read through the organization session, so the refusal comes from
        // the server and not from a missing list entry.
        await Client.Refused(Accept(taker, org, id, invitationId), 403, "invalid_invitation");
        // For the expired and accepted cases the token no longer admits a new account; the
        // stranger case skips this check.
        if (how != "stranger") await Client.Refused(Register(new Client(vault), token), 403, "invalid_invitation");
    }

    [Fact]
    public async Task The_last_owner_cannot_step_down()
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        // With only one owner, both demotion and removal are refused with last_owner.
        await Client.Refused(ChangeMember(org, id, owner.Id, "member"), 409, "last_owner");
        await Client.Refused(ChangeMember(org, id, owner.Id, "removed"), 409, "last_owner");
        var user = await Join(vault, org, id);
        // Once a second owner exists, the first can step down to member.
        await Client.Ok(ChangeMember(org, id, user.Id, "owner"));
        Assert.Equal("member", (await Client.Ok(ChangeMember(org, id, owner.Id, "member")))["role"]!.GetValue<string>());
    }

    [Fact]
    public async Task Usernames_are_checked_and_display_names_allocated()
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        var ann = await Join(vault, org, id, displayName: "Ann");
        var second = await vault.Member();
        // " ann " is trimmed and, ignoring case, collides with "Ann", so the next free name "ann
        // (2)" is given; "ANN.B" is stored as "ann.b".
        var invite = await Client.Ok(Invite(org, id, second.Id, Crypto.Random(), username: "ANN.B", displayName: " ann "));
        Assert.Equal("ann (2)", invite["displayName"]!.GetValue<string>());
        Assert.Equal("ann.b", invite["username"]!.GetValue<string>());
        // Usernames are unique in the organization once lowercased.
        await Client.Refused(Invite(org, id, (await vault.Member()).Id, Crypto.Random(), username: "ann.b"), 409, "username_taken");
        // A username that starts with a digit is refused as invalid.
        await Client.Refused(Invite(org, id, (await vault.Member()).Id, Crypto.Random(), username: "9lives"), 400, "invalid_username");

        var annOrg = await ann.Unlock(id);
        var self = await Member(annOrg, id, ann.Id);
        // Each profile attempt is sent against the profileRevision read just before it.
        object Profile(string displayName, string? username = null) => new { scopeId = id, identityId = ann.Id, displayName, username, baseRevision = self["profileRevision"]!.GetValue<long>() };
        // "ANN (2)" matches the other invitee's allocated name when case is ignored, so Ann cannot
        // take it.
        await Client.Refused(annOrg.Act("/v1/memberships/profile", "membership.profile", Profile("ANN (2)")), 409, "display_name_taken");
        // A member may change their display name but not their username; changing the username
        // needs an owner.
        await Client.Refused(annOrg.Act("/v1/memberships/profile", "membership.profile", Profile("Ann", "annie")), 403, "owner_required_for_username");
    }

    [Fact]
    public async Task Admins_invite_members_but_only_owners_invite_admins()
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        var user = await vault.Member();
        // Without a code, the owner's admin invitation is refused as a failed MFA check, not as a
        // permission error.
        await Client.Refused(Invite(org, id, user.Id, Crypto.Random(), "admin"), 401, "invalid_or_reused_mfa");
        var admin = await Join(vault, org, id, "admin");
        Assert.Equal("admin", (await Member(org, id, admin.Id))["role"]!.GetValue<string>());
        var adminOrg = await admin.Unlock(id);
        // An admin cannot invite another admin, even with a valid code of their own.
        await Client.Refused(Invite(adminOrg, id, user.Id, Crypto.Random(), "admin", code: admin.Code()), 403, "organization_admin_required");
        // A member invitation from an admin needs no code and succeeds.
        var invitationId = (await Client.Ok(Invite(adminOrg, id, user.Id, Crypto.Random())))["id"]!.GetValue<string>();
        await Client.Ok(Accept(user, invitationId));
        // Admins cannot rename the organization or remove members.
        await Client.Refused(adminOrg.Act("/v1/organizations/update", "organization.update", new { id, ciphertext = Client.Cipher(), baseRevision = 1 }), 403, "organization_admin_required");
        await Client.Refused(ChangeMember(adminOrg, id, user.Id, "removed"), 403, "organization_admin_required");
    }

    [Fact]
    public async Task A_removed_member_is_invited_back_under_the_earlier_names()
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        var user = await Join(vault, org, id, displayName: "Bo");
        await Client.Ok(ChangeMember(org, id, user.Id, "removed"));
        // The new invitation gives no username or display name.
        var invitationId = (await Client.Ok(Invite(org, id, user.Id, Crypto.Random())))["id"]!.GetValue<string>();
        await Client.Ok(Accept(user, invitationId));
        var member = await Member(org, id, user.Id);
        Assert.True(member["active"]!.GetValue<bool>());
        // The member is active again, and the earlier display name "Bo" comes back.
        Assert.Equal("Bo", member["displayName"]!.GetValue<string>());
        // The returning member can unlock the organization again.
        await Client.Ok(Unlock(user, id));
    }

    [Theory]
    [InlineData("past", 400, "invalid_invitation")]
    [InlineData("beyond a week", 400, "invalid_invitation")]
    [InlineData("short token hash", 400, "invalid_invitation")]
    [InlineData("pending", 409, "invitation_already_pending")]
    [InlineData("member", 409, "already_member")]
    public async Task An_invitation_is_refused_at_creation(string how, int status, string error)
    {
        using var vault = new Vault();
        var (owner, org, id) = await Organization(vault);
        // The "member" case invites someone who already joined; the other cases invite a fresh
        // user.
        var user = how == "member" ? await Join(vault, org, id) : await vault.Member();
        if (how == "pending") await Client.Ok(Invite(org, id, user.Id, Crypto.Random()));
        // Expiry offsets: -1 is one second ago, 7*24*3600+60 is 604,860 seconds or a week and a
        // minute, and otherwise one hour. The short case sends 16 bytes in base64 in place of a
        // Crypto.Hash value.
        var data = await org.WithAuthority(id, new { id = "inv" + Guid.NewGuid().ToString("N")[..10], scopeId = id, recipientId = user.Id, role = "member", tokenHash = how == "short token hash" ? Crypto.B64(new byte[16]) : Crypto.Hash(Crypto.Random()), expires = Crypto.Now + how switch { "past" => -1, "beyond a week" => 7 * 24 * 3600 + 60, _ => 3600 }, username = (string?)null, displayName = (string?)null });
        // Each case builds a full, freshly signed body, so only the named field differs from a
        // valid invitation.
        await Client.Refused(org.Act("/v1/invitations", "invitation.create", data), status, error);
    }
}
