/*
 * Integration tests for the vault server's organization security features: administration reports,
 * member suspension, device blocking, access revocation, incident remediation, paged access
 * reports, custody reassignment, recovery ownership and background expiry of temporary grants.
 * Each test builds a fresh organization through Organization(), then drives the server with signed
 * actions. Share offers a grant and has the recipient accept it, Secure posts a security action
 * with the authority base and an MFA code, and Rotate re-keys items to their next epoch. Rotate
 * reads the items' current revisions from the administration report just before it posts, so it
 * must run after any change that moves those revisions.
 */
using System.Text.Json.Nodes;
using static PasswordVault.Server.Tests.Client;

namespace PasswordVault.Server.Tests;

public class SecurityTests
{
    /// <summary>An organization with a top-level group "g1" and a record "r1" in it, written by the owner.</summary>
    static async Task<(Vault Vault, Client Owner, string Org)> Organization()
    {
        // The vault is returned undisposed; each test owns it and disposes it with a using
        // declaration, except the restart test, which disposes it by hand.
        var vault = new Vault();
        var personal = await vault.Owner();
        var org = await personal.CreateOrganization();
        // Unlock yields the owner's client scoped to the new organization, and all later writes go
        // through it.
        var owner = await personal.Unlock(org);
        await Ok(owner.Write(org, "g1"));
        // r1 is a record placed under g1, so sharing or revoking g1 also reaches r1, as the tests'
        // g1/r1 assertions show.
        await Ok(owner.Write(org, "r1", "record", "g1"));
        return (vault, owner, org);
    }

    /// <summary>The owner offers rights on a group it created; the recipient accepts.</summary>
    static async Task<string> Share(Client owner, Client recipient, string org, string resourceId, string[] rights, long? expiresAt = null)
    {
        // A GUID-based suffix gives each grant a distinct id within one test run.
        var id = "gr" + Guid.NewGuid().ToString("N")[..10];
        // epoch 1 matches an item that has never been rotated; after a rotation a grant must be
        // accepted again at the new epoch, as the custody tests do with epoch 2.
        var offer = new { id, scopeId = org, resourceId, recipientId = recipient.Id, rights, offer = Cipher(), parentGrantId = "initial-" + resourceId, epoch = 1, expiresAt };
        // Offering needs the owner's authority base and MFA code, while accepting below is sent
        // without a code.
        await Ok(owner.Act("/v1/grants", "grant.offer", await owner.WithAuthority(org, offer), owner.Code()));
        await Ok(recipient.Act("/v1/grants/accept", "grant.accept", new { id, envelope = Cipher(), epoch = 1 }));
        // The grant id is returned so tests can match it against removed-grant lists or pass it to
        // Rotate for re-wrapping.
        return id;
    }

    /// <summary>A signed organization security action with the authority base and a fresh MFA code.</summary>
    static async Task<HttpResponseMessage> Secure(Client actor, string org, string route, object data)
        => await actor.Act("/v1/organizations/" + route, "organization." + route, await actor.WithAuthority(org, data), actor.Code());

    /// <summary>The custodian rotates the given items to their next epoch, re-wrapping the given
    /// grants (id, recipient, item, rights) and naming custody transfers; the items' revisions are
    /// read from the administration report.</summary>
    static async Task<HttpResponseMessage> Rotate(Client custodian, Client admin, string org, string[] ids, (string Id, string Recipient, string Resource, string[] Rights)[]? grants = null, Dictionary<string, string>? custodyTransfers = null)
    {
        // The report is read by admin, which may differ from the custodian doing the rotation, so
        // a custodian without report rights can still rotate.
        var stored = (await admin.Get($"/v1/organizations/{org}/administration"))["resource"]!.AsArray();
        // Single throws if an id is absent from the report or listed twice; each item keeps its
        // kind, parent and restriction, gets a fresh ciphertext, uses its current revision as
        // baseRevision and moves one epoch up, e.g. epoch 1 becomes 2.
        var resources = ids.Select(id => stored.Single(r => r!["id"]!.GetValue<string>() == id)!).Select(r => new { id = r["id"]!.GetValue<string>(), scopeId = org, kind = r["kind"]!.GetValue<string>(), parentId = r["parentId"]?.GetValue<string>(), restricted = r["restricted"]!.GetValue<bool>(), ciphertext = Cipher(), baseRevision = r["revision"]!.GetValue<long>(), epoch = r["epoch"]!.GetValue<int>() + 1, deleted = false }).ToArray();
        grants ??= [];
        // ToDictionary throws on a repeated grant id, so each grant may appear only once.
        var envelopes = grants.ToDictionary(g => g.Id, _ => Cipher());
        var recipients = grants.ToDictionary(g => g.Id, g => new { recipientId = g.Recipient, resourceId = g.Resource, rights = g.Rights });
        // Unlike Secure, no MFA code is sent with the rotation.
        return await custodian.Act("/v1/keys/rotate", "keys.rotate", await custodian.WithAuthority(org, new { scopeId = org, resources, envelopes, grantRecipients = recipients, custodyTransfers, accessProtocol = 2 }));
    }

