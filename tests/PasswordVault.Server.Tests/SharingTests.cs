/*
 * Drives sharing end to end against the in-memory server: offering, accepting, rejecting and
 * revoking grants, and the key rotations those steps call for. Each organization test starts from
 * Organization, which gives an owner session, a member session and a group g1 holding record r1.
 * Offer, Accept and Revoke wrap the signed grant actions, and Rotation reads resources back to
 * build a move to the next epoch. Personal and PersonalRotation build personal-scope statements
 * carrying a signed authority link with per-resource and per-grant views; the last test deletes
 * stored disclosures to reach the upgrade path.
 */
using System.Text.Json.Nodes;

namespace PasswordVault.Server.Tests;

public class SharingTests
{
    /// <summary>An organization with an owner and a member (both unlocked) and a group "g1" holding a record "r1".</summary>
    static async Task<(Vault Vault, Client Owner, Client Member, string Org)> Organization()
    {
        var vault = new Vault();
        var owner = await vault.Owner();
        // The organization is then used through the session Unlock returns, and that session is
        // what the tests receive as Owner.
        var org = await owner.CreateOrganization(); var admin = await owner.Unlock(org);
        var member = await admin.Join(org);
        await Client.Ok(admin.Write(org, "g1"));
        // r1 sits under g1, so a grant on g1 reaches r1: the tests read r1 through a share on g1
        // and expect r1 flagged when that share ends.
        await Client.Ok(admin.Write(org, "r1", "record", "g1"));
        return (vault, admin, member, org);
    }

    /// <summary>
    /// By default this offers g1 at epoch 1 under parent grant initial-g1; the authority revision
    /// and head come from WithAuthority, and a TOTP code is sent only when one is passed.
    /// </summary>
    static async Task<HttpResponseMessage> Offer(Client sender, string org, string id, string recipient, string[] rights, string resource = "g1", string? parent = "initial-g1", int epoch = 1, string? code = null)
        => await sender.Act("/v1/grants", "grant.offer", await sender.WithAuthority(org, new { id, scopeId = org, resourceId = resource, recipientId = recipient, rights, offer = Client.Cipher(), parentGrantId = parent, epoch }), code);

    /// <summary>
    /// epoch must match the resource's current epoch, so after one or two rotations the tests pass
    /// 2 or 3.
    /// </summary>
    static Task<HttpResponseMessage> Accept(Client recipient, string id, int epoch = 1)
        => recipient.Act("/v1/grants/accept", "grant.accept", new { id, envelope = Client.Cipher(), epoch });

    static async Task<HttpResponseMessage> Revoke(Client sender, string org, string id)
        => await sender.Act("/v1/grants/revoke", "grant.revoke", await sender.WithAuthority(org, new { id, scopeId = org }));

    /// <summary>The rotation data moving the given resources (current revision and epoch read back) to epoch + 1.</summary>
    static async Task<JsonObject> Rotation(Client owner, string org, params string[] ids)
    {
        var resources = new JsonArray();
        foreach (var id in ids)
        {
            // The kind, parent, revision and epoch are read back from the server, so the entry
            // matches stored state: g1 at epoch 1 and revision n becomes epoch 2 with baseRevision
            // n.
            var r = (await owner.Get($"/v1/resources/{id}"))["resource"]!;
            resources.Add(new JsonObject { ["id"] = id, ["scopeId"] = org, ["kind"] = r["kind"]!.GetValue<string>(), ["parentId"] = r["parentId"]?.GetValue<string>(), ["restricted"] = false, ["ciphertext"] = Client.Cipher(), ["baseRevision"] = r["revision"]!.GetValue<long>(), ["epoch"] = r["epoch"]!.GetValue<int>() + 1 });
        }
        // envelopes and grantRecipients start empty, and PersonalRotation fills them for its
        // share; the authority fields are read at call time, so a rotation built before a later
        // authority change carries stale values.
        return await owner.WithAuthority(org, new JsonObject { ["scopeId"] = org, ["resources"] = resources, ["envelopes"] = new JsonObject(), ["grantRecipients"] = new JsonObject(), ["accessProtocol"] = 2 });
    }

