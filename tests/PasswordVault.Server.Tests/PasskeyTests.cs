/*
 * Tests organization unlock by a passkey (the "hello" routes) and by a mobile biometric key,
 * including enrolling, disabling and refusals. The nested Authenticator builds WebAuthn creation
 * and assertion responses by hand with a P-256 key, so tests can vary the origin, challenge, flags
 * and signature counter; MobileProof signs a biometric ticket's challenge. Each ceremony runs in
 * the same order: options that return a ticket, then a finish call that posts the ticket with a
 * credential. Enroll options need a TOTP code, and unlock options need a signed
 * "organization_hello" assertion. Tickets are good for one attempt, so tests that retry first ask
 * for a new ticket.
 */
using System.Buffers.Binary;
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PasswordVault.Server.Tests;

public class PasskeyTests
{
    /// <summary>A platform authenticator: a P-256 key, a credential id and a signature counter.</summary>
    sealed class Authenticator
    {
        /// <summary>
        /// Key signs assertions, and its public point goes into the COSE key at creation.
        /// </summary>
        public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        /// <summary>
        /// Id is a random 16-byte credential id; the server is expected to echo it as credentialId.
        /// </summary>
        public readonly byte[] Id = RandomNumberGenerator.GetBytes(16);
        /// <summary>
        /// Counter is written big-endian into authenticator data; tests raise it between unlocks
        /// because an unlock whose counter does not increase is refused.
        /// </summary>
        public uint Counter = 1;
        /// <summary>
        /// handle holds the user id from the creation options and is returned as userHandle in
        /// assertions.
        /// </summary>
        byte[] handle = [];
        /// <summary>
        /// Authenticator data: the 32-byte SHA-256 of "localhost", one flag byte at offset 32, a
        /// 4-byte big-endian counter at offset 33, then the attested bytes from offset 37, so empty
        /// attested data gives 37 bytes.
        /// </summary>
        byte[] Data(byte flags, byte[] attested)
        {
            var data = new byte[37 + attested.Length];
            SHA256.HashData(Encoding.UTF8.GetBytes("localhost")).CopyTo(data, 0);
            data[32] = flags;
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(33), Counter);
            attested.CopyTo(data, 37);
            return data;
        }
        /// <summary>
        /// The issued challenge and Vault.Origin are used unless a test overrides either; these
        /// exact bytes are sent and, for assertions, hashed into the signature.
        /// </summary>
        static byte[] ClientData(string type, JsonNode options, string? origin, string? challenge)
            => JsonSerializer.SerializeToUtf8Bytes(new { type, challenge = challenge ?? options["challenge"]!.GetValue<string>(), origin = origin ?? Vault.Origin, crossOrigin = false });
        /// <summary>
        /// The credential id fills both id and rawId, in base64.
        /// </summary>
        JsonObject Credential(JsonObject response) => new() { ["id"] = Crypto.B64(Id), ["rawId"] = Crypto.B64(Id), ["type"] = "public-key", ["response"] = response, ["clientExtensionResults"] = new JsonObject() };
        /// <summary>Answers creation options with a "none" attestation (flags UP, UV, AT).</summary>
        public JsonObject Create(JsonNode options, string? origin = null, string? challenge = null, byte flags = 0x45)
        {
            // The user id is kept so Get can return it as userHandle.
            handle = Crypto.Decode(options["user"]!["id"]!.GetValue<string>());
            var q = Key.ExportParameters(false).Q;
            var cose = new CborWriter(CborConformanceMode.Ctap2Canonical);
            // A COSE_Key in canonical CBOR: kty 2 (EC2), alg -7 (ES256), crv 1 (P-256), then the x
            // and y coordinates.
            cose.WriteStartMap(5); cose.WriteInt32(1); cose.WriteInt32(2); cose.WriteInt32(3); cose.WriteInt32(-7); cose.WriteInt32(-1); cose.WriteInt32(1); cose.WriteInt32(-2); cose.WriteByteString(q.X); cose.WriteInt32(-3); cose.WriteByteString(q.Y); cose.WriteEndMap();
            // Attested credential data: a 16-byte AAGUID left zeroed, a 2-byte big-endian id
            // length at offset 16, and the id from offset 18; a 16-byte id gives 34 bytes before
            // the key.
            var attested = new byte[18 + Id.Length];
            BinaryPrimitives.WriteUInt16BigEndian(attested.AsSpan(16), (ushort)Id.Length);
            Id.CopyTo(attested, 18);
            var att = new CborWriter(CborConformanceMode.Ctap2Canonical);
            // The attestation object uses format "none" with an empty statement; authData joins
            // the flags and counter with the attested data and COSE key.
            att.WriteStartMap(3); att.WriteTextString("fmt"); att.WriteTextString("none"); att.WriteTextString("attStmt"); att.WriteStartMap(0); att.WriteEndMap(); att.WriteTextString("authData"); att.WriteByteString(Data(flags, [.. attested, .. cose.Encode()])); att.WriteEndMap();
            return Credential(new() { ["clientDataJSON"] = Crypto.B64(ClientData("webauthn.create", options, origin, challenge)), ["attestationObject"] = Crypto.B64(att.Encode()) });
        }
        /// <summary>Answers assertion options, signing authenticator data and the client data hash.</summary>
        public JsonObject Get(JsonNode options, string? origin = null, string? challenge = null)
        {
            var client = ClientData("webauthn.get", options, origin, challenge);
            // Flags 0x05 set user present and user verified with no attested data, so authData is
            // 37 bytes.
            var data = Data(0x05, []);
            // The signature covers authData followed by the SHA-256 of clientDataJSON, DER-encoded
            // as WebAuthn expects for ES256.
            var signature = Key.SignData([.. data, .. SHA256.HashData(client)], HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            return Credential(new() { ["clientDataJSON"] = Crypto.B64(client), ["authenticatorData"] = Crypto.B64(data), ["signature"] = Crypto.B64(signature), ["userHandle"] = Crypto.B64(handle) });
        }
    }

