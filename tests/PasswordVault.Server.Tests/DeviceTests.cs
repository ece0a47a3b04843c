/*
 * Drives device management, identity publication, personal backup and replay of signed actions
 * through the HTTP API, each test on a fresh Vault whose first client is the owner. RootSigned
 * reads the client's private root key by reflection to sign identity statements. IssuedAt reads a
 * certificate's iat claim so that renewals can keep the original issue time, which the server
 * checks as lineage. Most tests pair an accepted request with the refusal it leads to: stale
 * revisions, reused operation IDs, revoked devices and renewals that change keys or times.
 */
using System.Reflection;
using NSec.Cryptography;

namespace PasswordVault.Server.Tests;

public class DeviceTests
{
    /// <summary>Signs with the client's root key, as a device signs identity statements.</summary>
    static string RootSigned(Client client, string typ, object claims) => Client.Jws((Key)typeof(Client).GetField("root", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(client)!, typ, claims);
    /// <summary>
    /// Crypto.Peek gives the certificate's claims and Crypto.Number reads "iat" from them as a
    /// number.
    /// </summary>
    static long IssuedAt(string certificate) => Crypto.Number(Crypto.Peek(certificate), "iat");

    [Fact]
    public async Task Devices_are_listed_renewed_revoked_and_sessions_end()
    {
        using var vault = new Vault();
        var user = await vault.Owner();
        var other = user.OtherDevice(); await other.Enroll();
        var ids = (await user.Get("/v1/devices")).AsArray().Select(d => d!["id"]!.GetValue<string>()).ToArray();
        // Sorting both sides compares the two device IDs without depending on the order the list
        // comes back in.
        Assert.Equal(new[] { user.DeviceId, other.DeviceId }.Order(), ids.Order());

        // The renewal keeps the original iat and moves exp to two days ahead, and the answer's
        // expires matches that exp claim.
        var renewed = other.MakeCertificate(iat: IssuedAt(other.Certificate), exp: Crypto.Now + 2 * 86400);
        var answer = await Client.Ok(other.Act("/v1/devices/renew", "device.renew", new { certificate = renewed }));
        Assert.Equal(Crypto.Number(Crypto.Peek(renewed), "exp"), answer["expires"]!.GetValue<long>());

        // Revoking ends the other device's session at once, yet the device stays in the list with
        // revoked set to true.
        await Client.Ok(user.Act("/v1/devices/revoke", "device.revoke", new { id = other.DeviceId }));
        await Client.Refused(other.Http.GetAsync("/v1/devices"), 401, "session_expired");
        Assert.True((await user.Get("/v1/devices")).AsArray().Single(d => d!["id"]!.GetValue<string>() == other.DeviceId)!["revoked"]!.GetValue<bool>());

        // Logging out ends both the access token and the refresh token of this session.
        await Client.Ok(user.Act("/v1/logout", "session.logout", new { }));
        await Client.Refused(user.Http.GetAsync("/v1/devices"), 401, "session_expired");
        await Client.Refused(user.Post("/auth/refresh", new { refreshToken = user.Refresh, assertion = await user.Assert("refresh") }), 401, "invalid_refresh");
    }

    [Fact]
    public async Task Identity_name_and_profile_are_published_to_others()
    {
        using var vault = new Vault();
        var owner = await vault.Owner(); var user = await vault.Member();
        // The server trims the display name and collapses the inner run of space and tab, so "
        // Ada \t Lovelace " comes back as "Ada Lovelace".
        Assert.Equal("Ada Lovelace", (await Client.Ok(user.Act("/v1/identity/name", "identity.name", new { displayName = "  Ada \t Lovelace " })))["displayName"]!.GetValue<string>());
        // A fixed 32-byte value stands in as the sharing key, base64-encoded as the statement
        // carries it.
        var sharingKey = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        // The profile statement is signed with the root key and starts at version 1.
        var statement = RootSigned(user, "pv-identity+jwt", new { sub = user.Id, aud = "passwordvault:identity:v1", sharingKey, version = 1 });
        await Client.Ok(user.Act("/v1/identity/profile", "identity.profile", new { statement }));
        // Another identity reads back the name, the root key and the profile fields, and the
        // devices list is empty in this view.
        var seen = await owner.Get("/v1/identities/" + user.Id);
        Assert.Equal("Ada Lovelace", seen["displayName"]!.GetValue<string>());
        Assert.Equal(user.RootKey, seen["rootKey"]!.GetValue<string>());
        Assert.Equal(sharingKey, seen["profile"]!["sharingKey"]!.GetValue<string>());
        Assert.Equal(1, seen["profile"]!["version"]!.GetValue<long>());
        Assert.Empty(seen["devices"]!.AsArray());
    }

    [Fact]
    public async Task Personal_backup_is_written_and_read_back()
    {
        using var vault = new Vault();
        var user = await vault.Owner();
        // The first write is based on revision 0 and creates revision 1. The second names 1,
        // creates 2, and the read returns that latest ciphertext.
        await Client.Ok(user.Act("/v1/backup", "backup.write", new { ciphertext = Client.Cipher(), baseRevision = 0 }));
        var latest = Client.Cipher();
        await Client.Ok(user.Act("/v1/backup", "backup.write", new { ciphertext = latest, baseRevision = 1 }));
        var backup = await user.Get("/v1/backup");
        Assert.Equal(latest, backup["ciphertext"]!.GetValue<string>());
        Assert.Equal(2, backup["revision"]!.GetValue<long>());
    }

    [Fact]
    public async Task A_revoked_device_cannot_log_in_or_act()
    {
        using var vault = new Vault();
        var user = await vault.Owner();
        var other = user.OtherDevice(); await other.Enroll();
        await Client.Ok(user.Act("/v1/devices/revoke", "device.revoke", new { id = other.DeviceId }));
        // After revocation the device's session, a fresh login and a refresh are all refused.
        await Client.Refused(other.Act("/v1/backup", "backup.write", new { ciphertext = Client.Cipher(), baseRevision = 0 }), 401, "session_expired");
        await Client.Refused(other.Post("/auth/login", new { identityId = other.Id, deviceId = other.DeviceId, assertion = await other.Assert("login"), code = other.Code() }), 401, "device_revoked_or_expired");
        await Client.Refused(other.Post("/auth/refresh", new { refreshToken = other.Refresh, assertion = await other.Assert("refresh") }), 401, "invalid_refresh");
        var renewed = other.MakeCertificate(iat: IssuedAt(other.Certificate), exp: Crypto.Now + 2 * 86400);
        // Even a renewed certificate cannot re-enrol a revoked device ID: the ID cannot be used
        // again.
        await Client.Refused(other.Post("/auth/enroll", new { identityId = other.Id, deviceId = other.DeviceId, assertion = await other.Assert("enroll", renewed), code = other.Code(), certificate = renewed }), 409, "device_id_already_used");
    }

    [Fact]
    public async Task An_identity_profile_must_be_signed_by_the_root_key_and_advance_by_one()
    {
        using var vault = new Vault();
        var user = await vault.Owner();
        var sharingKey = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        // Both local functions capture user and sharingKey, so each call differs only in the
        // version and in the key that signs.
        object Claims(long version) => new { sub = user.Id, aud = "passwordvault:identity:v1", sharingKey, version };
        Task<HttpResponseMessage> Publish(string statement) => user.Act("/v1/identity/profile", "identity.profile", new { statement });
        // A statement signed with the content key instead of the root key fails the signature
        // check.
        await Client.Refused(Publish(Client.Jws(user.ContentKey, "pv-identity+jwt", Claims(1))), 401, "invalid_signature");
        // Versions must go up by exactly one from 1: version 2 before any profile conflicts, 1 is
        // accepted, 1 again conflicts, and 2 is accepted.
        await Client.Refused(Publish(RootSigned(user, "pv-identity+jwt", Claims(2))), 409, "revision_conflict");
        await Client.Ok(Publish(RootSigned(user, "pv-identity+jwt", Claims(1))));
        await Client.Refused(Publish(RootSigned(user, "pv-identity+jwt", Claims(1))), 409, "revision_conflict");
        await Client.Ok(Publish(RootSigned(user, "pv-identity+jwt", Claims(2))));
    }

    [Fact]
    public async Task A_renewal_that_changes_keys_or_lineage_is_refused()
    {
        using var vault = new Vault();
        var user = await vault.Owner();
        var iat = IssuedAt(user.Certificate);
        // The content key is swapped only while building the certificate and then restored, so
        // later certificates use the enrolled key again.
        var keys = user.ContentKey; user.ContentKey = Key.Create(SignatureAlgorithm.Ed25519);
        var changed = user.MakeCertificate(iat: iat, exp: Crypto.Now + 2 * 86400); user.ContentKey = keys;
        await Client.Refused(user.Act("/v1/devices/renew", "device.renew", new { certificate = changed }), 409, "device_keys_immutable");
        // An iat 5 s earlier breaks the lineage with the current certificate. An exp equal to the
        // current one does not extend it.
        await Client.Refused(user.Act("/v1/devices/renew", "device.renew", new { certificate = user.MakeCertificate(iat: iat - 5, exp: Crypto.Now + 2 * 86400) }), 409, "device_certificate_lineage_required");
        await Client.Refused(user.Act("/v1/devices/renew", "device.renew", new { certificate = user.MakeCertificate(iat: iat, exp: Crypto.Number(Crypto.Peek(user.Certificate), "exp")) }), 409, "device_certificate_not_extended");
    }

    [Fact]
    public async Task A_replayed_action_returns_its_result_and_a_changed_body_is_refused()
    {
        using var vault = new Vault();
        var user = await vault.Owner();
        // The fixed jti gives both posts the same operation ID.
        var signed = user.Action("backup.write", new { ciphertext = Client.Cipher(), baseRevision = 0 }, jti: "replay1");
        var first = await Client.Ok(user.Post("/v1/backup", new { signed }));
        // The replay returns the first result unchanged. The same jti with a different body is
        // refused.
        Assert.Equal(first.ToJsonString(), (await Client.Ok(user.Post("/v1/backup", new { signed }))).ToJsonString());
        await Client.Refused(user.Post("/v1/backup", new { signed = user.Action("backup.write", new { ciphertext = Client.Cipher(), baseRevision = 1 }, jti: "replay1") }), 409, "operation_id_reused");
    }

    [Fact]
    public async Task A_stale_backup_revision_conflicts()
    {
        using var vault = new Vault();
        var user = await vault.Owner();
        // Before any backup exists, only base revision 0 is accepted. After it, 0 is stale because
        // the revision is now 1.
        await Client.Refused(user.Act("/v1/backup", "backup.write", new { ciphertext = Client.Cipher(), baseRevision = 1 }), 409, "revision_conflict");
        await Client.Ok(user.Act("/v1/backup", "backup.write", new { ciphertext = Client.Cipher(), baseRevision = 0 }));
        await Client.Refused(user.Act("/v1/backup", "backup.write", new { ciphertext = Client.Cipher(), baseRevision = 0 }), 409, "revision_conflict");
    }
}