    [Fact]
    public async Task Reports_show_members_access_incidents_audit_and_governance()
    {
        // Sharing g1 with read in this test is what the access, grant and audit reports below are
        // expected to reflect.
        var (vault, owner, org) = await Organization();
        using var _ = vault;
        var member = await owner.Join(org);
        await Share(owner, member, org, "g1", ["read"]);
        var admin = await owner.Get($"/v1/organizations/{org}/administration");
        // Two active members: the owner and the member who just joined.
        Assert.Equal(2, admin["overview"]!["activeMembers"]!.GetValue<int>());
        Assert.Contains(admin["grant"]!.AsArray(), g => g!["recipientId"]!.GetValue<string>() == member.Id && g["active"]!.GetValue<bool>());
        var access = await owner.Get($"/v1/organizations/{org}/access?identityId={member.Id}");
        // Read on g1 yields one row for g1 and one for its record r1, in that order.
        Assert.Equal(["g1", "r1"], access["rows"]!.AsArray().Select(r => r!["resourceId"]!.GetValue<string>()));
        Assert.All(access["rows"]!.AsArray(), r => Assert.Equal(["read"], r!["access"]!.AsArray().Select(x => x!.GetValue<string>())));
        // No suspension or revocation has happened, so the incident list is empty.
        Assert.Empty((await owner.Get($"/v1/organizations/{org}/incidents"))["items"]!.AsArray());
        var audit = (await owner.Get($"/v1/organizations/{org}/audit"))["events"]!.AsArray();
        Assert.Contains(audit, e => e!["action"]!.GetValue<string>() == "grant.offer" && e["target"]!.GetValue<string>() == "g1");
        var governance = await owner.Get($"/v1/organizations/{org}/governance");
        Assert.Equal(org, governance["policy"]!["scopeId"]!.GetValue<string>());
    }

    [Fact]
    public async Task Suspending_a_compromised_member_opens_an_incident_that_closes_once_items_are_rotated()
    {
        var (vault, owner, org) = await Organization();
        using var _ = vault;
        var member = await owner.Join(org);
        await Share(owner, member, org, "g1", ["read"]);
        // Suspending with kind compromise opens incident inc1 in the same response as the updated
        // member.
        var suspended = await Ok(Secure(owner, org, "member-security", new { scopeId = org, identityId = member.Id, suspended = true, incidentId = "inc1", reason = "phished", kind = "compromise" }));
        Assert.True(suspended["member"]!["suspended"]!.GetValue<bool>());
        var incident = suspended["incident"]!;
        // The incident lists every item the member could reach, g1 and its record r1; the ids are
        // sorted before comparing.
        Assert.Equal(["g1", "r1"], incident["items"]!.AsArray().Select(i => i!["resourceId"]!.GetValue<string>()).Order());
        // Each item targets epoch 2, one past the current epoch 1.
        Assert.All(incident["items"]!.AsArray(), i => Assert.Equal(2, i!["targetEpoch"]!.GetValue<int>()));
        Assert.True((await owner.Get("/v1/resources/r1"))["resource"]!["rotationRequired"]!.GetValue<bool>());
        // The suspended member's existing session is rejected as unauthenticated.
        await Refused(member.Http.GetAsync($"/v1/scopes/{org}/resources"), 401);
        var listed = (await owner.Get($"/v1/organizations/{org}/incidents"))["items"]!.AsArray().Single()!;
        Assert.Equal("open", listed["status"]!.GetValue<string>());

        // The incident starts at revision 1 and each accepted update raises it, so the two updates
        // use 1 and 2 and leave revision at 3.
        long revision = 1;
        foreach (var item in new[] { "g1", "r1" })
            await Ok(Secure(owner, org, "incident-update", new { scopeId = org, id = "inc1", baseRevision = revision++, resourceId = item, credentialStatus = "replaced", note = "new password" }));
        // Credentials are marked replaced but keys are not yet rotated, so closing is refused; the
        // refusal does not raise the revision.
        await Refused(Secure(owner, org, "incident-update", new { scopeId = org, id = "inc1", baseRevision = revision, close = true }), 409, "incident_remediation_incomplete");
        await Ok(Rotate(owner, owner, org, ["g1", "r1"]));
        // The same revision 3 works here, so neither the refused close nor the rotation moved the
        // incident's revision.
        var closed = await Ok(Secure(owner, org, "incident-update", new { scopeId = org, id = "inc1", baseRevision = revision, close = true }));
        Assert.Equal("closed", closed["incident"]!["status"]!.GetValue<string>());
        Assert.All(closed["incident"]!["items"]!.AsArray(), i => Assert.Equal("completed", i!["status"]!.GetValue<string>()));
        Assert.Contains((await owner.Get($"/v1/organizations/{org}/audit"))["events"]!.AsArray(), e => e!["action"]!.GetValue<string>() == "incident.closed");
    }