    [Fact]
    public async Task Offer_accept_read_revoke_and_rotate()
    {
        var (vault, owner, member, org) = await Organization();
        using var _ = vault;
        // Before any grant exists, the member's organization session cannot read r1.
        await Client.Refused(member.Http.GetAsync("/v1/resources/r1"), 403, "resource_forbidden");
        await Client.Ok(Offer(owner, org, "share1", member.Id, ["read"]));
        // The offer appears in the recipient's grant list as pending until it is accepted.
        var listed = (await member.Get("/v1/grants"))["grants"]!.AsArray().Single(g => g!["id"]!.GetValue<string>() == "share1")!;
        Assert.Equal("pending", listed["state"]!.GetValue<string>());
        await Client.Ok(Accept(member, "share1"));
        Assert.Equal("r1", (await member.Get("/v1/resources/r1"))["resource"]!["id"]!.GetValue<string>());

        // Revoking an accepted grant answers rotationRequired, takes read access away at once, and
        // flags r1 for rotation.
        Assert.True((await Client.Ok(Revoke(owner, org, "share1")))["rotationRequired"]!.GetValue<bool>());
        await Client.Refused(member.Http.GetAsync("/v1/resources/r1"), 403, "resource_forbidden");
        Assert.True((await owner.Get("/v1/resources/r1"))["resource"]!["rotationRequired"]!.GetValue<bool>());

        var rotation = await Rotation(owner, org, "g1", "r1");
        // This rotation is signed with jti rot1 but not sent yet; only its hash is registered by
        // the fence below, which names g1 and r1.
        var pendingProof = owner.Action("keys.rotate", rotation, "rot1");
        var fence = await owner.WithAuthority(org, new { scopeId = org, rotationId = "rot1", rotationHash = Crypto.Hash(pendingProof), resourceIds = new[] { "g1", "r1" } });
        await Client.Ok(owner.Act("/v1/keys/rotation-fence", "keys.rotation-fence", fence, extra: new { rotationProof = pendingProof }));
        // The held proof carries the authority revision read before the fence, and sending it is
        // refused with authority_revision_conflict; a rotation built afresh is then accepted.
        await Client.Refused(owner.Post("/v1/keys/rotate", new { signed = pendingProof }), 409, "authority_revision_conflict");
        var rotated = await Client.Ok(owner.Act("/v1/keys/rotate", "keys.rotate", await Rotation(owner, org, "g1", "r1")));
        Assert.Equal(2, rotated["rotated"]!.AsArray().Count);
        var r1 = (await owner.Get("/v1/resources/r1"))["resource"]!;
        Assert.Equal(2, r1["epoch"]!.GetValue<int>());
        // Both resources moved, so r1 is now at epoch 2 and no longer flagged.
        Assert.False(r1["rotationRequired"]!.GetValue<bool>());
    }

    [Fact]
    public async Task A_rejected_offer_cannot_be_accepted_and_asks_for_rotation()
    {
        var (vault, owner, member, org) = await Organization();
        using var _ = vault;
        await Client.Ok(Offer(owner, org, "share1", member.Id, ["read"]));
        // After a reject the offer cannot be accepted, the owner sees it as rejected, and g1 is
        // flagged for rotation.
        await Client.Ok(member.Act("/v1/grants/reject", "grant.reject", new { id = "share1" }));
        await Client.Refused(Accept(member, "share1"), 403, "invalid_grant");
        Assert.Equal("rejected", (await owner.Get("/v1/grants"))["grants"]!.AsArray().Single(g => g!["id"]!.GetValue<string>() == "share1")!["state"]!.GetValue<string>());
        Assert.True((await owner.Get("/v1/resources/g1"))["resource"]!["rotationRequired"]!.GetValue<bool>());
    }

    [Fact]
    public async Task A_share_from_history_is_prepared_by_rotation_then_offered()
    {
        var (vault, owner, member, org) = await Organization();
        using var _ = vault;
        var prepare = await Rotation(owner, org, "g1", "r1");
        // shareId and shareRootId turn the rotation into preparation of share2 rooted at g1,
        // moving g1 and r1 to epoch 2 before any offer exists.
        prepare["shareId"] = "share2"; prepare["shareRootId"] = "g1";
        await Client.Ok(owner.Act("/v1/keys/rotate", "keys.rotate", prepare));
        // While that preparation is open, a new write under g1 is refused.
        await Client.Refused(owner.Write(org, "r2", "record", "g1"), 409, "sharing_preparation_in_progress");
        // The offer names the prepared epoch 2 with historyPolicy from-share, and the member reads
        // r1 at epoch 2 once it is accepted.
        var offer = await owner.WithAuthority(org, new { id = "share2", scopeId = org, resourceId = "g1", recipientId = member.Id, rights = new[] { "read" }, offer = Client.Cipher(), parentGrantId = "initial-g1", epoch = 2, historyPolicy = "from-share" });
        await Client.Ok(owner.Act("/v1/grants", "grant.offer", offer));
        await Client.Ok(Accept(member, "share2", 2));
        Assert.Equal(2, (await member.Get("/v1/resources/r1"))["resource"]!["epoch"]!.GetValue<int>());
        // Once the prepared share has been offered and accepted, writes under g1 succeed again.
        await Client.Ok(owner.Write(org, "r2", "record", "g1", epoch: 1));
    }

