using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using NSec.Cryptography;
using OtpNet;
using PasswordVault.Server;

namespace PasswordVault.Server.Tests;

/// <summary>The real program on a temporary data directory, served in memory at http://localhost.</summary>
public sealed class Vault : WebApplicationFactory<Program>
{
    public const string Origin = "http://localhost";
    public readonly string Data = Directory.CreateTempSubdirectory("pv-").FullName;
    readonly Dictionary<string, string?> settings;
    public string Environment = "Testing";
    public Vault(params (string Key, string Value)[] extra)
    {
        settings = new() { ["Vault:PublicOrigin"] = Origin, ["Vault:AllowInsecureLoopback"] = "true", ["Vault:DataDirectory"] = Data };
        foreach (var (key, value) in extra) settings[key] = value;
    }
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment(Environment);
        foreach (var (key, value) in settings) builder.UseSetting(key, value);
    }
    public Store Store => Services.GetRequiredService<Store>();
    public string SetupToken => File.ReadAllText(Path.Combine(Data, "setup-token.txt")).Trim();

    /// <summary>Claims the server in Token mode and returns its owner.</summary>
    public async Task<Client> Owner()
    {
        var owner = new Client(this);
        await owner.Register(setup: new { name = "Test", registration = "open", organizationCreation = "any", maxUsers = 100, maxOrganizationsPerIdentity = 10, maxResourcesPerScope = 1000, revision = 0 }, bootstrapToken: SetupToken);
        return owner;
    }
    /// <summary>Registers an ordinary user on an open server.</summary>
    public async Task<Client> Member(string? invitationToken = null) { var user = new Client(this); await user.Register(invitationToken: invitationToken); return user; }
}

/// <summary>A client with its own Ed25519 root, auth and content keys, as a real device holds them.</summary>
public sealed class Client
{
    static readonly SignatureAlgorithm Ed = SignatureAlgorithm.Ed25519;
    public readonly Vault Vault;
    public readonly HttpClient Http;
    readonly Key root = Key.Create(Ed);
    public Key AuthKey = Key.Create(Ed), ContentKey = Key.Create(Ed);
    public string DeviceId = "d" + Guid.NewGuid().ToString("N")[..12];
    public string Certificate = "";
    public string TotpSecret = "";
    public string Access = "", Refresh = "";
    public string[] RecoveryCodes = [];
    public JsonNode? Last;
    public Client(Vault vault) { Vault = vault; Http = vault.CreateClient(); }
    public string RootKey => Convert.ToBase64String(root.PublicKey.Export(KeyBlobFormat.RawPublicKey));
    public string Id => Crypto.Identity(RootKey);
    /// <summary>The same identity on another device, with its own auth and content keys.</summary>
    public Client OtherDevice() => new(Vault, root) { TotpSecret = TotpSecret };
    Client(Vault vault, Key root) : this(vault) { this.root = root; }

