/*
 * Drives the vault server's HTTP API end to end. It writes encrypted items into an organization
 * scope or a user's personal scope, then checks revisions, history, paging of listings and change
 * feeds, the authority journal, grant sharing, conflicts, size limits and fragmented answers.
 * Small helpers build the personal scope id, write personal items, pull arrays out of JSON pages
 * and flatten change events into "kind:id" strings so their order can be compared as one array.
 * Offer signs a grant offer and, beside it, a second token that links the offer into the personal
 * authority journal by its hash.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PasswordVault.Server.Tests;

public class ItemTests
{
    /// <summary>
    /// The personal scope id is built from the user id, so a user "u1" gets "personal-u1"; scope
    /// URLs in these tests are formed from it.
    /// </summary>
    static string Scope(Client user) => "personal-" + user.Id;
    /// <summary>Writes an item in the user's personal scope, which the authority journal does not cover.</summary>
    static Task<HttpResponseMessage> Put(Client user, string id, string kind = "group", string? parentId = null, long baseRevision = 0, bool deleted = false, string? ciphertext = null)
        => user.Act("/v1/resources", "resource.write", new { id, scopeId = Scope(user), kind, parentId, restricted = false, ciphertext = ciphertext ?? Client.Cipher(), baseRevision, epoch = 1, deleted });
    /// <summary>
    /// The null-forgiving operator means a page without the named property throws when AsArray is
    /// called on null, rather than yielding an empty array.
    /// </summary>
    static JsonArray Items(JsonNode page, string name) => page[name]!.AsArray();
    /// <summary>
    /// Each change event becomes its kind, a colon and its object id, so a resource event for g1
    /// reads "resource:g1"; two events for the same object appear as two equal strings.
    /// </summary>
    static string[] Ids(JsonNode changes) => [.. Items(changes, "events").Select(e => e!["kind"]!.GetValue<string>() + ":" + e["objectId"]!.GetValue<string>())];

    /// <summary>Offers an owner grant on a personal item, signed against the journal head, with the
    /// authority link a personal-scope client signs beside the action (same iss, sub, aud, iat, exp, jti).</summary>
    static async Task<HttpResponseMessage> Offer(Client owner, string grantId, string resourceId, string recipientId, bool link = true)
    {
        var scope = Scope(owner);
        // The returned data is indexed below for authorityRevision and authorityPrevious, so the
        // link can repeat the journal position the offer was signed against.
        var data = await owner.WithAuthority(scope, new { id = grantId, resourceId, recipientId, rights = new[] { "owner" }, offer = Client.Cipher(), parentGrantId = (string?)null, epoch = 1, scopeId = scope });
        // Both tokens copy this one claim set, so iss, sub, aud, iat, exp and jti match between
        // offer and link; exp is 120 seconds after iat.
        var claims = new Dictionary<string, object?> { ["iss"] = owner.Id, ["sub"] = owner.DeviceId, ["aud"] = Vault.Origin + "/v1", ["iat"] = Crypto.Now, ["exp"] = Crypto.Now + 120, ["jti"] = Guid.NewGuid().ToString("N") };
        // A fresh dictionary is built from the claims so that adding op and data here leaves the
        // shared claims unchanged for the link.
        var signed = Client.Jws(owner.ContentKey, "pv-action+jwt", new Dictionary<string, object?>(claims) { ["op"] = "grant.offer", ["data"] = data });
        // The link commits to the offer through its hash as entry and names the touched resource
        // and grant only by hashes of "scope/resource/id" and "scope/grant/id"; the view maps stay
        // empty because an offer has no per-item views.
        var payload = new { scopeId = scope, authorityRevision = data["authorityRevision"], authorityPrevious = data["authorityPrevious"], entry = Crypto.Hash(signed), operation = "grant.offer",
            resourceIds = new[] { Crypto.Hash($"{scope}/resource/{resourceId}") }, grantIds = new[] { Crypto.Hash($"{scope}/grant/{grantId}") }, resourceViews = new { }, grantViews = new { } };
        // With link false the body carries a null authorityLink, the case expected to be refused
        // with personal_authority_link_required.
        var authorityLink = link ? Client.Jws(owner.ContentKey, "pv-action+jwt", new Dictionary<string, object?>(claims) { ["op"] = "authority.link", ["data"] = payload }) : null;
        return await owner.Post("/v1/grants", new { signed, authorityLink });
    }

    [Fact]
    public async Task Organization_item_life_cycle()
    {
        using var vault = new Vault();
        var owner = await vault.Owner();
        var org = await owner.CreateOrganization();
        var session = await owner.Unlock(org);
        // A top-level group g1 is written, then a record r1 whose parent is g1.
        await Client.Ok(session.Write(org, "g1"));
        await Client.Ok(session.Write(org, "r1", "record", "g1"));
        // baseRevision names the revision being replaced, so editing revision 1 yields revision 2.
        var edited = await Client.Ok(session.Write(org, "r1", "record", "g1", baseRevision: 1));
        Assert.Equal(2, edited["revision"]!.GetValue<long>());
        Assert.Equal(edited["ciphertext"]!.GetValue<string>(), (await session.Get("/v1/resources/r1"))["resource"]!["ciphertext"]!.GetValue<string>());
        Assert.Equal(1, (await session.Get("/v1/resources/r1/revisions/1"))["resource"]!["revision"]!.GetValue<long>());
        Assert.Equal([1L, 2L], Items(await session.Get("/v1/resources/r1/history"), "revisions").Select(r => r!["revision"]!.GetValue<long>()));
        // With limit=1 only g1 comes back and moreAvailable is set; passing after=g1 then yields
        // r1 alone, so the item id serves as the listing cursor.
        var first = await session.Get($"/v1/scopes/{org}/resources?limit=1");
        Assert.Equal("g1", Items(first, "resources")[0]!["resource"]!["id"]!.GetValue<string>());
        Assert.True(first["moreAvailable"]!.GetValue<bool>());
        Assert.Equal("r1", Items(await session.Get($"/v1/scopes/{org}/resources?after=g1"), "resources").Single()!["resource"]!["id"]!.GetValue<string>());
        // Deletion is an ordinary write with deleted true against the current revision 2;
        // afterwards the listing holds only g1.
        await Client.Ok(session.Write(org, "r1", "record", "g1", baseRevision: 2, deleted: true));
        Assert.Single(Items(await session.Get($"/v1/scopes/{org}/resources"), "resources"));
        var changes = await session.Get($"/v1/scopes/{org}/changes");
        // Although r1 was written three times, the feed holds one event for it after the scope
        // event, and that event's payload shows the deleted state.
        Assert.Equal(["scope:" + org, "resource:g1", "resource:r1"], Ids(changes));
        Assert.True(Items(changes, "events")[2]!["payload"]!["deleted"]!.GetValue<bool>());
        // Paging the feed with limit=1 returns the scope event and a next cursor; resuming from it
        // yields the two resource events.
        var page = await session.Get($"/v1/scopes/{org}/changes?limit=1");
        Assert.Equal(["scope:" + org], Ids(page));
        Assert.True(page["more"]!.GetValue<bool>());
        Assert.Equal(["resource:g1", "resource:r1"], Ids(await session.Get($"/v1/scopes/{org}/changes?after={page["next"]}")));
        // Resuming from the cursor of the complete feed returns no events.
        Assert.Empty(Items(await session.Get($"/v1/scopes/{org}/changes?after={changes["next"]}"), "events"));
        // Only the creation of the top-level group is journaled; the record writes are checked against its head.
        var journal = await session.Get($"/v1/scopes/{org}/authorization");
        Assert.Equal(1, journal["authorityRevision"]!.GetValue<long>());
        // The single journal statement's proof is decoded to check that its data names g1.
        Assert.Equal("g1", Crypto.Peek(Items(journal, "statements").Single()!["proof"]!.GetValue<string>()).GetProperty("data").GetProperty("id").GetString());
        Assert.Equal(["g1", "r1"], Items(journal, "creations").Select(c => c!["id"]!.GetValue<string>()));
        // The snapshot token from the journal is passed back with after=1 and proofRefs=1; only a
        // successful answer is checked.
        await Client.Ok(session.Http.GetAsync($"/v1/scopes/{org}/authorization?after=1&snapshot={journal["snapshot"]}&proofRefs=1"));
    }

    [Fact]
    public async Task Personal_item_life_cycle()
    {
        // Personal-scope tests run the vault with Vault:Mode set to Public.
        using var vault = new Vault(("Vault:Mode", "Public"));
        var owner = await vault.Owner();
        await Client.Ok(Put(owner, "g1"));
        await Client.Ok(Put(owner, "r1", "record", "g1"));
        // The positional 1 after the parent id is baseRevision, so this edit replaces revision 1.
        Assert.Equal(2, (await Client.Ok(Put(owner, "r1", "record", "g1", 1)))["revision"]!.GetValue<long>());
        Assert.Equal(2, Items(await owner.Get("/v1/resources/r1/history"), "revisions").Count);
        Assert.Equal(1, (await owner.Get("/v1/resources/r1/revisions/1"))["resource"]!["revision"]!.GetValue<long>());
        await Client.Ok(Put(owner, "r1", "record", "g1", 2, deleted: true));
        // After deletion the owner's read is refused with 403 resource_forbidden, not 404.
        await Client.Refused(owner.Http.GetAsync("/v1/resources/r1"), 403, "resource_forbidden");
        Assert.Equal(["resource:g1", "resource:r1"], Ids(await owner.Get($"/v1/scopes/{Scope(owner)}/changes")));
        var journal = await owner.Get($"/v1/scopes/{Scope(owner)}/authorization");
        // Personal writes add no journal statements, so the revision stays 0, yet creations still
        // list g1 and r1.
        Assert.Equal(0, journal["authorityRevision"]!.GetValue<long>());
        Assert.Empty(Items(journal, "statements"));
        Assert.Equal(["g1", "r1"], Items(journal, "creations").Select(c => c!["id"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Personal_journal_entries_carry_the_authority_link()
    {
        using var vault = new Vault(("Vault:Mode", "Public"));
        var owner = await vault.Owner();
        var friend = await vault.Member();
        var other = await vault.Member();
        await Client.Ok(Put(owner, "g1"));
        await Client.Ok(Put(owner, "r1", "record", "g1"));
        await Client.Ok(Put(owner, "g2"));
        // An offer sent without its authority link is expected to be refused with 409.
        await Client.Refused(Offer(owner, "s1", "g1", friend.Id, link: false), 409, "personal_authority_link_required");
        await Client.Ok(Offer(owner, "s1", "g1", friend.Id));
        var journal = await owner.Get($"/v1/scopes/{Scope(owner)}/authorization");
        var entry = Items(journal, "statements").Single()!;
        Assert.Equal(1, journal["authorityRevision"]!.GetValue<long>());
        // In the personal scope the journal head equals the hash of the entry's authority link,
        // not of its proof.
        Assert.Equal(Crypto.Hash(entry["authorityLink"]!.GetValue<string>()), journal["authorityHead"]!.GetValue<string>());
        // A second offer shares g2 with another member, giving the journal a statement the friend
        // is not party to.
        await Client.Ok(Offer(owner, "s2", "g2", other.Id));
        await Client.Ok(friend.Act("/v1/grants/accept", "grant.accept", new { id = "s1", envelope = Client.Cipher(), epoch = 1 }));
        // The recipient sees its own grant and the items under it, not the owner's other group.
        var changes = await friend.Get($"/v1/scopes/{Scope(owner)}/changes");
        // The friend's feed holds g1, r1 beneath it and two events for grant s1; the later one's
        // payload state is accepted.
        Assert.Equal(["resource:g1", "resource:r1", "grant:s1", "grant:s1"], Ids(changes));
        Assert.Equal("accepted", Items(changes, "events")[3]!["payload"]!["state"]!.GetValue<string>());
        // The owner's own feed of this scope is expected to contain no event for grant s1.
        Assert.DoesNotContain("grant:s1", Ids(await owner.Get($"/v1/scopes/{Scope(owner)}/changes")));
        var shared = await friend.Get($"/v1/scopes/{Scope(owner)}/authorization");
        // Its own offer comes whole; the offer to someone else shrinks to its link and proof digest.
        var statements = Items(shared, "statements");
        Assert.Equal(entry["proof"]!.GetValue<string>(), statements[0]!["proof"]!.GetValue<string>());
        var hidden = Items(await owner.Get($"/v1/scopes/{Scope(owner)}/authorization"), "statements")[1]!;
        // For the other member's offer the friend receives only the hash of the proof, while the
        // authority link is passed through unchanged.
        Assert.Equal(Crypto.Hash(hidden["proof"]!.GetValue<string>()), statements[1]!["proof"]!.GetValue<string>());
        Assert.Equal(hidden["authorityLink"]!.GetValue<string>(), statements[1]!["authorityLink"]!.GetValue<string>());
        Assert.Equal(["g1", "r1"], Items(shared, "creations").Select(c => c!["id"]!.GetValue<string>()));
        Assert.NotEmpty((await friend.Get("/v1/resources/r1"))["resource"]!["ciphertext"]!.GetValue<string>());
        // The friend may read r1 but its history is refused with 403
        // history_requires_key_custodian.
        await Client.Refused(friend.Http.GetAsync("/v1/resources/r1/history"), 403, "history_requires_key_custodian");
        await Client.Refused(friend.Http.GetAsync("/v1/resources/g2"), 403, "resource_forbidden");
    }

    [Fact]
    public async Task A_stale_base_revision_conflicts()
    {
        using var vault = new Vault(("Vault:Mode", "Public"));
        var owner = await vault.Owner();
        await Client.Ok(Put(owner, "g1"));
        // Writing with baseRevision 1 moves g1 to revision 2; repeating base 1, for an edit or a
        // delete, is expected to conflict and leave revision 2 in place.
        await Client.Ok(Put(owner, "g1", baseRevision: 1));
        await Client.Refused(Put(owner, "g1", baseRevision: 1), 409, "revision_conflict");
        await Client.Refused(Put(owner, "g1", baseRevision: 1, deleted: true), 409, "revision_conflict");
        Assert.Equal(2, (await owner.Get("/v1/resources/g1"))["resource"]!["revision"]!.GetValue<long>());
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    [InlineData(2, false)]
    public async Task A_wrong_authority_base_conflicts(long revision, bool wrongHead)
    {
        using var vault = new Vault();
        var owner = await vault.Owner();
        var org = await owner.CreateOrganization();
        var session = await owner.Unlock(org);
        // After the one g1 write, the journal head is read so each case can be built against it.
        await Client.Ok(session.Write(org, "g1"));
        var head = (await session.Get($"/v1/scopes/{org}/authorization"))["authorityHead"]!.GetValue<string>();
        // Each case misses the journal state: revision 0 with no previous hash, revision 1 with
        // the hash of an unrelated string, or revision 2 with the real head.
        var data = new { id = "r1", scopeId = org, kind = "record", parentId = "g1", restricted = false, ciphertext = Client.Cipher(), baseRevision = 0, epoch = 1, deleted = false, accessProtocol = 2, authorityRevision = revision, authorityPrevious = revision == 0 ? null : wrongHead ? Crypto.Hash("other") : head };
        await Client.Refused(session.Act("/v1/resources", "resource.write", data), 409, "authority_revision_conflict");
        // The refused write stores nothing, so r1 reads as 404.
        await Client.Refused(session.Http.GetAsync("/v1/resources/r1"), 404);
    }

    [Theory]
    [InlineData(31)]
    [InlineData(1024 * 1024 + 1)]
    public async Task Ciphertext_too_small_or_too_large_is_refused(int bytes)
    {
        using var vault = new Vault(("Vault:Mode", "Public"));
        var owner = await vault.Owner();
        // Both a 31-byte and a 1,048,577-byte ciphertext are expected to be refused with 413
        // invalid_ciphertext.
        await Client.Refused(Put(owner, "g1", ciphertext: Client.Cipher(bytes)), 413, "invalid_ciphertext");
    }

    [Fact]
    public async Task A_non_member_cannot_read()
    {
        using var vault = new Vault();
        var owner = await vault.Owner();
        var org = await owner.CreateOrganization();
        var session = await owner.Unlock(org);
        await Client.Ok(session.Write(org, "g1"));
        var stranger = await vault.Member();
        // Every read path for the organization, whether item, history, listing, feed or journal,
        // is expected to answer a non-member with 403.
        foreach (var path in new[] { "/v1/resources/g1", "/v1/resources/g1/history", $"/v1/scopes/{org}/resources", $"/v1/scopes/{org}/changes", $"/v1/scopes/{org}/authorization" })
            await Client.Refused(stranger.Http.GetAsync(path), 403);
        await Client.Refused(stranger.Act("/v1/resources", "resource.write", new { id = "g2", scopeId = org, kind = "group", parentId = (string?)null, restricted = false, ciphertext = Client.Cipher(), baseRevision = 0, epoch = 1, deleted = false, accessProtocol = 2, authorityRevision = 1, authorityPrevious = (string?)null }), 403);
    }

    [Fact]
    public async Task Large_answers_come_in_fragments_that_reassemble()
    {
        // The ciphertext limit is raised to 3145728 bytes so that a ciphertext of that size can be
        // stored and its answer exceeds the fragment threshold.
        using var vault = new Vault(("Vault:Mode", "Public"), ("Vault:MaxCiphertextBytes", "3145728"));
        var owner = await vault.Owner();
        var ciphertext = Client.Cipher(3145728);
        await Client.Ok(Put(owner, "g1", ciphertext: ciphertext));
        var answer = await owner.Get("/v1/resources/g1");
        // A fragmented answer carries the hash and total length of the whole body; every fragment
        // gives its offset and base64 data.
        var hash = answer["result"]!["hash"]!.GetValue<string>();
        var total = answer["result"]!["total"]!.GetValue<int>();
        Assert.True(total > BoundedResponse.FragmentThreshold);
        using var body = new MemoryStream();
        while (true)
        {
            // Each fragment's offset must equal the bytes gathered so far, so the pieces join
            // without gaps or overlap.
            Assert.Equal(body.Length, answer["result"]!["offset"]!.GetValue<int>());
            body.Write(Convert.FromBase64String(answer["result"]!["data"]!.GetValue<string>()));
            // The loop ends when an answer has no next offset; otherwise next and the whole-body
            // hash request the following fragment.
            if (answer["next"] is not { } next) break;
            answer = await owner.Get($"/v1/resources/g1?responseOffset={next}&responseHash={hash}");
        }
        Assert.Equal(total, body.Length);
        // The hash is the base64 of the SHA-256 of the reassembled body, which then parses as the
        // ordinary resource answer.
        Assert.Equal(hash, Crypto.B64(SHA256.HashData(body.ToArray())));
        Assert.Equal(ciphertext, JsonNode.Parse(body.ToArray())!["resource"]!["ciphertext"]!.GetValue<string>());
        await Client.Ok(Put(owner, "g1", baseRevision: 1));
        // After g1 changes, asking for a later fragment with the old hash is expected to be
        // refused with 409 response_changed.
        await Client.Refused(owner.Http.GetAsync($"/v1/resources/g1?responseOffset={BoundedResponse.FragmentBytes}&responseHash={hash}"), 409, "response_changed");
    }

    [Fact]
    public async Task Changes_give_a_personal_recipient_only_its_disclosed_view()
    {
        using var vault = new Vault(("Vault:Mode", "Public"));
        var owner = await vault.Owner();
        var friend = await vault.Member();
        var scope = Scope(owner);
        await Client.Ok(Put(owner, "g1"));
        await Client.Ok(Put(owner, "g2"));
        await Client.Ok(Offer(owner, "s1", "g1", friend.Id));
        await Client.Ok(friend.Act("/v1/grants/accept", "grant.accept", new { id = "s1", envelope = Client.Cipher(), epoch = 1 }));
        // The owner rotates both groups in one signed action, with a view of it for each item and grant.
        object Item(string id) => new { id, scopeId = scope, kind = "group", parentId = (string?)null, restricted = false, ciphertext = Client.Cipher(), baseRevision = 1, epoch = 2, deleted = false };
        var resources = new[] { Item("g1"), Item("g2") };
        var recipient = new { recipientId = friend.Id, resourceId = "g1", rights = new[] { "owner" }, expiresAt = (long?)null, teamId = (string?)null, teamRevision = (long?)null };
        var envelope = Client.Cipher();
        // Envelopes and grant recipients are keyed by grant id s1.
        var data = await owner.WithAuthority(scope, new { scopeId = scope, resources, envelopes = new Dictionary<string, string> { ["s1"] = envelope }, grantRecipients = new Dictionary<string, object> { ["s1"] = recipient } });
        var claims = new Dictionary<string, object?> { ["iss"] = owner.Id, ["sub"] = owner.DeviceId, ["aud"] = Vault.Origin + "/v1", ["iat"] = Crypto.Now, ["exp"] = Crypto.Now + 120, ["jti"] = Guid.NewGuid().ToString("N") };
        // Every token in the rotation copies the same claims, so iss, sub, aud, iat, exp and jti
        // match across action, views and link.
        string Sign(string op, object body) => Client.Jws(owner.ContentKey, "pv-action+jwt", new Dictionary<string, object?>(claims) { ["op"] = op, ["data"] = body });
        var signed = Sign("keys.rotate", data);
        // A view is a separately signed keys.rotate token that points back to the full action
        // through originalProofHash and holds a single item under a projection label.
        string View(string projection, object item, object envelopes, object recipients) => Sign("keys.rotate", new { scopeId = scope, authorityRevision = data["authorityRevision"], authorityPrevious = data["authorityPrevious"], originalProofHash = Crypto.Hash(signed), projection, resources = new[] { item }, envelopes, grantRecipients = recipients, accessProtocol = 2 });
        var resourceViews = new Dictionary<string, string> { ["g1"] = View("resource", resources[0], new { }, new { }), ["g2"] = View("resource", resources[1], new { }, new { }) };
        // The grant view carries s1's envelope and recipient with a summary of g1 at epoch 2.
        var grantViews = new Dictionary<string, string> { ["s1"] = View("grant", new { id = "g1", scopeId = scope, epoch = 2, baseRevision = 1 }, new { s1 = envelope }, new { s1 = recipient }) };
        // The link commits to the full action's hash, lists the resource path hashes in ordinal
        // order, and maps each resource or grant path hash to the hash of its view token.
        var link = Sign("authority.link", new { scopeId = scope, authorityRevision = data["authorityRevision"], authorityPrevious = data["authorityPrevious"], entry = Crypto.Hash(signed), operation = "keys.rotate",
            resourceIds = resourceViews.Keys.Select(id => Crypto.Hash($"{scope}/resource/{id}")).Order(StringComparer.Ordinal), grantIds = new[] { Crypto.Hash($"{scope}/grant/s1") },
            resourceViews = resourceViews.ToDictionary(p => Crypto.Hash($"{scope}/resource/{p.Key}"), p => Crypto.Hash(p.Value)), grantViews = grantViews.ToDictionary(p => Crypto.Hash($"{scope}/grant/{p.Key}"), p => Crypto.Hash(p.Value)) });
        await Client.Ok(owner.Post("/v1/keys/rotate", new { signed, authorityLink = link, resourceViews, grantViews }));
        // The friend accepts the grant again with an envelope for the new epoch 2.
        await Client.Ok(friend.Act("/v1/grants/accept", "grant.accept", new { id = "s1", envelope = Client.Cipher(), epoch = 2 }));
        // The friend's copy of g1 carries g1's view as its proof rather than the full action that
        // also names g2.
        Assert.Equal(resourceViews["g1"], (await friend.Get("/v1/resources/g1"))["resource"]!["proof"]!.GetValue<string>());
        var changed = Items(await friend.Get($"/v1/scopes/{scope}/changes"), "events").Single(e => e!["kind"]!.GetValue<string>() == "resource")!;
        Assert.Equal(resourceViews["g1"], changed["payload"]!["proof"]!.GetValue<string>());
        // The owner's feed keeps the full signed action as the proof on its first event.
        Assert.Equal(signed, Items(await owner.Get($"/v1/scopes/{scope}/changes"), "events")[0]!["payload"]!["proof"]!.GetValue<string>());
    }
}