    [Fact]
    public async Task Cancelling_a_prepared_share_flags_its_subtree_for_rotation()
    {
        var (vault, owner, member, org) = await Organization();
        using var _ = vault;
        var prepare = await Rotation(owner, org, "g1", "r1");
        prepare["shareId"] = "share2"; prepare["shareRootId"] = "g1";
        await Client.Ok(owner.Act("/v1/keys/rotate", "keys.rotate", prepare));
        // Cancelling needs a TOTP code and answers with the restricted subtree, sorted here so the
        // check does not depend on its order.
        var cancel = await Client.Ok(owner.Act("/v1/organizations/sharing-cancel", "organization.sharing-cancel", await owner.WithAuthority(org, new { scopeId = org, shareId = "share2", rootId = "g1" }), owner.Code()));
        Assert.Equal(["g1", "r1"], cancel["restricted"]!.AsArray().Select(x => x!.GetValue<string>()).Order());
        // After the cancel, writes under g1 wait for its rotation, and the prepared share2 offer
        // is refused too.
        await Client.Refused(owner.Write(org, "r2", "record", "g1", epoch: 1), 409, "ancestor_key_rotation_required");
        var offer = await owner.WithAuthority(org, new { id = "share2", scopeId = org, resourceId = "g1", recipientId = member.Id, rights = new[] { "read" }, offer = Client.Cipher(), parentGrantId = "initial-g1", epoch = 2, historyPolicy = "from-share" });
        await Client.Refused(owner.Act("/v1/grants", "grant.offer", offer), 409, "resource_rotation_required");
    }

    [Fact]
    public async Task Offers_outside_the_rules_are_refused()
    {
        var (vault, owner, member, org) = await Organization();
        using var _ = vault;
        // g1 is still at epoch 1, so an offer at epoch 2 is stale.
        await Client.Refused(Offer(owner, org, "stale", member.Id, ["read"], epoch: 2), 409, "stale_grant_epoch");
        // A record cannot receive the share right.
        await Client.Refused(Offer(owner, org, "onrecord", member.Id, ["read", "share"], resource: "r1"), 400, "record_cannot_delegate_sharing");
        // A recovery grant without a parent grant needs a TOTP code: without one it gets 401, with
        // one it passes.
        await Client.Refused(Offer(owner, org, "recovery", member.Id, ["recovery"], parent: null), 401, "invalid_or_reused_mfa");
        await Client.Ok(Offer(owner, org, "recovery", member.Id, ["recovery"], parent: null, code: owner.Code()));
        await Client.Ok(Offer(owner, org, "share1", member.Id, ["read", "share"]));
        await Client.Ok(Accept(member, "share1"));
        // A grant under share1 may not carry rights share1 lacks: write is refused, while read
        // alone passes.
        await Client.Refused(Offer(member, org, "wider", owner.Id, ["read", "write"], parent: "share1"), 403, "resource_forbidden");
        await Client.Ok(Offer(member, org, "narrow", owner.Id, ["read"], parent: "share1"));
    }

    [Fact]
    public async Task A_revoked_offer_cannot_be_accepted()
    {
        var (vault, owner, member, org) = await Organization();
        using var _ = vault;
        await Client.Ok(Offer(owner, org, "share1", member.Id, ["read"]));
        // The pending offer is revoked before acceptance; accepting then fails, and a second
        // revoke hits the already revoked state.
        await Client.Ok(Revoke(owner, org, "share1"));
        await Client.Refused(Accept(member, "share1"), 403, "invalid_grant");
        await Client.Refused(Revoke(owner, org, "share1"), 409, "invalid_grant_state");
    }

    [Fact]
    public async Task A_rotation_leaving_out_the_flagged_parent_group_is_refused()
    {
        var (vault, owner, member, org) = await Organization();
        using var _ = vault;
        await Client.Ok(Offer(owner, org, "share1", member.Id, ["read"]));
        await Client.Ok(Accept(member, "share1"));
        await Client.Ok(Revoke(owner, org, "share1"));
        // The revoke flagged both g1 and r1, so r1 cannot rotate alone while its flagged parent g1
        // stays behind; once g1 is rotated, r1 rotates alone.
        await Client.Refused(owner.Act("/v1/keys/rotate", "keys.rotate", await Rotation(owner, org, "r1")), 409, "ancestor_key_rotation_required");
        await Client.Ok(owner.Act("/v1/keys/rotate", "keys.rotate", await Rotation(owner, org, "g1")));
        await Client.Ok(owner.Act("/v1/keys/rotate", "keys.rotate", await Rotation(owner, org, "r1")));
    }