    static string B64(byte[] bytes) => Crypto.B64(bytes);
    static string Key64(Key key) => Convert.ToBase64String(key.PublicKey.Export(KeyBlobFormat.RawPublicKey));
    public static string Jws(Key key, string typ, object claims)
    {
        var head = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "EdDSA", typ }));
        var body = B64(JsonSerializer.SerializeToUtf8Bytes(claims, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return head + "." + body + "." + B64(Ed.Sign(key, Encoding.ASCII.GetBytes(head + "." + body)));
    }
    public string MakeCertificate(string? organizationId = null, long? iat = null, long? exp = null)
    {
        var claims = new Dictionary<string, object?> { ["iss"] = RootKey, ["sub"] = DeviceId, ["aud"] = Vault.Origin, ["iat"] = iat ?? Crypto.Now - 10, ["exp"] = exp ?? Crypto.Now + 86400, ["authKey"] = Key64(AuthKey), ["contentKey"] = Key64(ContentKey) };
        if (organizationId != null) claims["organizationId"] = organizationId;
        return Jws(root, "pv-device+jwt", claims);
    }
    public async Task<string> Challenge(string purpose, string? organizationId = null)
        => (await Ok(Http.PostAsJsonAsync("/auth/challenge", new { identityId = Id, deviceId = DeviceId, purpose, organizationId })))["challenge"]!.GetValue<string>();
    public string Assertion(string purpose, string challenge, string? certificate = null, string? organizationId = null, string? audience = null, long lifetime = 60)
    {
        var claims = new Dictionary<string, object?> { ["iss"] = Id, ["sub"] = DeviceId, ["aud"] = audience ?? Vault.Origin + "/auth/" + purpose, ["iat"] = Crypto.Now, ["exp"] = Crypto.Now + lifetime, ["jti"] = challenge };
        if (certificate != null) claims["certificate"] = Crypto.Hash(certificate);
        if (organizationId != null) claims["organizationId"] = organizationId;
        return Jws(AuthKey, "JWT", claims);
    }
    public async Task<string> Assert(string purpose, string? certificate = null, string? organizationId = null) => Assertion(purpose, await Challenge(purpose, organizationId), certificate, organizationId);
    /// <summary>A signed per-request action: content key, aud PublicOrigin + "/v1", op and data.</summary>
    public string Action(string op, object data, string? jti = null)
        => Jws(ContentKey, "pv-action+jwt", new { iss = Id, sub = DeviceId, aud = Vault.Origin + "/v1", iat = Crypto.Now, exp = Crypto.Now + 120, jti = jti ?? Guid.NewGuid().ToString("N"), op, data });
    /// <summary>A fresh TOTP code. The stored last step is cleared first, so a test need not wait
    /// 30 s between two codes; the reuse rule itself is tested without this.</summary>
    public string Code(bool fresh = true)
    {
        if (fresh) Vault.Store.Run(tx => { var u = tx.Get<User>("user", Id); if (u != null) tx.Put("user", u.Id, u.Id, u with { LastMfaStep = 0 }); return 0; });
        return new Totp(Base32Encoding.ToBytes(TotpSecret)).ComputeTotp();
    }

    public async Task Register(object? setup = null, string? bootstrapToken = null, string? invitationToken = null)
    {
        Certificate = MakeCertificate();
        var pending = await Ok(Http.PostAsJsonAsync("/auth/register", new { certificate = Certificate, assertion = await Assert("register", Certificate), invitationToken, bootstrapToken, setup }));
        TotpSecret = pending["mfaSetupSecret"]!.GetValue<string>();
        var confirmed = await Ok(Http.PostAsJsonAsync("/auth/confirm", new { pendingToken = pending["pendingToken"]!.GetValue<string>(), assertion = await Assert("confirm", Certificate), code = Code(false) }));
        RecoveryCodes = confirmed["recoveryCodes"]!.Deserialize<string[]>()!;
        Use(confirmed["tokens"]!);
    }
    public async Task Login() => Use(await Ok(Http.PostAsJsonAsync("/auth/login", new { identityId = Id, deviceId = DeviceId, assertion = await Assert("login"), code = Code() })));
    public async Task Enroll() { Certificate = MakeCertificate(); Use(await Ok(Http.PostAsJsonAsync("/auth/enroll", new { identityId = Id, deviceId = DeviceId, assertion = await Assert("enroll", Certificate), code = Code(), certificate = Certificate }))); }
    /// <summary>Random ciphertext of the given size, as a client would send an encrypted item.</summary>
    public static string Cipher(int bytes = 64) => Crypto.B64(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes));
    /// <summary>Creates an organization from this personal session.</summary>
    public async Task<string> CreateOrganization(string? id = null)
    {
        id ??= "org" + Guid.NewGuid().ToString("N")[..10];
        await Ok(Act("/v1/organizations", "organization.create", new { id, ciphertext = Cipher() }));
        return id;
    }
    /// <summary>Unlocks the organization from a new device bound to it, with TOTP, and returns
    /// that device's organization session.</summary>
    public async Task<Client> Unlock(string organizationId)
    {
        var device = OtherDevice();
        device.Certificate = device.MakeCertificate(organizationId);
        device.Use(await Ok(device.Post("/auth/organization/unlock", new { organizationId, certificate = device.Certificate, assertion = await device.Assert("organization", device.Certificate, organizationId), code = Code() })));
        return device;
    }
    /// <summary>From this organization session, invites a newly registered user, who accepts the
    /// invitation and unlocks the organization; returns that user's organization session.</summary>
    public async Task<Client> Join(string org, string role = "member")
    {
        var user = await Vault.Member();
        var id = "i" + Guid.NewGuid().ToString("N")[..12];
        await Ok(Act("/v1/invitations", "invitation.create", await WithAuthority(org, new { id, scopeId = org, recipientId = user.Id, role, tokenHash = Crypto.Hash(id), expires = Crypto.Now + 3600 }), Code()));
        var invite = (await user.Get("/v1/invitations")).AsArray().Single(i => i!["id"]!.GetValue<string>() == id)!;
        await Ok(user.Act("/v1/invitations/accept", "invitation.accept", new { id, scopeId = org, authorityRevision = invite["authorityRevision"]!.GetValue<long>(), authorityPrevious = invite["authorityHead"]?.GetValue<string>() }));
        return await user.Unlock(org);
    }
    /// <summary>The signed data with the scope's current authority revision and head added, as
    /// writes that the authority journal covers carry them.</summary>
    public async Task<JsonObject> WithAuthority(string scope, object data)
    {
        var page = await Get($"/v1/scopes/{scope}/authorization?proofRefs=1");
        var node = JsonSerializer.SerializeToNode(data, new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject();
        node["authorityRevision"] = page["authorityRevision"]!.GetValue<long>();
        node["authorityPrevious"] = page["authorityHead"]?.GetValue<string>();
        return node;
    }
    /// <summary>Writes an item in an organization scope (access protocol 2, authority base added).</summary>
    public Task<HttpResponseMessage> Write(string scope, string id, string kind = "group", string? parentId = null, long baseRevision = 0, int epoch = 1, bool deleted = false)
        => WithAuthority(scope, new { id, scopeId = scope, kind, parentId, restricted = false, ciphertext = Cipher(), baseRevision, epoch, deleted, accessProtocol = 2 }).ContinueWith(data => Act("/v1/resources", "resource.write", data.Result)).Unwrap();
    public void Use(JsonNode tokens) { Access = tokens["accessToken"]!.GetValue<string>(); Refresh = tokens["refreshToken"]?.GetValue<string>() ?? ""; Http.DefaultRequestHeaders.Authorization = new("Bearer", Access); }

    public Task<HttpResponseMessage> Post(string path, object body) => Http.PostAsJsonAsync(path, body);
    /// <summary>Posts a signed action as { signed, code, ... } and returns the answer.</summary>
    public Task<HttpResponseMessage> Act(string path, string op, object data, string? code = null, object? extra = null)
    {
        var body = new JsonObject { ["signed"] = Action(op, data) };
        if (code != null) body["code"] = code;
        if (extra != null) foreach (var (key, value) in JsonSerializer.SerializeToNode(extra, new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject()) body[key] = value?.DeepClone();
        return Http.PostAsJsonAsync(path, body);
    }
    public async Task<JsonNode> Get(string path) => await Ok(Http.GetAsync(path));
    /// <summary>Fails the test unless the answer is a success, and returns its JSON.</summary>
    public static async Task<JsonNode> Ok(Task<HttpResponseMessage> call)
    {
        var response = await call; var text = await response.Content.ReadAsStringAsync();
        Xunit.Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {text}");
        return JsonNode.Parse(text)!;
    }
    /// <summary>Fails the test unless the answer is the given error, and returns its code.</summary>
    public static async Task<string> Refused(Task<HttpResponseMessage> call, int status, string? error = null)
    {
        var response = await call; var text = await response.Content.ReadAsStringAsync();
        Xunit.Assert.True((int)response.StatusCode == status, $"{(int)response.StatusCode} {text}");
        var code = JsonNode.Parse(text)!["error"]!.GetValue<string>();
        if (error != null) Xunit.Assert.Equal(error, code);
        return code;
    }
}

/// <summary>Tests that call Program.Main themselves and read the console run alone, so no other
/// test's host or output mixes with theirs.</summary>
[CollectionDefinition("Program.Main", DisableParallelization = true)]
public sealed class ProgramMainCollection;