    [Fact]
    public async Task Device_security_ends_a_members_sessions_and_blocks_a_device()
    {
        var (vault, owner, org) = await Organization();
        using var _ = vault;
        var member = await owner.Join(org);
        // Ending sessions invalidates the member's current token at once.
        await Ok(Secure(owner, org, "device-security", new { scopeId = org, identityId = member.Id, action = "end-sessions" }));
        await Refused(member.Http.GetAsync($"/v1/scopes/{org}/resources"), 401);
        // After end-sessions the member can still unlock again, which gives a new device session
        // to block.
        var again = await member.Unlock(org);
        // Blocking needs an explicit deviceId; without one the request is refused.
        await Refused(Secure(owner, org, "device-security", new { scopeId = org, identityId = member.Id, action = "block-device" }), 400, "device_required");
        await Ok(Secure(owner, org, "device-security", new { scopeId = org, identityId = member.Id, action = "block-device", deviceId = again.DeviceId }));
        await Refused(again.Http.GetAsync($"/v1/scopes/{org}/resources"), 401);
        var devices = (await owner.Get($"/v1/organizations/{org}/administration"))["device"]!.AsArray();
        // The blocked device appears as revoked in the administration report.
        Assert.True(devices.Single(d => d!["id"]!.GetValue<string>() == again.DeviceId)!["revoked"]!.GetValue<bool>());
        // A fresh unlock from the blocked device with its own certificate and a valid assertion is
        // still refused.
        await Refused(again.Post("/auth/organization/unlock", new { organizationId = org, certificate = again.Certificate, assertion = await again.Assert("organization", again.Certificate, org), code = again.Code() }), 401);
    }

    [Fact]
    public async Task Access_revoke_removes_a_members_grant_and_opens_a_rotation_incident()
    {
        var (vault, owner, org) = await Organization();
        using var _ = vault;
        var member = await owner.Join(org);
        var grant = await Share(owner, member, org, "g1", ["read"]);
        // Revoking on g1 removes exactly the grant created by Share and marks g1 and r1 as
        // impacted.
        var revoked = await Ok(Secure(owner, org, "access-revoke", new { scopeId = org, identityId = member.Id, resourceId = "g1", reason = "left the team" }));
        Assert.Equal([grant], revoked["removed"]!.AsArray().Select(x => x!.GetValue<string>()));
        Assert.Equal(["g1", "r1"], revoked["impacted"]!.AsArray().Select(x => x!.GetValue<string>()).Order());
        Assert.Equal("access-revocation", revoked["incident"]!["kind"]!.GetValue<string>());
        Assert.DoesNotContain((await owner.Get($"/v1/organizations/{org}/access?identityId={member.Id}"))["rows"]!.AsArray(), r => r!["access"]!.AsArray().Count > 0);
        // 403 rather than 401: the member is still signed in but no longer has access to r1.
        await Refused(member.Http.GetAsync("/v1/resources/r1"), 403);
        // A second revoke finds nothing left to remove and is refused as a conflict.
        await Refused(Secure(owner, org, "access-revoke", new { scopeId = org, identityId = member.Id, resourceId = "g1", reason = "again" }), 409, "no_access_to_revoke");
    }