    /// <summary>Posts a personal-scope statement with its authority link and, for a rotation, a view of
    /// each resource and grant, all signed over the statement's own claims.</summary>
    static async Task<HttpResponseMessage> Personal(Client c, string path, string op, JsonObject data, string[] resources, string[] grants, string? code = null)
    {
        // iat and jti are shared by every signature in one call, so the statement, its views and
        // the link carry the same claims except op and data.
        var scope = data["scopeId"]!.GetValue<string>(); var iat = Crypto.Now; var jti = Guid.NewGuid().ToString("N");
        string Sign(string o, JsonNode d) => Client.Jws(c.ContentKey, "pv-action+jwt", new { iss = c.Id, sub = c.DeviceId, aud = Vault.Origin + "/v1", iat, exp = iat + 120, jti, op = o, data = d });
        // The hash of this statement becomes originalProofHash in each view and entry in the link.
        var signed = Sign(op, data);
        // Pick copies only the named key into a new object, or gives an empty one for null, so a
        // resource view carries no envelopes or recipients.
        JsonObject Pick(JsonNode? from, string? key) => key == null ? new() : new() { [key] = from![key]!.DeepClone() };
        JsonObject Projection(string kind, JsonNode resource, string? grant) => new() { ["scopeId"] = scope, ["authorityRevision"] = data["authorityRevision"]!.DeepClone(), ["authorityPrevious"] = data["authorityPrevious"]?.DeepClone(), ["originalProofHash"] = Crypto.Hash(signed), ["projection"] = kind, ["resources"] = new JsonArray(resource), ["envelopes"] = Pick(data["envelopes"], grant), ["grantRecipients"] = Pick(data["grantRecipients"], grant), ["accessProtocol"] = 2 };
        // Only keys.rotate gets views; any other op leaves both view maps empty, and the link then
        // lists no views.
        var items = op == "keys.rotate" ? data["resources"]!.AsArray().ToDictionary(r => r!["id"]!.GetValue<string>(), r => r!) : [];
        // Each resource view is a signed projection holding that resource's entry alone.
        var resourceViews = items.ToDictionary(p => p.Key, p => Sign(op, Projection("resource", p.Value.DeepClone(), null)));
        // Each grant finds its resource through grantRecipients: pshare names pg, so its view
        // holds pg's id, epoch and baseRevision plus pshare's envelope and recipient entry.
        var grantViews = op == "keys.rotate" ? grants.ToDictionary(g => g, g => { var r = items[data["grantRecipients"]![g]!["resourceId"]!.GetValue<string>()]; return Sign(op, Projection("grant", new JsonObject { ["id"] = r["id"]!.DeepClone(), ["scopeId"] = scope, ["epoch"] = r["epoch"]!.DeepClone(), ["baseRevision"] = r["baseRevision"]!.DeepClone() }, g)); }) : [];
        // Ids in the link are hashes of scope, kind and id, such as scope/resource/pg, not the raw
        // ids.
        string H(string kind, string id) => Crypto.Hash($"{scope}/{kind}/{id}");
        // The hashes are sorted ordinally, so the link does not depend on the order the ids were
        // passed in.
        JsonArray Ids(string kind, string[] ids) => new(ids.Select(id => (JsonNode?)H(kind, id)).OrderBy(x => x!.GetValue<string>(), StringComparer.Ordinal).ToArray());
        // Each view is listed as the hash of its signed token, keyed by the hashed id.
        JsonObject Views(string kind, Dictionary<string, string> views) => new(views.Select(p => KeyValuePair.Create(H(kind, p.Key), (JsonNode?)Crypto.Hash(p.Value))));
        // The link binds the authority revision and head, the statement's hash, its op and the
        // hashed ids and views, and is signed as authority.link.
        var link = new JsonObject { ["scopeId"] = scope, ["authorityRevision"] = data["authorityRevision"]!.DeepClone(), ["authorityPrevious"] = data["authorityPrevious"]?.DeepClone(), ["entry"] = Crypto.Hash(signed), ["operation"] = op, ["resourceIds"] = Ids("resource", resources), ["grantIds"] = Ids("grant", grants), ["resourceViews"] = Views("resource", resourceViews), ["grantViews"] = Views("grant", grantViews) };
        return await c.Post(path, new { signed, code, authorityLink = Sign("authority.link", link), resourceViews, grantViews });
    }