    /// <summary>A server with an organization, and the owner's device bound to it in an organization session.</summary>
    static async Task<(Client Device, string Org)> OrganizationDevice(Vault vault)
    {
        var owner = await vault.Owner();
        var org = await owner.CreateOrganization();
        return (await owner.Unlock(org), org);
    }
    /// <summary>
    /// Asks for unlock options with an "organization_hello" assertion over the device certificate
    /// and organization; the answer holds the ticket and the credential options.
    /// </summary>
    static async Task<JsonNode> Start(Client device, string org, string kind) => await Client.Ok(device.Post($"/auth/organization/{kind}/unlock/options", new { organizationId = org, certificate = device.Certificate, assertion = await device.Assert("organization_hello", device.Certificate, org) }));
    /// <summary>
    /// kind is "hello" or "biometric" and step is "enroll" or "unlock"; only the ticket string is
    /// posted, not the rest of the options.
    /// </summary>
    static Task<HttpResponseMessage> Finish(Client device, string kind, string step, JsonNode ticket, JsonObject credential) => device.Post($"/auth/organization/{kind}/{step}/finish", new { ticket = ticket["ticket"]!.GetValue<string>(), credential });
    static async Task<(Authenticator Key, JsonNode Enrolled)> EnrollPasskey(Client device)
    {
        var key = new Authenticator();
        // Enroll options need the session's TOTP code; the returned credential options are
        // answered by Create.
        var ticket = await Client.Ok(device.Post("/auth/organization/hello/enroll/options", new { code = device.Code() }));
        return (key, await Client.Ok(Finish(device, "hello", "enroll", ticket, key.Create(ticket["credential"]!))));
    }