    [Fact]
    public async Task Reports_and_security_actions_are_refused_to_a_plain_member()
    {
        var (vault, owner, org) = await Organization();
        using var _ = vault;
        var member = await owner.Join(org);
        await Refused(member.Http.GetAsync($"/v1/organizations/{org}/administration"), 403, "organization_admin_required");
        // A plain member is refused both the report and the action, even when aiming the action at
        // the owner.
        await Refused(Secure(member, org, "member-security", new { scopeId = org, identityId = owner.Id, suspended = true, incidentId = "inc3", reason = "takeover" }), 403, "organization_admin_required");
    }

    [Fact]
    public async Task A_suspended_member_cannot_unlock_until_restored()
    {
        var (vault, owner, org) = await Organization();
        using var _ = vault;
        var member = await owner.Join(org);
        await Ok(Secure(owner, org, "member-security", new { scopeId = org, identityId = member.Id, suspended = true, incidentId = "inc2", reason = "stolen laptop" }));
        // A new device with its own certificate ensures the refusal comes from the suspension, not
        // from a stale session.
        var fresh = member.OtherDevice(); fresh.Certificate = fresh.MakeCertificate(org);
        // A suspended member is refused with 403, unlike the 401 of a blocked device.
        await Refused(fresh.Post("/auth/organization/unlock", new { organizationId = org, certificate = fresh.Certificate, assertion = await fresh.Assert("organization", fresh.Certificate, org), code = fresh.Code() }), 403);
        // Lifting the suspension needs no incident id.
        await Ok(Secure(owner, org, "member-security", new { scopeId = org, identityId = member.Id, suspended = false }));
        await member.Unlock(org);
    }

    [Fact]
    public async Task Incident_updates_need_an_independent_reviewer_the_current_revision_and_finished_items()
    {
        var (vault, owner, org) = await Organization();
        using var _ = vault;
        // The member joins with the admin role, so the refusal below rests on independence, not on
        // missing rights.
        var admin = await owner.Join(org, "admin");
        await Share(owner, admin, org, "g1", ["read"]);
        // Revoking the admin's own access opens an incident whose subject is that admin.
        var id = (await Ok(Secure(owner, org, "access-revoke", new { scopeId = org, identityId = admin.Id, resourceId = "g1", reason = "role change" })))["incident"]!["id"]!.GetValue<string>();
        // The incident's subject may not update it, even as an admin.
        await Refused(Secure(admin, org, "incident-update", new { scopeId = org, id, baseRevision = 1, note = "all fine" }), 403, "independent_incident_reviewer_required");
        // The incident is at revision 1, so baseRevision 0 is stale.
        await Refused(Secure(owner, org, "incident-update", new { scopeId = org, id, baseRevision = 0, note = "stale" }), 409, "incident_revision_conflict");
        await Ok(Rotate(owner, owner, org, ["g1", "r1"]));
        // Keys are rotated but no item has a credential status, so closing is still refused; both
        // rotation and per-item status are needed.
        await Refused(Secure(owner, org, "incident-update", new { scopeId = org, id, baseRevision = 1, close = true }), 409, "incident_remediation_incomplete");
        // "not-required" counts as a finished credential status, the same as "replaced".
        await Ok(Secure(owner, org, "incident-update", new { scopeId = org, id, baseRevision = 1, resourceId = "g1", credentialStatus = "not-required" }));
        await Ok(Secure(owner, org, "incident-update", new { scopeId = org, id, baseRevision = 2, resourceId = "r1", credentialStatus = "replaced" }));
        await Ok(Secure(owner, org, "incident-update", new { scopeId = org, id, baseRevision = 3, close = true }));
        // Even with the revision that follows the close, a further update of the closed incident
        // is refused as a revision conflict.
        await Refused(Secure(owner, org, "incident-update", new { scopeId = org, id, baseRevision = 4, note = "reopen" }), 409, "incident_revision_conflict");
    }