    static async Task<HttpResponseMessage> PersonalRotation(Client owner, string scope, string recipient)
    {
        var data = await Rotation(owner, scope, "pg");
        // The rotation carries one envelope and recipient entry for pshare, granting owner on pg
        // to the recipient.
        data["envelopes"] = new JsonObject { ["pshare"] = Client.Cipher() };
        data["grantRecipients"] = new JsonObject { ["pshare"] = new JsonObject { ["recipientId"] = recipient, ["resourceId"] = "pg", ["rights"] = new JsonArray("owner") } };
        return await Personal(owner, "/v1/keys/rotate", "keys.rotate", data, ["pg"], ["pshare"]);
    }

    [Fact]
    public async Task A_personal_rotation_discloses_views_and_a_missing_view_asks_for_an_upgrade()
    {
        // Public mode gives the owner a personal scope, named personal- followed by the owner's
        // identity.
        using var vault = new Vault(("Vault:Mode", "Public"));
        var owner = await vault.Owner(); var friend = await vault.Member(); var scope = "personal-" + owner.Id;
        await Client.Ok(owner.Act("/v1/resources", "resource.write", new { id = "pg", scopeId = scope, kind = "group", parentId = (string?)null, restricted = false, ciphertext = Client.Cipher(), baseRevision = 0, epoch = 1 }));
        var offer = await owner.WithAuthority(scope, new { id = "pshare", scopeId = scope, resourceId = "pg", recipientId = friend.Id, rights = new[] { "owner" }, offer = Client.Cipher(), parentGrantId = (string?)null, epoch = 1 });
        // In a personal scope a plain signed offer is refused; the same offer sent through
        // Personal with its authority link passes.
        await Client.Refused(owner.Act("/v1/grants", "grant.offer", offer), 409, "personal_authority_link_required");
        await Client.Ok(Personal(owner, "/v1/grants", "grant.offer", offer, ["pg"], ["pshare"]));
        await Client.Ok(Accept(friend, "pshare"));
        // The rotation moves pg to epoch 2, and the friend accepts pshare again at that epoch.
        await Client.Ok(PersonalRotation(owner, scope, friend.Id));
        await Client.Ok(Accept(friend, "pshare", 2));
        var seen = (await friend.Get("/v1/resources/pg"))["resource"]!;
        Assert.Equal(2, seen["epoch"]!.GetValue<int>());
        Assert.False(seen["authorizationUpgradeRequired"]!.GetValue<bool>());
        // The proof the friend gets back is a keys.rotate token whose data is the resource
        // projection, not the owner's full statement.
        Assert.Equal("keys.rotate", Crypto.Text(Crypto.Peek(seen["proof"]!.GetValue<string>()), "op"));
        Assert.Equal("resource", Crypto.Text(Crypto.Peek(seen["proof"]!.GetValue<string>()).GetProperty("data"), "projection"));

        // A store written before views were kept holds the rotation without them.
        vault.Store.Run(tx => { foreach (var d in tx.List<AuthorityDisclosure>("authority-disclosure", scope)) tx.Remove("authority-disclosure", d.ProofHash); return 0; });
        // Without a stored view the friend is asked to upgrade and gets empty ciphertext.
        seen = (await friend.Get("/v1/resources/pg"))["resource"]!;
        Assert.True(seen["authorizationUpgradeRequired"]!.GetValue<bool>());
        Assert.Equal("", seen["ciphertext"]!.GetValue<string>());
        var upgrade = await owner.WithAuthority(scope, new JsonObject { ["scopeId"] = scope, ["legacyGrants"] = new JsonArray() });
        // approvalBindingRevision is set to the authority revision just read; the upgrade lists no
        // legacy grants and is sent with a TOTP code.
        upgrade["approvalBindingRevision"] = upgrade["authorityRevision"]!.GetValue<long>();
        await Client.Ok(Personal(owner, "/v1/organizations/authorization-upgrade", "organization.authorization-upgrade", upgrade, [], [], owner.Code()));
        // After the upgrade pg must rotate again; that rotation to epoch 3 stores views anew, so
        // the friend is no longer asked to upgrade.
        Assert.True((await owner.Get("/v1/resources/pg"))["resource"]!["rotationRequired"]!.GetValue<bool>());
        await Client.Ok(PersonalRotation(owner, scope, friend.Id));
        await Client.Ok(Accept(friend, "pshare", 3));
        Assert.False((await friend.Get("/v1/resources/pg"))["resource"]!["authorizationUpgradeRequired"]!.GetValue<bool>());
    }
}