    /// <summary>The mobile device's signed answer to a biometric ticket: the server's credential id, its key and a signature over the challenge.</summary>
    static JsonObject MobileProof(ECDsa key, JsonNode ticket)
    {
        // A biometric ticket carries its options base64-encoded; the challenge inside is decoded
        // and signed as raw bytes, with no client data or authenticator data.
        var options = JsonNode.Parse(Crypto.Decode(ticket["credential"]!["options"]!.GetValue<string>()))!;
        var signature = key.SignData(Crypto.Decode(options["challenge"]!.GetValue<string>()), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // id echoes the server-assigned credential id, and the public key is sent as
        // SubjectPublicKeyInfo, so enrollment registers it.
        return new() { ["id"] = ticket["credential"]!["credentialId"]!.GetValue<string>(), ["publicKey"] = Crypto.B64(key.ExportSubjectPublicKeyInfo()), ["signature"] = Crypto.B64(signature) };
    }

    [Fact]
    public async Task Passkey_enrols_shows_unlocks_without_code_and_disables()
    {
        using var vault = new Vault();
        var (device, org) = await OrganizationDevice(vault);
        var (key, enrolled) = await EnrollPasskey(device);
        Assert.Equal(Crypto.B64(key.Id), enrolled["credentialId"]!.GetValue<string>());
        var status = await device.Get("/auth/organization/hello/status");
        Assert.True(status["enabled"]!.GetValue<bool>());
        Assert.Equal(Crypto.B64(key.Id), status["credentialId"]!.GetValue<string>());

        var ticket = await Start(device, org, "hello");
        // Enrollment used counter 1, so the unlock uses 2 to raise it.
        key.Counter = 2;
        var session = await Client.Ok(Finish(device, "hello", "unlock", ticket, key.Get(ticket["credential"]!)));
        // A passkey unlock reports method windows_hello, and the windowsHello flag is set.
        Assert.Equal("windows_hello", session["method"]!.GetValue<string>());
        Assert.True(session["windowsHello"]!.GetValue<bool>());
        // The client switches to the new session, and enrollment still shows from it.
        device.Use(session);
        Assert.True((await device.Get("/auth/organization/hello/status"))["enabled"]!.GetValue<bool>());

        // Disabling needs a TOTP code and answers with enabled false.
        Assert.False((await Client.Ok(device.Post("/auth/organization/hello/disable", new { code = device.Code() })))["enabled"]!.GetValue<bool>());
        // Once disabled, unlock options are refused before any ticket is issued.
        await Client.Refused(device.Post("/auth/organization/hello/unlock/options", new { organizationId = org, certificate = device.Certificate, assertion = await device.Assert("organization_hello", device.Certificate, org) }), 403, "hello_not_enrolled");
    }

    [Fact]
    public async Task Biometric_key_enrols_shows_unlocks_without_code_and_disables()
    {
        using var vault = new Vault();
        var (device, org) = await OrganizationDevice(vault);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var ticket = await Client.Ok(device.Post("/auth/organization/biometric/enroll/options", new { code = device.Code() }));
        // The proof answers the enroll ticket's own challenge with the new key.
        var enrolled = await Client.Ok(Finish(device, "biometric", "enroll", ticket, MobileProof(key, ticket)));
        var status = await device.Get("/auth/organization/biometric/status");
        Assert.True(status["enabled"]!.GetValue<bool>());
        // The status reports the biometric profile alongside the credential id that enrollment
        // returned.
        Assert.Equal("native-biometric-p256-v1", status["profile"]!.GetValue<string>());
        Assert.Equal(enrolled["credentialId"]!.GetValue<string>(), status["credentialId"]!.GetValue<string>());

        ticket = await Start(device, org, "biometric");
        // A new proof is signed for the unlock ticket's challenge with the same key.
        var session = await Client.Ok(Finish(device, "biometric", "unlock", ticket, MobileProof(key, ticket)));
        Assert.Equal("mobile_biometric", session["method"]!.GetValue<string>());
        Assert.True(session["biometric"]!.GetValue<bool>());
        device.Use(session);

        Assert.False((await Client.Ok(device.Post("/auth/organization/biometric/disable", new { code = device.Code() })))["enabled"]!.GetValue<bool>());
        await Client.Refused(device.Post("/auth/organization/biometric/unlock/options", new { organizationId = org, certificate = device.Certificate, assertion = await device.Assert("organization_hello", device.Certificate, org) }), 403, "biometric_not_enrolled");
    }

    [Fact]
    public async Task A_ticket_allows_one_attempt_and_expires()
    {
        using var vault = new Vault();
        var (device, org) = await OrganizationDevice(vault);
        var (key, _) = await EnrollPasskey(device);
        var ticket = await Start(device, org, "hello");
        key.Counter = 2;
        // A wrong origin fails the proof, and that failure uses up the ticket.
        await Client.Refused(Finish(device, "hello", "unlock", ticket, key.Get(ticket["credential"]!, origin: "http://evil.localhost")), 401, "invalid_hello_proof");
        key.Counter = 3;
        // A valid credential on the used ticket is refused as expired, which shows a ticket allows
        // one attempt.
        await Client.Refused(Finish(device, "hello", "unlock", ticket, key.Get(ticket["credential"]!)), 401, "hello_challenge_expired");

        ticket = await Start(device, org, "hello");
        // Ceremonies are stored under Crypto.Hash of the ticket string, not the ticket itself.
        var hash = Crypto.Hash(ticket["ticket"]!.GetValue<string>());
        // The expiry is set to the current time, so a ceremony that expires now already counts as
        // expired.
        vault.Store.Run(tx => { var c = tx.Get<HelloCeremony>("hello_ceremony", hash)!; tx.Put("hello_ceremony", hash, c.IdentityId, c with { Expires = Crypto.Now }); return 0; });
        await Client.Refused(Finish(device, "hello", "unlock", ticket, key.Get(ticket["credential"]!)), 401, "hello_challenge_expired");
    }

    [Theory]
    [InlineData("enroll", "http://evil.localhost", null)]
    [InlineData("enroll", null, "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("unlock", "https://localhost", null)]
    [InlineData("unlock", null, "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    public async Task Fido2_refuses_a_wrong_origin_or_challenge(string step, string? origin, string? challenge)
    {
        using var vault = new Vault();
        var (device, org) = await OrganizationDevice(vault);
        var key = new Authenticator();
        var ticket = await Client.Ok(device.Post("/auth/organization/hello/enroll/options", new { code = device.Code() }));
        // Unlock cases first enroll and take a fresh unlock ticket; enroll cases spend the first
        // ticket directly.
        if (step == "unlock")
        {
            await Client.Ok(Finish(device, "hello", "enroll", ticket, key.Create(ticket["credential"]!)));
            ticket = await Start(device, org, "hello");
        }
        // The override changes only the client data; for unlock the signature still matches the
        // altered bytes, so the refusal comes from the origin or challenge check.
        var credential = step == "enroll" ? key.Create(ticket["credential"]!, origin, challenge) : key.Get(ticket["credential"]!, origin, challenge);
        await Client.Refused(Finish(device, "hello", step, ticket, credential), 401, "invalid_hello_proof");
    }

    [Fact]
    public async Task An_unlock_whose_counter_does_not_increase_is_refused()
    {
        using var vault = new Vault();
        var (device, org) = await OrganizationDevice(vault);
        var (key, _) = await EnrollPasskey(device);
        // The counter jumps from 1 to 5; a gap is accepted as long as the value rises.
        key.Counter = 5;
        var ticket = await Start(device, org, "hello");
        await Client.Ok(Finish(device, "hello", "unlock", ticket, key.Get(ticket["credential"]!)));
        // 5 repeats the last accepted value and 4 falls below it; each is refused on its own new
        // ticket.
        foreach (var counter in new uint[] { 5, 4 })
        {
            key.Counter = counter;
            ticket = await Start(device, org, "hello");
            await Client.Refused(Finish(device, "hello", "unlock", ticket, key.Get(ticket["credential"]!)), 401, "invalid_hello_proof");
        }
        // 6 is above 5, the last accepted value, so the unlock succeeds.
        key.Counter = 6;
        ticket = await Start(device, org, "hello");
        await Client.Ok(Finish(device, "hello", "unlock", ticket, key.Get(ticket["credential"]!)));
    }

    [Fact]
    public async Task A_biometric_unlock_needs_the_enrolled_key_and_the_server_credential_id()
    {
        using var vault = new Vault();
        var (device, org) = await OrganizationDevice(vault);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var ticket = await Client.Ok(device.Post("/auth/organization/biometric/enroll/options", new { code = device.Code() }));
        await Client.Ok(Finish(device, "biometric", "enroll", ticket, MobileProof(key, ticket)));

        ticket = await Start(device, org, "biometric");
        // A signature from a key that was never enrolled is refused as an invalid proof.
        await Client.Refused(Finish(device, "biometric", "unlock", ticket, MobileProof(other, ticket)), 401, "invalid_biometric_proof");
        ticket = await Start(device, org, "biometric");
        // The signature is right but the id is replaced, so the credential lookup fails.
        var proof = MobileProof(key, ticket); proof["id"] = Crypto.Random();
        await Client.Refused(Finish(device, "biometric", "unlock", ticket, proof), 401, "wrong_biometric_credential");
        // A biometric ticket does not finish a passkey unlock.
        ticket = await Start(device, org, "biometric");
        // A biometric ticket posted to the passkey finish route is refused as expired.
        await Client.Refused(Finish(device, "hello", "unlock", ticket, new Authenticator().Get(new JsonObject { ["challenge"] = Crypto.Random() })), 401, "hello_challenge_expired");
        ticket = await Start(device, org, "biometric");
        // After three refused attempts, a fresh ticket with the enrolled key still unlocks.
        await Client.Ok(Finish(device, "biometric", "unlock", ticket, MobileProof(key, ticket)));
    }

    [Fact]
    public async Task A_suspended_account_cannot_unlock_by_passkey()
    {
        using var vault = new Vault();
        var owner = await vault.Owner();
        var member = await vault.Member();
        // The member owns this organization and holds the passkey, while the server owner acts
        // only as administrator.
        var org = await member.CreateOrganization();
        var device = await member.Unlock(org);
        var (key, _) = await EnrollPasskey(device);
        // This ticket is issued before the suspension.
        var ticket = await Start(device, org, "hello");
        // The server owner suspends the member's account through the administrator routes.
        var unlock = await Client.Ok(owner.Act("/admin/unlock", "server.admin.unlock", new { }, owner.Code()));
        // The header goes on owner.Http, so it is sent with every later request from that client.
        owner.Http.DefaultRequestHeaders.Add("X-PV-Admin-Token", unlock["token"]!.GetValue<string>());
        // The member's account is suspended with role user and no right to create organizations.
        await Client.Ok(owner.Act("/admin/account", "server.account", new { identityId = member.Id, role = "user", suspended = true, canCreateOrganizations = false }));

        key.Counter = 2;
        // The ticket issued before the suspension is refused at finish.
        await Client.Refused(Finish(device, "hello", "unlock", ticket, key.Get(ticket["credential"]!)), 403, "account_suspended");
        // New unlock options are refused for the suspended account as well.
        await Client.Refused(device.Post("/auth/organization/hello/unlock/options", new { organizationId = org, certificate = device.Certificate, assertion = await device.Assert("organization_hello", device.Certificate, org) }), 403, "account_suspended");
    }

    [Fact]
    public async Task A_backup_eligible_passkey_is_not_enrolled()
    {
        using var vault = new Vault();
        var (device, _) = await OrganizationDevice(vault);
        var ticket = await Client.Ok(device.Post("/auth/organization/hello/enroll/options", new { code = device.Code() }));
        // Flags 0x4D are 0x45 with 0x08 added, the backup-eligible bit, so the credential counts
        // as synced and is refused with 400.
        await Client.Refused(Finish(device, "hello", "enroll", ticket, new Authenticator().Create(ticket["credential"]!, flags: 0x4D)), 400, "synced_credential_not_allowed");
        // The refused enrollment leaves the passkey disabled.
        Assert.False((await device.Get("/auth/organization/hello/status"))["enabled"]!.GetValue<bool>());
    }
}
