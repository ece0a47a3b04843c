/*
 * Covers registration from /auth/register to /auth/confirm, server setup that makes the first
 * confirmed user the superadmin, login with device assertions and TOTP or recovery codes, device
 * enrolment, token refresh, and the per-identity limit on failed codes. The helpers split
 * registration into two steps so tests can act between them: Pending posts a new certificate, and
 * Confirm takes the returned TOTP secret into the client before answering with a code. Login,
 * Enroll and Wrong let a test choose the assertion, certificate times and code exactly. One test
 * uses reflection to rewrite the start time in Auth's attempt limiter, as if its window had
 * passed.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;

namespace PasswordVault.Server.Tests;

public class EnrolmentTests
{
    /// <summary>
    /// A fixed token that one setup case passes as Vault:BootstrapToken, which then becomes the
    /// vault's setup token.
    /// </summary>
    const string Bootstrap = "bootstrap-0123456789abcdefghijklmnopqrstuv";
    /// <summary>
    /// revision 0 because no configuration exists before setup.
    /// </summary>
    static object Setup(string registration = "open") => new { name = "Test", registration, organizationCreation = "any", maxUsers = 100, maxOrganizationsPerIdentity = 10, maxResourcesPerScope = 1000, revision = 0 };

    /// <summary>The register step alone: the pending answer, with the TOTP secret taken into the client.</summary>
    static async Task<HttpResponseMessage> Pending(Client c, object? setup = null, string? token = null, string? invitation = null)
    {
        // Each call makes a new certificate and stores it on the client, so the register assertion
        // and the later confirm assertion cover the same certificate.
        c.Certificate = c.MakeCertificate();
        return await c.Post("/auth/register", new { certificate = c.Certificate, assertion = await c.Assert("register", c.Certificate), invitationToken = invitation, bootstrapToken = token, setup });
    }
    static async Task<HttpResponseMessage> Confirm(Client c, JsonNode pending)
    {
        // TotpSecret is set from the pending answer before Code is called, because the client has
        // no secret until then.
        c.TotpSecret = pending["mfaSetupSecret"]!.GetValue<string>();
        return await c.Post("/auth/confirm", new { pendingToken = pending["pendingToken"]!.GetValue<string>(), assertion = await c.Assert("confirm", c.Certificate), code = c.Code(false) });
    }
    /// <summary>
    /// Without an assertion, one is fetched through Assert("login") first. Unwrap turns the nested
    /// task from ContinueWith into a single Task&lt;HttpResponseMessage&gt;. Passing an assertion
    /// lets a test send one it built by hand.
    /// </summary>
    static Task<HttpResponseMessage> Login(Client c, string code, string? assertion = null)
        => assertion is null ? c.Assert("login").ContinueWith(a => c.Post("/auth/login", new { identityId = c.Id, deviceId = c.DeviceId, assertion = a.Result, code })).Unwrap()
            : c.Post("/auth/login", new { identityId = c.Id, deviceId = c.DeviceId, assertion, code });
    /// <summary>
    /// The certificate is replaced before asserting, so the assertion and the body carry the same
    /// iat and exp.
    /// </summary>
    static async Task<HttpResponseMessage> Enroll(Client c, long iat, long exp)
    {
        c.Certificate = c.MakeCertificate(iat: iat, exp: exp);
        return await c.Post("/auth/enroll", new { identityId = c.Id, deviceId = c.DeviceId, assertion = await c.Assert("enroll", c.Certificate), code = c.Code(), certificate = c.Certificate });
    }
    /// <summary>
    /// Adds half of the six-digit range and wraps, so the result always differs from the current
    /// code. For example 123456 gives 623456 and 654321 gives 154321; D6 keeps leading zeros, so
    /// 500123 gives 000123.
    /// </summary>
    static string Wrong(Client c) => ((int.Parse(c.Code(false)) + 500000) % 1000000).ToString("D6");

    [Theory]
    [InlineData("Token", null)]
    [InlineData("FirstUser", null)]
    [InlineData("Token", Bootstrap)]
    public async Task Setup_makes_the_first_user_the_server_owner(string mode, string? bootstrap)
    {
        // Three cases: Token mode with a generated token, FirstUser mode with no token, and Token
        // mode with a configured bootstrap token.
        using var vault = bootstrap is null ? new Vault(("Vault:SetupMode", mode)) : new Vault(("Vault:SetupMode", mode), ("Vault:BootstrapToken", bootstrap));
        var owner = new Client(vault);
        Assert.True((await owner.Get("/setup/status"))["needsSetup"]!.GetValue<bool>());
        // setup-token.txt exists only in Token mode, and the token is sent only in that mode.
        // FirstUser setup takes none.
        Assert.Equal(mode == "Token", File.Exists(Path.Combine(vault.Data, "setup-token.txt")));
        if (bootstrap != null) Assert.Equal(bootstrap, vault.SetupToken);
        var confirmed = await Client.Ok(Confirm(owner, await Client.Ok(Pending(owner, Setup(), mode == "Token" ? vault.SetupToken : null))));
        Assert.True(confirmed["administrator"]!.GetValue<bool>());
        owner.Use(confirmed["tokens"]!);
        Assert.Equal("superadmin", (await owner.Get("/admin/me"))["role"]!.GetValue<string>());
        var status = await owner.Get("/setup/status");
        Assert.False(status["needsSetup"]!.GetValue<bool>()); Assert.False(status["missingOwner"]!.GetValue<bool>());
        // After the claim the stored setup token hash is removed.
        Assert.Null(vault.Store.Run(tx => tx.Get<string>("setup_token", "hash")));
        // The Vault:BootstrapToken claim also lists the owner as an administrator, which a later legacy migration reads.
        Assert.Equal(bootstrap is null ? 0 : 1, vault.Store.Run(tx => tx.List<JsonElement>("administrator").Count));
    }

    [Fact]
    public async Task Setup_is_refused_without_the_token_and_claims_only_once()
    {
        using var vault = new Vault();
        // A wrong token is refused with 403. With no token and no setup, registration is refused
        // until setup is done.
        await Client.Refused(Pending(new Client(vault), Setup(), "wrong-token"), 403, "invalid_setup_token");
        await Client.Refused(Pending(new Client(vault)), 409, "server_setup_required");
        // Two claims may both be pending; only the first confirm takes the server.
        Client first = new(vault), second = new(vault);
        var p1 = await Client.Ok(Pending(first, Setup(), vault.SetupToken)); var p2 = await Client.Ok(Pending(second, Setup(), vault.SetupToken));
        await Client.Ok(Confirm(first, p1));
        await Client.Refused(Confirm(second, p2), 409, "server_already_configured");
        // After the first confirm, both the pending second claim and any new claim are refused.
        await Client.Refused(Pending(new Client(vault), Setup(), vault.SetupToken), 409, "server_already_configured");
    }

    [Fact]
    public async Task A_user_enrols_signs_in_adds_a_device_refreshes_and_renews_recovery_codes()
    {
        // The owner is set up first, so this user registers as an ordinary account in Public mode.
        using var vault = new Vault(("Vault:Mode", "Public"));
        await vault.Owner();
        var user = new Client(vault);
        var pending = await Client.Ok(Pending(user));
        Assert.False(string.IsNullOrEmpty(pending["mfaSetupSecret"]!.GetValue<string>()));
        var confirmed = await Client.Ok(Confirm(user, pending));
        Assert.False(confirmed["administrator"]!.GetValue<bool>());
        // Confirmation returns ten recovery codes, tokens, and a personal scope whose ID is
        // "personal-" followed by the identity ID.
        Assert.Equal(10, confirmed["recoveryCodes"]!.AsArray().Count);
        user.RecoveryCodes = confirmed["recoveryCodes"]!.Deserialize<string[]>()!; user.Use(confirmed["tokens"]!);
        Assert.Contains((await user.Get("/v1/scopes")).AsArray(), s => s!["id"]!.GetValue<string>() == "personal-" + user.Id && s["kind"]!.GetValue<string>() == "personal");

        await user.Login();
        // The laptop's issue time is fixed 10 s in the past so the renewal can repeat it exactly.
        var laptop = user.OtherDevice(); var iat = Crypto.Now - 10;
        laptop.Use(await Client.Ok(Enroll(laptop, iat, Crypto.Now + 86400)));
        Assert.Equal(2, (await laptop.Get("/v1/devices")).AsArray().Count);
        // A renewed certificate keeps the keys and issue time and runs later.
        laptop.Use(await Client.Ok(Enroll(laptop, iat, Crypto.Now + 172800)));
        // The stored certificate is replaced by the renewed one.
        Assert.Equal(laptop.Certificate, (await laptop.Get("/v1/devices")).AsArray().Single(d => d!["id"]!.GetValue<string>() == laptop.DeviceId)!["certificate"]!.GetValue<string>());
        var old = laptop.Refresh;
        // A refresh returns a different refresh token, and the new tokens work at once.
        var tokens = await Client.Ok(laptop.Post("/auth/refresh", new { refreshToken = old, assertion = await laptop.Assert("refresh") }));
        Assert.NotEqual(old, tokens["refreshToken"]!.GetValue<string>());
        laptop.Use(tokens); await laptop.Get("/v1/scopes");

        // Renewing recovery codes needs a current code. The old codes stop working, and each new
        // code works once.
        var renewed = await Client.Ok(user.Act("/auth/recovery-codes", "mfa.recovery.renew", new { }, user.Code()));
        var codes = renewed["recoveryCodes"]!.Deserialize<string[]>()!;
        Assert.Equal(10, codes.Length);
        await Client.Refused(Login(user, user.RecoveryCodes[0]), 401, "invalid_or_reused_mfa");
        await Client.Ok(Login(user, codes[0]));
        await Client.Refused(Login(user, codes[0]), 401, "invalid_or_reused_mfa");
    }

    [Theory]
    [InlineData("http://localhost/auth/enroll", 60, "wrong_assertion_binding")]
    [InlineData(null, -1, "expired_or_invalid_assertion")]
    [InlineData(null, 600, "expired_or_invalid_assertion")]
    public async Task A_login_assertion_for_another_audience_or_out_of_its_lifetime_is_refused(string? audience, long lifetime, string error)
    {
        using var vault = new Vault(); var user = await vault.Owner();
        await Client.Refused(Login(user, user.Code(), user.Assertion("login", await user.Challenge("login"), audience: audience, lifetime: lifetime)), 401, error);
    }

    [Fact]
    public async Task A_challenge_is_used_once()
    {
        using var vault = new Vault(); var user = await vault.Owner();
        var challenge = await user.Challenge("login");
        // A challenge serves one login. Reusing it, or using a challenge issued for enroll, is
        // refused.
        await Client.Ok(Login(user, user.Code(), user.Assertion("login", challenge)));
        await Client.Refused(Login(user, user.Code(), user.Assertion("login", challenge)), 401, "invalid_challenge");
        // A challenge issued for another purpose does not serve a login.
        await Client.Refused(Login(user, user.Code(), user.Assertion("login", await user.Challenge("enroll"))), 401, "invalid_challenge");
    }

    [Fact]
    public async Task Closed_or_invitation_only_registration_is_refused()
    {
        using var vault = new Vault(); var owner = new Client(vault);
        // The owner sets up the server with invitation-only registration. A plain registration and
        // an unknown invitation are both refused.
        await owner.Register(setup: Setup("invitation"), bootstrapToken: vault.SetupToken);
        await Client.Refused(Pending(new Client(vault)), 403, "registration_closed");
        await Client.Refused(Pending(new Client(vault), invitation: "no-such-invitation"), 403, "invalid_invitation");
        // The configuration is changed straight in the store with a record copy, without going
        // through the admin API.
        vault.Store.Run(tx => { var c = ServerPolicy.Configuration(tx)!; tx.Put("server_config", "current", "server", c with { Registration = "open" }); return 0; });
        var late = new Client(vault); var pending = await Client.Ok(Pending(late));
        // Confirm checks the policy again: closing registration in between stops the pending one.
        vault.Store.Run(tx => { var c = ServerPolicy.Configuration(tx)!; tx.Put("server_config", "current", "server", c with { Registration = "disabled" }); return 0; });
        await Client.Refused(Confirm(late, pending), 403, "registration_closed");
    }

    [Fact]
    public async Task A_TOTP_step_is_accepted_once()
    {
        using var vault = new Vault(); var user = await vault.Owner();
        await Client.Refused(Login(user, user.Code(false)), 401, "invalid_or_reused_mfa"); // the step spent by confirm
        await Client.Ok(Login(user, user.Code()));
        // The step just spent by a successful login cannot be used again.
        await Client.Refused(Login(user, user.Code(false)), 401, "invalid_or_reused_mfa");
    }

    [Fact]
    public async Task Failed_codes_lock_only_that_identity_until_the_window_passes()
    {
        using var vault = new Vault(); var user = await vault.Owner(); var other = await vault.Member();
        // Four failures stay under the limit of five, and the success that follows removes the
        // entry.
        for (var i = 0; i < 4; i++) await Client.Refused(Login(user, Wrong(user)), 401, "invalid_or_reused_mfa");
        await Client.Ok(Login(user, user.Code())); // a success clears the count
        // Five failures reach the limit, so even the correct code now gets 429, while the other
        // identity still logs in.
        for (var i = 0; i < 5; i++) await Client.Refused(Login(user, Wrong(user)), 401, "invalid_or_reused_mfa");
        await Client.Refused(Login(user, user.Code()), 429, "mfa_attempts_exceeded");
        await Client.Ok(Login(other, other.Code()));
        // Move the window start back 900 s, as if the window had passed.
        var limiter = typeof(Auth).GetField("mfaAttempts", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vault.Services.GetRequiredService<Auth>())!;
        var failures = (ConcurrentDictionary<string, (int Failures, long Start)>)limiter.GetType().GetField("failures", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(limiter)!;
        // With Start set to Now − 900, Now − Start is 900, which reaches the window, so Check lets
        // the correct code through while the count is still five.
        failures[user.Id] = (failures[user.Id].Failures, Crypto.Now - 900);
        await Client.Ok(Login(user, user.Code()));
    }

    [Fact]
    public async Task A_refreshed_session_leaves_the_old_tokens_dead()
    {
        using var vault = new Vault(); var user = await vault.Owner();
        string access = user.Access, refresh = user.Refresh;
        // Two refreshes in a row: the original refresh token is then refused, the current access
        // token works, and the original access token is rejected.
        user.Use(await Client.Ok(user.Post("/auth/refresh", new { refreshToken = refresh, assertion = await user.Assert("refresh") })));
        user.Use(await Client.Ok(user.Post("/auth/refresh", new { refreshToken = user.Refresh, assertion = await user.Assert("refresh") })));
        await Client.Refused(user.Post("/auth/refresh", new { refreshToken = refresh, assertion = await user.Assert("refresh") }), 401, "invalid_refresh");
        await user.Get("/v1/scopes");
        user.Http.DefaultRequestHeaders.Authorization = new("Bearer", access);
        await Client.Refused(user.Http.GetAsync("/v1/scopes"), 401, "session_expired");
    }
}