    [Fact]
    public async Task Access_report_pages_under_a_snapshot_that_a_change_invalidates()
    {
        var (vault, owner, org) = await Organization();
        using var _ = vault;
        var member = await owner.Join(org);
        await Share(owner, member, org, "g1", ["read"]);
        // A limit of 1 returns one row, a cursor in "after", a snapshot token, and more set to
        // true.
        var first = await owner.Get($"/v1/organizations/{org}/access?limit=1");
        Assert.True(first["more"]!.GetValue<bool>());
        var snapshot = first["snapshot"]!.GetValue<string>();
        // The second page reuses the cursor and snapshot and returns a different row.
        var second = await owner.Get($"/v1/organizations/{org}/access?limit=1&after={first["after"]}&snapshot={snapshot}");
        Assert.NotEqual(first["rows"]![0]!.ToJsonString(), second["rows"]![0]!.ToJsonString());
        await Ok(owner.Write(org, "r2", "record", "g1"));
        // Adding r2 under g1 changes the data, so continuing under the old snapshot is refused.
        await Refused(owner.Http.GetAsync($"/v1/organizations/{org}/access?limit=1&after={second["after"]}&snapshot={snapshot}"), 409, "access_snapshot_changed");
    }

    [Fact]
    public async Task Custody_of_a_group_is_reassigned_to_a_member_holding_a_durable_owner_grant()
    {
        var (vault, owner, org) = await Organization();
        using var _ = vault;
        var member = await owner.Join(org);
        // epoch 1 and baseRevision 1 are g1's values before any rotation; the same request is sent
        // twice.
        var target = new { scopeId = org, resourceId = "g1", identityId = member.Id, epoch = 1, baseRevision = 1 };
        // Before the member holds an owner grant, custody cannot move to them.
        await Refused(Secure(owner, org, "custody-reassign", target), 409, "durable_custody_recipient_required");
        var grant = await Share(owner, member, org, "g1", ["owner"]);
        var moved = await Ok(Secure(owner, org, "custody-reassign", target));
        // Reassigning g1 also moves custody of its record r1.
        Assert.Equal(["g1", "r1"], moved["affected"]!.AsArray().Select(x => x!.GetValue<string>()).Order());
        // Single asserts that the health report has exactly one entry here.
        var health = (await owner.Get($"/v1/organizations/{org}/administration"))["health"]!.AsArray().Single()!;
        Assert.Equal(member.Id, health["custodian"]!.GetValue<string>());
        // Once custody has moved, the former custodian may no longer rotate g1 and r1.
        await Refused(Rotate(owner, owner, org, ["g1", "r1"], [(grant, member.Id, "g1", ["owner"])]), 403, "rotation_custodian_required");
        // The new custodian rotates while the owner reads revisions; the member's owner grant is
        // re-wrapped for epoch 2.
        await Ok(Rotate(member, owner, org, ["g1", "r1"], [(grant, member.Id, "g1", ["owner"])]));
        // The re-wrapped grant must be accepted again at the new epoch.
        await Ok(member.Act("/v1/grants/accept", "grant.accept", new { id = grant, envelope = Cipher(), epoch = 2 }));
        Assert.Equal(2, (await member.Get("/v1/resources/r1"))["resource"]!["epoch"]!.GetValue<int>());
    }

