/*
 * Exercises server administration over HTTP: the account role, a per-session unlock token sent in
 * the X-PV-Admin-Token header, configuration changes checked against a revision number, suspension
 * of accounts and organizations, the rule that keeps one active superadmin, and appointing a
 * server owner from the command line by running Program.Main on an existing data directory. Each
 * test builds its own Vault and clients. Every /admin call except /admin/me and /admin/unlock
 * needs AdminUnlock to have run first on that same session. A role change or another session
 * leaves an earlier token unusable, so tests unlock again where they need to.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace PasswordVault.Server.Tests;

/// <summary>
/// xUnit runs test classes that share a collection one after another, so the Console.SetOut swap in
/// the owner-appointment test never overlaps another class in that collection.
/// </summary>
[Collection("Program.Main")]
public class AdministrationTests
{
    /// <summary>
    /// Builds the server.config body with fixed limits. revision is the configuration revision the
    /// change is based on: a fresh server reports 1, an accepted change raises it to 2, and a
    /// second change that still names 1 is refused as a conflict.
    /// </summary>
    static object Config(string registration, long revision) => new { name = "Test", registration, organizationCreation = "any", maxUsers = 100, maxOrganizationsPerIdentity = 10, maxResourcesPerScope = 1000, revision };

    /// <summary>Unlocks administration for the client's current session and sends its token from then on.</summary>
    static async Task<string> AdminUnlock(Client c)
    {
        // An unlock needs a fresh second-factor code beside the signed action, and the answer
        // carries the token that later /admin requests present.
        var token = (await Client.Ok(c.Act("/admin/unlock", "server.admin.unlock", new { }, c.Code())))["token"]!.GetValue<string>();
        // HttpHeaders.Add appends a value rather than replacing one, so the old header is removed
        // first. Without this, unlocking again after a role change would send two tokens.
        c.Http.DefaultRequestHeaders.Remove("X-PV-Admin-Token"); c.Http.DefaultRequestHeaders.Add("X-PV-Admin-Token", token);
        return token;
    }
    /// <summary>
    /// admin is the client acting and user is the account being changed. suspended defaults to
    /// false, so a call without it also lifts a suspension, and canCreateOrganizations is always
    /// false here.
    /// </summary>
    static Task<HttpResponseMessage> Account(Client admin, Client user, string role, bool suspended = false)
        => admin.Act("/admin/account", "server.account", new { identityId = user.Id, role, suspended, canCreateOrganizations = false });

    [Fact]
    public async Task The_owner_unlocks_administration_and_changes_the_configuration()
    {
        // The first client from the vault becomes the server owner with the superadmin role, and
        // member is an ordinary second account.
        using var vault = new Vault(); var owner = await vault.Owner(); var member = await vault.Member();
        Assert.Equal("superadmin", (await owner.Get("/admin/me"))["role"]!.GetValue<string>());
        var unlock = await Client.Ok(owner.Act("/admin/unlock", "server.admin.unlock", new { }, owner.Code()));
        // expires is compared with Crypto.Now, so it is a time in the same units, and the token
        // has to still be valid when issued.
        Assert.True(unlock["expires"]!.GetValue<long>() > Crypto.Now);
        // The header is set by hand here instead of through AdminUnlock so that the unlock answer
        // itself can be checked.
        owner.Http.DefaultRequestHeaders.Add("X-PV-Admin-Token", unlock["token"]!.GetValue<string>());
        var overview = await owner.Get("/admin/overview");
        // Before any change the configuration is at revision 1, with two accounts: the owner and
        // the member.
        Assert.Equal(1, overview["configuration"]!["revision"]!.GetValue<long>());
        Assert.Equal(2, overview["accounts"]!.AsArray().Count);
        Assert.Contains(overview["audit"]!.AsArray(), a => a!["action"]!.GetValue<string>() == "admin_unlock");
        // Config names revision 1, the current one, so the change is accepted. The member then
        // sees the new registration mode on both public status endpoints without any admin token,
        // and the revision moves to 2.
        await Client.Ok(owner.Act("/admin/config", "server.config", Config("invitation", 1)));
        Assert.Equal("invitation", (await member.Get("/setup/status"))["registration"]!.GetValue<string>());
        Assert.Equal("invitation", (await member.Get("/v1/info"))["registration"]!.GetValue<string>());
        Assert.Equal(2, (await owner.Get("/admin/overview"))["configuration"]!["revision"]!.GetValue<long>());
    }

    [Fact]
    public async Task The_owner_promotes_suspends_and_restores_accounts_and_suspends_organizations()
    {
        // The promotion shows up on the member's existing session without a new login.
        using var vault = new Vault(); var owner = await vault.Owner(); var member = await vault.Member();
        await AdminUnlock(owner);
        await Client.Ok(Account(owner, member, "admin"));
        Assert.Equal("admin", (await member.Get("/admin/me"))["role"]!.GetValue<string>());
        // An admin sees the overview but only a superadmin changes the configuration or roles.
        await AdminUnlock(member); await member.Get("/admin/overview");
        await Client.Refused(member.Act("/admin/config", "server.config", Config("open", 1)), 403, "server_admin_required");
        await Client.Refused(Account(member, owner, "user"), 403, "server_superadmin_required");

        // Suspending ends the member's live session (401) and refuses a fresh login (403). Passing
        // "user" later with the default suspended false lifts the suspension, but the member has
        // to log in again.
        await Client.Ok(Account(owner, member, "admin", suspended: true));
        await Client.Refused(member.Http.GetAsync("/admin/me"), 401, "session_expired");
        await Client.Refused(member.Post("/auth/login", new { identityId = member.Id, deviceId = member.DeviceId, assertion = await member.Assert("login"), code = member.Code() }), 403, "account_suspended");
        await Client.Ok(Account(owner, member, "user"));
        await member.Login(); await member.Get("/v1/scopes");

        // owner.Unlock opens an organization session. Suspending the organization ends that
        // session and refuses a new organization unlock made from another device with its own
        // certificate.
        var org = await owner.CreateOrganization(); var session = await owner.Unlock(org);
        await Client.Ok(owner.Act("/admin/organization", "server.organization", new { id = org, suspended = true }));
        await Client.Refused(session.Http.GetAsync("/v1/scopes"), 401, "session_expired");
        Assert.Contains((await owner.Get("/admin/overview"))["organizations"]!.AsArray(), o => o!["id"]!.GetValue<string>() == org && o["suspended"]!.GetValue<bool>());
        var device = owner.OtherDevice(); device.Certificate = device.MakeCertificate(org);
        await Client.Refused(device.Post("/auth/organization/unlock", new { organizationId = org, certificate = device.Certificate, assertion = await device.Assert("organization", device.Certificate, org), code = owner.Code() }), 403, "organization_suspended");
    }

    [Fact]
    public async Task Appoint_server_owner_makes_an_existing_user_superadmin()
    {
        // The using block disposes the first Vault before Program.Main runs, and only the data
        // directory and the two IDs are carried out of it.
        string dir, ownerId, memberId;
        using (var vault = new Vault())
        {
            var owner = await vault.Owner(); var member = await vault.Member();
            (dir, ownerId, memberId) = (vault.Data, owner.Id, member.Id);
        }
        // Vault settings are passed as command-line configuration, followed by the
        // --appoint-server-owner switch and the identity to appoint.
        static string[] Args(string dir, string id) => ["--Vault:DataDirectory=" + dir, "--Vault:PublicOrigin=http://localhost", "--Vault:AllowInsecureLoopback=true", "--appoint-server-owner", id];
        // Console.Out is swapped so the confirmation text can be read, and finally restores it
        // even when Main throws, as it does for the unknown identity.
        var output = new StringWriter(); var console = Console.Out; Console.SetOut(output);
        try { Program.Main(Args(dir, memberId)); } finally { Console.SetOut(console); }
        Assert.Contains("Server owner appointed", output.ToString());
        // An identity the store does not know makes Main throw an ApiError with code not_found
        // instead of appointing anyone.
        Assert.Equal("not_found", Assert.Throws<ApiError>(() => Program.Main(Args(dir, "unknown-identity"))).Code);

        // A new Vault over the same directory shows that setup stays complete and the
        // configuration persists.
        using var again = new Vault(("Vault:DataDirectory", dir));
        var status = await new Client(again).Get("/setup/status");
        Assert.False(status["needsSetup"]!.GetValue<bool>()); Assert.Equal("open", status["registration"]!.GetValue<string>());
        again.Store.Run(tx =>
        {
            // The appointed member and the original owner are both superadmin, so appointing does
            // not demote the existing owner.
            Assert.Equal("superadmin", ServerPolicy.Account(tx, memberId).Role); Assert.Equal("superadmin", ServerPolicy.Account(tx, ownerId).Role);
            Assert.Equal("Test", ServerPolicy.Configuration(tx)!.Name);
            // Exactly one owner_recovery audit entry is written, with the appointed member as
            // target and "local" as actor. Reading the unknown identity back gives the plain
            // "user" role, so the refused run granted nothing.
            Assert.Single(tx.List<ServerAudit>("server_audit"), a => a.Action == "owner_recovery" && a.Target == memberId && a.Actor == "local");
            Assert.Equal("user", ServerPolicy.Account(tx, "unknown-identity").Role);
            // Store.Run returns the lambda's result, and the 0 here is discarded.
            return 0;
        });
    }

    [Fact]
    public async Task Administration_needs_this_sessions_unlock_token_and_an_admin_account()
    {
        using var vault = new Vault(); var owner = await vault.Owner(); var member = await vault.Member();
        // Being superadmin is not enough: without an unlock the owner's own session is refused.
        await Client.Refused(owner.Http.GetAsync("/admin/overview"), 403, "admin_unlock_required");
        var token = await AdminUnlock(owner);
        // Another session of the same owner cannot use this token.
        var other = owner.OtherDevice(); await other.Enroll(); other.Http.DefaultRequestHeaders.Add("X-PV-Admin-Token", token);
        await Client.Refused(other.Http.GetAsync("/admin/overview"), 403, "admin_unlock_required");
        // An account with the user role cannot unlock, and the owner's token does not help on the
        // member's session either.
        await Client.Refused(member.Act("/admin/unlock", "server.admin.unlock", new { }, member.Code()), 403, "server_admin_required");
        member.Http.DefaultRequestHeaders.Add("X-PV-Admin-Token", token);
        await Client.Refused(member.Http.GetAsync("/admin/overview"), 403, "admin_unlock_required");
        // A signed unlock is accepted once.
        var signed = owner.Action("server.admin.unlock", new { });
        await Client.Ok(owner.Post("/admin/unlock", new { signed, code = owner.Code() }));
        await Client.Refused(owner.Post("/admin/unlock", new { signed, code = owner.Code() }), 409, "operation_already_used");
    }

    [Fact]
    public async Task A_stale_configuration_revision_is_a_conflict()
    {
        using var vault = new Vault(); var owner = await vault.Owner(); await AdminUnlock(owner);
        // The first change raises the revision to 2. The second still names 1, is refused, and
        // leaves registration at "invitation".
        await Client.Ok(owner.Act("/admin/config", "server.config", Config("invitation", 1)));
        await Client.Refused(owner.Act("/admin/config", "server.config", Config("disabled", 1)), 409, "revision_conflict");
        Assert.Equal("invitation", (await owner.Get("/setup/status"))["registration"]!.GetValue<string>());
    }

    [Fact]
    public async Task The_last_active_superadmin_cannot_be_demoted_or_suspended()
    {
        using var vault = new Vault(); var owner = await vault.Owner(); var member = await vault.Member(); await AdminUnlock(owner);
        // The sole superadmin can neither demote itself to admin nor stay superadmin while
        // suspended.
        await Client.Refused(Account(owner, owner, "admin"), 409, "last_superadmin");
        await Client.Refused(Account(owner, owner, "superadmin", suspended: true), 409, "last_superadmin");
        // Promoting the member first makes two superadmins, so the owner's demotion is then
        // allowed.
        await Client.Ok(Account(owner, member, "superadmin"));
        await Client.Ok(Account(owner, owner, "admin"));
        // The role change ended the owner's unlock; the new owner is now the last one.
        await Client.Refused(owner.Http.GetAsync("/admin/overview"), 403, "admin_unlock_required");
        await AdminUnlock(member);
        // The member is now the only superadmin, so demoting it is refused in the same way.
        await Client.Refused(Account(member, member, "user"), 409, "last_superadmin");
    }
}
