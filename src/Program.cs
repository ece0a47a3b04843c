/*
 * Builds and runs the vault's web host. It reads the "Vault" options and registers the store,
 * auth, administration and vault services as singletons, then sets JSON limits, the body size cap,
 * optional proxy forwarding and per-address rate limits. If a maintenance flag is present it runs
 * that one command and returns without serving. Otherwise a middleware sets cache headers, checks
 * the host and HTTPS, and turns exceptions into JSON errors. Routes come next, and a filter on the
 * /v1 group stores each session in HttpContext.Items, where Ctx later reads it.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PasswordVault.Server;

public class Program
{
    /// <summary>
    /// Setup order matters: the maintenance flag must be known before Store is registered, the
    /// process lock is taken before Store is first resolved, and ServerPolicy.Initialize runs
    /// before owner appointment, the setup check and serving.
    /// </summary>
    public static void Main(string[] args)
    {
        var b = WebApplication.CreateBuilder(args);
        // A missing "Vault" section gives a default ServerOptions instead of null, and Validate
        // still runs on it.
        var options = b.Configuration.GetSection("Vault").Get<ServerOptions>() ?? new();
        // Validate runs on the configured value, and the directory is made absolute only
        // afterwards. From then on, the key ring path, the lock file path and the error messages
        // all use an absolute directory, whatever the working directory is.
        options.Validate(); options.DataDirectory = Path.GetFullPath(options.DataDirectory);
        b.Services.AddSingleton(options);
        // The data protection key ring lives in "protection-keys" inside the data directory. The
        // fixed application name keeps its protected payloads separate from other apps that might
        // share the key store.
        b.Services.AddDataProtection().SetApplicationName("PasswordVault.Server").PersistKeysToFileSystem(new(Path.Combine(options.DataDirectory, "protection-keys")));
        // Any one of these flags, anywhere in args, marks the run as maintenance. The flag goes
        // into the Store constructor and also skips data directory creation and the process lock
        // below.
        var maintenance = args.Any(arg => arg is "--compact-vaults" or "--backup" or "--backup-organization" or "--appoint-server-owner" or "--migrate-reserved-scopes" or "--apply-reserved-scope");
        // Store is built through a factory so that it gets the maintenance flag. It is not
        // constructed until first resolved.
        b.Services.AddSingleton<ServerAdministration>(); b.Services.AddSingleton(sp => new Store(options, maintenance)); b.Services.AddSingleton<Auth>(); b.Services.AddSingleton<VaultService>();
        b.Services.AddHostedService<OrganizationAccessMaintenance>();
        // MaxDepth 24 limits how deeply request JSON may nest. The two Respect settings make
        // binding reject bodies that leave out required constructor parameters or send null for
        // non-nullable members.
        b.Services.ConfigureHttpJsonOptions(o => { o.SerializerOptions.MaxDepth = 24; o.SerializerOptions.RespectRequiredConstructorParameters = true; o.SerializerOptions.RespectNullableAnnotations = true; });
        b.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = options.MaxRequestBytes);
        // Forwarded header handling is set up only when Vault:TrustedProxy is non-empty. The value
        // must be a single IP address, because IPAddress.Parse throws on anything else when these
        // options are built.
        var trustedProxy = b.Configuration["Vault:TrustedProxy"]; if (!string.IsNullOrEmpty(trustedProxy))
        {
            b.Services.Configure<ForwardedHeadersOptions>(o =>
            {
                o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
                // The default known networks and proxies are cleared, so headers are honoured only
                // from this one configured address.
                o.KnownIPNetworks.Clear(); o.KnownProxies.Clear(); o.KnownProxies.Add(IPAddress.Parse(trustedProxy));
                // With ForwardLimit 1, only the last X-Forwarded-For entry, the one added by the
                // trusted proxy, is applied.
                o.ForwardLimit = 1;
            });
        }
        // Each partition key is the remote address, or "local" when there is none, plus ":" and
        // the RateClass of the path. Each key gets a fixed one-minute window of 30 (enrol), 120
        // (auth) or 600 (api) permits, and QueueLimit 0 rejects extra requests at once. For
        // example, the 31st /auth/register request from one address within a minute gets 429,
        // Retry-After 60 and {"error":"rate_limited"}. Because UseForwardedHeaders runs before
        // UseRateLimiter, the address used is the forwarded client address when a proxy is
        // configured.
        b.Services.AddRateLimiter(o => { o.RejectionStatusCode = 429; o.OnRejected = async (context, cancellation) => { context.HttpContext.Response.Headers.RetryAfter = "60"; await context.HttpContext.Response.WriteAsJsonAsync(new { error = "rate_limited" }, cancellation); }; o.GlobalLimiter = System.Threading.RateLimiting.PartitionedRateLimiter.Create<HttpContext, string>(ctx => System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter((ctx.Connection.RemoteIpAddress?.ToString() ?? "local") + ":" + RateClass(ctx.Request.Path), _ => new() { PermitLimit = RateClass(ctx.Request.Path) switch { "enrol" => 30, "auth" => 120, _ => 600 }, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 })); });
        var app = b.Build();
        // Maintenance runs do not create the data directory.
        if (!maintenance) Store.CreatePrivateDirectory(options.DataDirectory);
        FileStream? processLock = null;
        // The lock is skipped for maintenance runs, when EnableProcessLock is off, and in the
        // "Testing" environment.
        if (!maintenance && options.EnableProcessLock && b.Environment.EnvironmentName != "Testing")
        {
            var path = Path.Combine(options.DataDirectory, "server.lock");
            // FileShare.None holds the file exclusively while the stream is open. The filtered
            // catch must come first, because DirectoryNotFoundException is itself an IOException
            // and would otherwise be reported as "already running".
            try { processLock = new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (Exception error) when (error is DirectoryNotFoundException or UnauthorizedAccessException) { throw new InvalidOperationException($"PasswordVault.Server cannot open '{path}'. Check that data directory '{options.DataDirectory}' exists and is writable by this account.", error); }
            catch (IOException error) { throw new InvalidOperationException("Another PasswordVault.Server instance is already running using data directory '" + options.DataDirectory + "'. Only a single active server instance is permitted.", error); }
        }
        // This first resolution constructs the Store singleton, after the lock has been taken.
        var store = app.Services.GetRequiredService<Store>();
        // Compaction returns before ServerPolicy.Initialize, so it never touches policy.
        if (args.Contains("--compact-vaults")) { store.Compact(); return; }
        // Prints the migration result as JSON and exits without applying anything.
        if (args.Contains("--migrate-reserved-scopes")) { Console.WriteLine(JsonSerializer.Serialize(store.ReservedScopeMigration())); return; }
        var applyScopeIndex = Array.IndexOf(args, "--apply-reserved-scope");
        // The scope ID is taken from the argument right after the flag. Array.IndexOf finds the
        // first occurrence, so a repeated flag uses its first position.
        if (applyScopeIndex >= 0) { if (applyScopeIndex + 1 >= args.Length) { throw new InvalidOperationException("Specify the exact reserved organization scope ID from --migrate-reserved-scopes."); } Console.WriteLine(JsonSerializer.Serialize(store.ReservedScopeMigration(args[applyScopeIndex + 1]))); return; }
        // Backup runs are passed to ServerPolicy.Initialize as crypto maintenance and skip the
        // setup notice below.
        var cryptoMaintenance = args.Contains("--backup") || args.Contains("--backup-organization");
        // Must run before the owner appointment and the setup check, both of which read
        // ServerPolicy state.
        ServerPolicy.Initialize(store, options, cryptoMaintenance);
        var appointOwnerIndex = Array.IndexOf(args, "--appoint-server-owner");
        if (appointOwnerIndex >= 0)
        {
            if (appointOwnerIndex + 1 >= args.Length) { throw new InvalidOperationException("Specify an existing identity ID."); }
            // The identity argument goes through Require.Id before it reaches the store.
            var identity = Require.Id(args[appointOwnerIndex + 1]);
            store.Run(tx =>
            {
                // Need requires an existing user record for the identity. Writing the current
                // configuration back, or the defaults when there is none, ensures a server
                // configuration exists after recovery, so the setup check no longer reports the
                // server as unconfigured.
                tx.Need<User>("user", identity); tx.Put("server_config", "current", "server", ServerPolicy.Configuration(tx) ?? ServerPolicy.Defaults(options));
                // Grants the "superadmin" role to this identity only. Other server_account records
                // are not touched.
                tx.Put("server_account", identity, "server", new ServerAccount(identity, "superadmin", false, false));
                // The audit entry records "local" as the source, which separates command-line
                // recovery from API actions.
                ServerPolicy.Audit(tx, "local", "owner_recovery", identity);
                return 0;
            });
            Console.WriteLine("Server owner appointed. Existing data and other owners are preserved.");
            return;
        }
        // Runs only when no server configuration exists yet and this is not a backup run.
        if (!cryptoMaintenance && store.Run(tx => ServerPolicy.Configuration(tx) is null))
        {
            // Any SetupMode other than "FirstUser" is treated as the protected, token-based path.
            if (options.SetupMode == "FirstUser") { app.Logger.LogWarning("Awaiting setup in FirstUser mode: anyone who can reach {Origin} before you finish the wizard claims ownership of this server. Set Vault:SetupMode=Token for protected provisioning.", options.PublicOrigin); }
            else { Console.WriteLine("Awaiting protected setup. Read setup-token.txt in the data directory."); }
        }
        var organizationBackupIndex = Array.IndexOf(args, "--backup-organization");
        if (organizationBackupIndex >= 0)
        {
            // Needs two values after the flag: the organization ID and the snapshot path. For
            // example, a flag at index 3 needs args.Length of at least 6.
            if (organizationBackupIndex + 2 >= args.Length) { throw new InvalidOperationException("Specify organization ID and new snapshot file path."); }
            store.BackupOrganization(args[organizationBackupIndex + 1], args[organizationBackupIndex + 2]);
            return;
        }
        var backupIndex = Array.IndexOf(args, "--backup");
        if (backupIndex >= 0)
        {
            if (backupIndex + 1 >= args.Length) { throw new InvalidOperationException("Specify a new backup directory path."); }
            // The backup directory is resolved against the working directory before it is passed
            // to the store.
            store.BackupTo(Path.GetFullPath(args[backupIndex + 1]));
            return;
        }
        // Must come before the middleware below, so that IsHttps and RemoteIpAddress reflect the
        // proxy's forwarded values.
        if (!string.IsNullOrEmpty(trustedProxy)) { app.UseForwardedHeaders(); }
        app.Use(async (ctx, next) =>
        {
            // Headers are set before next() so that error responses written in the catch blocks
            // carry them as well.
            ctx.Response.Headers.CacheControl = "no-store"; ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            if (ctx.Request.IsHttps)
            {
                // HSTS is sent only on HTTPS responses, with a max-age of one year in seconds.
                ctx.Response.Headers["Strict-Transport-Security"] = "max-age=31536000";
            }
            // Exceptions thrown downstream become JSON bodies that carry the trace identifier.
            // ApiError keeps its own status and code, and parse and lookup exceptions become 400
            // invalid_request. Anything else becomes 500, and only the exception type name is
            // logged.
            try
            {
                var origin = new Uri(options.PublicOrigin);
                // Only /health/live skips these checks. The Host header must match the origin's
                // Authority, ignoring case; Uri.Authority leaves out a default port, so a Host of
                // "name:443" does not match an https origin "name". The && binds tighter than ||,
                // so plain HTTP passes only when AllowInsecureLoopback is set and the origin is
                // loopback.
                if (ctx.Request.Path != "/health/live") { Require.That(string.Equals(ctx.Request.Host.Value, origin.Authority, StringComparison.OrdinalIgnoreCase), "wrong_service_host"); Require.That(ctx.Request.IsHttps || options.AllowInsecureLoopback && origin.IsLoopback, "https_required"); }
                await next();
            }
            catch (ApiError e) { ctx.Response.StatusCode = e.Status; await ctx.Response.WriteAsJsonAsync(new { error = e.Code, request = ctx.TraceIdentifier }); }
            catch (Exception e) when (e is System.Text.Json.JsonException or FormatException or ArgumentException or KeyNotFoundException) { ctx.Response.StatusCode = 400; await ctx.Response.WriteAsJsonAsync(new { error = "invalid_request", request = ctx.TraceIdentifier }); }
            catch (Exception e) { app.Logger.LogError("Request {RequestId} failed with {ExceptionType}", ctx.TraceIdentifier, e.GetType().Name); ctx.Response.StatusCode = 500; await ctx.Response.WriteAsJsonAsync(new { error = "internal_error", request = ctx.TraceIdentifier }); }
        });
        // Placed after the host and HTTPS middleware, so requests rejected there use up no rate
        // limit permits.
        app.UseRateLimiter();
        // Liveness never touches the store.
        app.MapGet("/health/live", () => Results.Ok(new { status = "up" }));
        // Readiness goes through store.Run, so a store failure surfaces as a 500 from the
        // middleware.
        app.MapGet("/health/ready", () => store.Run(_ => Results.Ok(new { status = "ready", storeVersion = 3 })));
        // With no stored configuration, registration reports "disabled" and setupRequired is true.
        // productionReady is true only when Mode is "Public".
        app.MapGet("/v1/info", () => store.Run(tx => new { name = "Secretinio", apiVersion = 1, publicOrigin = options.PublicOrigin, mode = options.Mode, registration = ServerPolicy.Configuration(tx)?.Registration ?? "disabled", productionReady = options.Mode == "Public", authScheme = "pv-jws-1", mfa = "totp", setupRequired = ServerPolicy.Configuration(tx) is null, setupMode = options.SetupMode, assuranceProfile = new { version = 1, mfa = "totp", authentication = false, authenticationMaximumAgeSeconds = 900, representativeCheckpoint = false, biometric = true, hardwareBacked = true, biometricAttestation = "native-biometric-p256-v1", userVerification = "user-verification-pin-or-biometric-v1" }, maxCiphertextBytes = options.MaxCiphertextBytes, maxRequestBytes = options.MaxRequestBytes, serverTime = Crypto.Now, storeVersion = 3, constantTimeAuthentication = true, passwordMemoryBytes = 8388608, maximumDecodedBodyBytes = 268435456, maximumDecodedStringBytes = 100000 }));
        app.MapGet("/setup/status", (ServerAdministration administration) => administration.Status());
        app.MapGet("/admin/me", (HttpContext c, Auth a, ServerAdministration v) => v.Me(a.Session(c)));
        app.MapPost("/admin/unlock", (HttpContext c, AdminUnlockRequest r, Auth a, ServerAdministration v) => v.Unlock(a.Session(c), r));
        // A missing X-PV-Admin-Token header becomes an empty string, not null.
        app.MapGet("/admin/overview", (HttpContext c, Auth a, ServerAdministration v) => v.Overview(a.Session(c), c.Request.Headers["X-PV-Admin-Token"].ToString()));
        // Maps /admin/config, /admin/account and /admin/organization to the operations
        // "server.config", "server.account" and "server.organization".
        foreach (var area in new[] { "config", "account", "organization" })
        {
            // Declared inside the loop, so each route's lambda captures its own operation name.
            var operation = "server." + area;
            app.MapPost("/admin/" + area, (HttpContext c, SignedRequest r, Auth a, ServerAdministration v) => v.Change(a.Session(c), c.Request.Headers["X-PV-Admin-Token"].ToString(), r, operation));
        }
        // These /auth routes sit outside the /v1 filter, so handlers that need a session call
        // Session themselves.
        app.MapPost("/auth/challenge", (ChallengeRequest r, Auth auth) => auth.Challenge(r));
        app.MapPost("/auth/register", (RegisterRequest r, Auth auth) => auth.Register(r));
        app.MapPost("/auth/confirm", (ConfirmRequest r, Auth auth) => auth.Confirm(r));
        app.MapPost("/auth/login", (LoginRequest r, Auth auth) => auth.Login(r, false));
        // Enrolment uses the same request type and handler as login and differs only in the flag.
        app.MapPost("/auth/enroll", (LoginRequest r, Auth auth) => auth.Login(r, true));
        app.MapPost("/auth/organization/unlock", (OrganizationUnlockRequest r, Auth auth) => auth.UnlockOrganization(r));
        app.MapPost("/auth/organization/lock", (HttpContext c, Auth auth) => auth.LockOrganization(c));
        app.MapPost("/auth/organization/hello/enroll/options", (HttpContext c, HelloCodeRequest r, Auth a) => a.HelloEnrollOptions(a.Session(c), r.Code));
        app.MapPost("/auth/organization/hello/enroll/finish", async (HttpContext c, HelloFinishRequest r, Auth a) => await a.HelloEnrollFinish(a.Session(c), r));
        app.MapPost("/auth/organization/hello/unlock/options", (HelloStartRequest r, Auth a) => a.HelloUnlockOptions(r));
        app.MapPost("/auth/organization/hello/unlock/finish", async (HelloFinishRequest r, Auth a) => await a.HelloUnlockFinish(r));
        app.MapPost("/auth/organization/hello/disable", (HttpContext c, HelloCodeRequest r, Auth a) => a.HelloDisable(a.Session(c), r.Code));
        app.MapGet("/auth/organization/hello/status", (HttpContext c, Auth a) => a.HelloStatus(a.Session(c)));
        app.MapPost("/auth/organization/biometric/enroll/options", (HttpContext c, HelloCodeRequest r, Auth a) => a.MobileEnrollOptions(a.Session(c), r.Code));
        app.MapPost("/auth/organization/biometric/enroll/finish", (HttpContext c, HelloFinishRequest r, Auth a) => a.MobileEnrollFinish(a.Session(c), r));
        app.MapPost("/auth/organization/biometric/unlock/options", (HelloStartRequest r, Auth a) => a.MobileUnlockOptions(r));
        app.MapPost("/auth/organization/biometric/unlock/finish", (HelloFinishRequest r, Auth a) => a.MobileUnlockFinish(r));
        // The biometric disable and status routes reuse the Hello handlers. Only options and
        // finish have separate mobile methods.
        app.MapPost("/auth/organization/biometric/disable", (HttpContext c, HelloCodeRequest r, Auth a) => a.HelloDisable(a.Session(c), r.Code));
        app.MapGet("/auth/organization/biometric/status", (HttpContext c, Auth a) => a.HelloStatus(a.Session(c)));
        app.MapPost("/auth/refresh", (RefreshRequest r, Auth auth) => auth.Refresh(r));
        app.MapPost("/auth/recovery-codes", (HttpContext c, RecoveryCodesRequest r, Auth auth) => auth.RenewRecoveryCodes(auth.Session(c), r));
        var v1 = app.MapGroup("/v1");
        // Session is resolved before the handler runs. If it throws, the handler never runs and
        // the outer middleware writes the error. Every /v1 result then passes through
        // BoundedResponse.Fragment along with the request.
        v1.AddEndpointFilter(async (context, next) => { var auth = context.HttpContext.RequestServices.GetRequiredService<Auth>(); context.HttpContext.Items["session"] = auth.Session(context.HttpContext); var result = await next(context); return BoundedResponse.Fragment(context.HttpContext.Request, result); });
        v1.MapGet("/scopes", (HttpContext c, VaultService v) => v.Scopes(Ctx(c)));
        v1.MapPost("/organizations", (HttpContext c, SignedRequest r, VaultService v) => v.CreateOrganization(Ctx(c), r));
        v1.MapPost("/organizations/update", (HttpContext c, SignedRequest r, VaultService v) => v.UpdateOrganization(Ctx(c), r));
        v1.MapGet("/organizations/{id}/members", (HttpContext c, string id, VaultService v) => v.Members(Ctx(c), id));
        // The request's signed fields are repacked into a target-typed argument, and Code is
        // passed on separately.
        v1.MapPost("/memberships", (HttpContext c, RecoveryCodesRequest r, VaultService v) => v.ChangeMember(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        v1.MapGet("/invitations", (HttpContext c, VaultService v) => v.Invitations(Ctx(c)));
        v1.MapPost("/invitations", (HttpContext c, InvitationRequest r, VaultService v) => v.CreateInvite(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        v1.MapPost("/invitations/accept", (HttpContext c, SignedRequest r, VaultService v) => v.AcceptInvite(Ctx(c), r));
        v1.MapPost("/invitations/cancel", (HttpContext c, SignedRequest r, VaultService v) => v.CancelInvite(Ctx(c), r));
        // Paging starts from an empty cursor, with 40 items per page unless a limit is given.
        v1.MapGet("/scopes/{id}/resources", (HttpContext c, string id, string? after, int? limit, VaultService v) => v.Resources(Ctx(c), id, after ?? "", limit ?? 40));
        v1.MapGet("/resources/{id}", (HttpContext c, string id, VaultService v) => v.Resource(Ctx(c), id));
        v1.MapGet("/resources/{id}/revisions/{revision:long}", (HttpContext c, string id, long revision, VaultService v) => v.Revision(Ctx(c), id, revision));
        // History uses a numeric cursor that defaults to 0.
        v1.MapGet("/resources/{id}/history", (HttpContext c, string id, long? after, int? limit, VaultService v) => v.History(Ctx(c), id, after ?? 0, limit ?? 40));
        v1.MapPost("/resources", (HttpContext c, SignedRequest r, VaultService v) => v.Write(Ctx(c), r));
        v1.MapGet("/grants", (HttpContext c, string? after, int? limit, VaultService v) => v.Grants(Ctx(c), after ?? "", limit ?? 40));
        v1.MapPost("/grants", (HttpContext c, OptionalMfaSignedRequest r, VaultService v) => v.GrantOffer(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        v1.MapPost("/grants/accept", (HttpContext c, SignedRequest r, VaultService v) => v.AcceptGrant(Ctx(c), r));
        v1.MapPost("/grants/reject", (HttpContext c, SignedRequest r, VaultService v) => v.RejectGrant(Ctx(c), r));
        v1.MapPost("/grants/revoke", (HttpContext c, OptionalMfaSignedRequest r, VaultService v) => v.RevokeGrant(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        v1.MapPost("/keys/rotation-fence", (HttpContext c, SignedRequest r, VaultService v) => v.FenceRotation(Ctx(c), r));
        v1.MapPost("/keys/rotate", (HttpContext c, SignedRequest r, VaultService v) => v.Rotate(Ctx(c), r));
        // Change feeds default to 100 entries per page.
        v1.MapGet("/scopes/{id}/changes", (HttpContext c, string id, long? after, int? limit, VaultService v) => v.Changes(Ctx(c), id, after ?? 0, limit ?? 100));
        v1.MapPost("/backup", (HttpContext c, SignedRequest r, VaultService v) => v.PutBackup(Ctx(c), r));
        v1.MapGet("/backup", (HttpContext c, VaultService v) => v.GetBackup(Ctx(c)));
        v1.MapGet("/devices", (HttpContext c, VaultService v) => v.Devices(Ctx(c)));
        v1.MapPost("/devices/revoke", (HttpContext c, SignedRequest r, VaultService v) => v.RevokeDevice(Ctx(c), r));
        v1.MapPost("/devices/renew", (HttpContext c, SignedRequest r, VaultService v) => v.RenewDevice(Ctx(c), r));
        v1.MapPost("/logout", (HttpContext c, SignedRequest r, VaultService v) => v.Logout(Ctx(c), r));
        v1.MapPost("/identity/name", (HttpContext c, SignedRequest r, VaultService v) => v.UpdateGlobalName(Ctx(c), r));
        // proofRefs is true only for the exact value "1".
        v1.MapGet("/scopes/{id}/authorization", (HttpContext c, string id, int? after, string? snapshot, string? proofRefs, VaultService v) => v.Authorization(Ctx(c), id, after ?? 0, snapshot, proofRefs == "1"));
        v1.MapPost("/organizations/authority-checkpoint", (HttpContext c, RecoveryCodesRequest r, VaultService v) => v.CheckpointAuthority(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        // A missing MFA code is passed on as an empty string.
        v1.MapPost("/memberships/verify", (HttpContext c, OptionalMfaSignedRequest r, VaultService v) => v.VerifyMember(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code ?? ""));
        v1.MapGet("/organizations/{id}/sharing-policy", (HttpContext c, string id, VaultService v) => v.GetSharingPolicy(Ctx(c), id));
        v1.MapPost("/organizations/sharing-policy", (HttpContext c, OptionalMfaSignedRequest r, VaultService v) => v.SetSharingPolicy(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code ?? ""));
        v1.MapPost("/memberships/profile", (HttpContext c, SignedRequest r, VaultService v) => v.UpdateMemberProfile(Ctx(c), r));
        v1.MapPost("/identity/profile", (HttpContext c, SignedRequest r, VaultService v) => v.UpdateIdentityProfile(Ctx(c), r));
        v1.MapGet("/identities/{id}", (HttpContext c, string id, VaultService v) => v.Directory(Ctx(c), id));
        v1.MapGet("/organizations/{id}/administration", (HttpContext c, string id, VaultService v) => v.Administration(Ctx(c), id));
        // Access, audit and governance reports use larger default pages (200, 200, 100) than
        // incidents (20).
        v1.MapGet("/organizations/{id}/access", (HttpContext c, string id, string? identityId, string? resourceId, int? after, int? limit, string? snapshot, VaultService v) => v.AccessReport(Ctx(c), id, identityId, resourceId, after ?? 0, limit ?? 200, snapshot));
        v1.MapGet("/organizations/{id}/incidents", (HttpContext c, string id, int? after, int? limit, string? snapshot, VaultService v) => v.Incidents(Ctx(c), id, after ?? 0, limit ?? 20, snapshot));
        v1.MapGet("/organizations/{id}/audit", (HttpContext c, string id, int? after, int? limit, string? snapshot, VaultService v) => v.AuditReport(Ctx(c), id, after ?? 0, limit ?? 200, snapshot));
        v1.MapGet("/organizations/{id}/governance", (HttpContext c, string id, int? after, int? limit, string? snapshot, VaultService v) => v.Governance(Ctx(c), id, after ?? 0, limit ?? 100, snapshot));
        v1.MapPost("/organizations/authorization-upgrade", (HttpContext c, RecoveryCodesRequest r, VaultService v) => v.UpgradeAuthorization(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        v1.MapPost("/organizations/access-revoke", (HttpContext c, RecoveryCodesRequest r, VaultService v) => v.RevokeOrganizationAccess(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        // Custody reassignment passes only the signed payload and sends null for the authority
        // link and both view lists.
        v1.MapPost("/organizations/custody-reassign", (HttpContext c, RecoveryCodesRequest r, VaultService v) => v.ReassignCustody(Ctx(c), new(r.Signed, null, null, null), r.Code));
        v1.MapPost("/organizations/sharing-cancel", (HttpContext c, RecoveryCodesRequest r, VaultService v) => v.CancelSharing(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        v1.MapPost("/organizations/recovery-ownership", (HttpContext c, RecoveryCodesRequest r, VaultService v) => v.RecoveryOwnership(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        v1.MapPost("/organizations/member-security", (HttpContext c, RecoveryCodesRequest r, VaultService v) => v.MemberSecurity(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        v1.MapPost("/organizations/device-security", (HttpContext c, RecoveryCodesRequest r, VaultService v) => v.DeviceSecurity(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        v1.MapPost("/organizations/incident-update", (HttpContext c, RecoveryCodesRequest r, VaultService v) => v.IncidentUpdate(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code));
        // The route segment is prefixed with "organization.", so /governance/x reaches
        // GovernanceChange as "organization.x".
        v1.MapPost("/organizations/governance/{operation}", (HttpContext c, string operation, RecoveryCodesRequest r, VaultService v) => v.GovernanceChange(Ctx(c), new(r.Signed, r.AuthorityLink, r.ResourceViews, r.GrantViews), r.Code, "organization." + operation));
        // Releases the exclusive lock file when the host stops. processLock is null when no lock
        // was taken.
        app.Lifetime.ApplicationStopping.Register(() => processLock?.Dispose());
        app.Run();
    }
    /// <summary>
    /// StartsWithSegments matches whole segments, so "/auth/register/x" is "enrol" but
    /// "/auth/registerx" is "auth". The /v1/memberships and /admin/unlock checks are exact, so
    /// "/v1/memberships/verify" falls into "api".
    /// </summary>
    internal static string RateClass(PathString path) => path.StartsWithSegments("/auth/register") || path.StartsWithSegments("/auth/confirm") ? "enrol" : path.StartsWithSegments("/auth") || path == "/v1/memberships" || path == "/admin/unlock" ? "auth" : "api";
    /// <summary>
    /// Valid only inside the /v1 group, whose filter stores the session under "session". Elsewhere
    /// the item is missing and the cast fails.
    /// </summary>
    internal static Session Ctx(HttpContext c) => (Session)c.Items["session"]!;
}