    [Fact]
    public async Task Recovery_ownership_goes_to_the_member_who_took_custody_from_a_suspended_custodian()
    {
        var (vault, owner, org) = await Organization();
        using var _ = vault;
        var custodian = await owner.Join(org, "admin");
        // The admin is promoted to owner through a membership change, which needs the MFA code.
        await Ok(owner.Act("/v1/memberships", "membership.change", await owner.WithAuthority(org, new { scopeId = org, identityId = custodian.Id, role = "owner" }), owner.Code()));
        await Ok(custodian.Write(org, "g2"));
        var recovery = await owner.Join(org);
        var grant = "rec" + Guid.NewGuid().ToString("N")[..10];
        // The recovery grant is offered with no parent grant, unlike the grants made by Share.
        await Ok(custodian.Act("/v1/grants", "grant.offer", await custodian.WithAuthority(org, new { id = grant, scopeId = org, resourceId = "g2", recipientId = recovery.Id, rights = new[] { "recovery" }, offer = Cipher(), parentGrantId = (string?)null, epoch = 1 }), custodian.Code()));
        await Ok(recovery.Act("/v1/grants/accept", "grant.accept", new { id = grant, envelope = Cipher(), epoch = 1 }));
        await Ok(Secure(owner, org, "member-security", new { scopeId = org, identityId = custodian.Id, suspended = true, incidentId = "inc4", reason = "compromised" }));
        // While the suspended member still holds custody of g2, the recovery holder cannot be
        // given ownership.
        await Refused(Secure(owner, org, "recovery-ownership", new { scopeId = org, resourceId = "g2", identityId = recovery.Id, epoch = 1, baseRevision = 1 }), 403, "wrong_recovery_custodian");
        // The recovery holder rotates g2 and names its recovery grant as the custody transfer for
        // g2.
        await Ok(Rotate(recovery, owner, org, ["g2"], [(grant, recovery.Id, "g2", ["recovery"])], new() { ["g2"] = grant }));
        await Ok(recovery.Act("/v1/grants/accept", "grant.accept", new { id = grant, envelope = Cipher(), epoch = 2 }));
        var health = (await owner.Get($"/v1/organizations/{org}/administration"))["health"]!.AsArray().Single(h => h!["id"]!.GetValue<string>() == "g2")!;
        Assert.Equal(recovery.Id, health["custodian"]!.GetValue<string>());
        Assert.True(health["ownership"]!.GetValue<bool>());
        // The rotation changed g2's revision, so the current value is read before the ownership
        // request.
        var revision = health["revision"]!.GetValue<long>();
        // Epoch 2 is g2's epoch after the rotation.
        var owned = await Ok(Secure(owner, org, "recovery-ownership", new { scopeId = org, resourceId = "g2", identityId = recovery.Id, epoch = 2, baseRevision = revision }));
        // Ownership grants exactly the owner right, which then shows among the rights on g2.
        Assert.Equal(["owner"], owned["rights"]!.AsArray().Select(x => x!.GetValue<string>()));
        Assert.Contains("owner", (await recovery.Get("/v1/resources/g2"))["rights"]!.AsArray().Select(x => x!.GetValue<string>()));
    }

    [Fact]
    public async Task Background_maintenance_disables_an_expired_temporary_grant_without_any_request()
    {
        // No using declaration here: the vault is disposed by hand before the restart.
        var (vault, owner, org) = await Organization();
        var member = await owner.Join(org);
        // The grant expires 10 units of Crypto.Now after it is offered; the loop below waits until
        // Now has passed that point.
        var expiresAt = Crypto.Now + 10;
        var grant = await Share(owner, member, org, "g1", ["read"], expiresAt);
        while (Crypto.Now <= expiresAt) await Task.Delay(250);
        // Stops the first server before another one opens the same data directory.
        vault.Dispose();
        // The same data directory on a restarted server: its maintenance pass runs at start.
        using var restarted = new Vault(("Vault:DataDirectory", vault.Data));
        // Polls up to 100 times with 200 ms between tries, about 20 seconds in all, for the
        // disable record written by maintenance.
        GovernanceGrantDisable? disabled = null;
        for (var i = 0; i < 100 && disabled == null; i++, await Task.Delay(200))
            disabled = restarted.Store.Run(tx => tx.Get<GovernanceGrantDisable>("org-grant-disabled", grant));
        Assert.Equal("expired", disabled?.Reason);
        // Reusing the owner's access token lets the report be read on the restarted server without
        // signing in again.
        var admin = new Client(restarted); admin.Use(new JsonObject { ["accessToken"] = owner.Access });
        var incident = (await admin.Get($"/v1/organizations/{org}/incidents"))["items"]!.AsArray().Single()!;
        // The expiry opens an access-expiry incident naming the member whose grant lapsed.
        Assert.Equal(("access-expiry", member.Id), (incident["kind"]!.GetValue<string>(), incident["identityId"]!.GetValue<string>()));
        var recipient = new Client(restarted); recipient.Use(new JsonObject { ["accessToken"] = member.Access });
        var events = (await recipient.Get($"/v1/scopes/{org}/changes"))["events"]!.AsArray();
        // The member's change feed carries an access event marking the grant as expired.
        Assert.Contains(events, e => e!["kind"]!.GetValue<string>() == "access" && e["payload"]!["grantId"]?.GetValue<string>() == grant && e["payload"]!["state"]!.GetValue<string>() == "expired");
    }
}
