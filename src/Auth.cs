/*
 * Authenticates devices and users for a vault server. It validates self-signed device
 * certificates, issues and consumes one-time challenges, and runs two-step registration with TOTP
 * enrollment. It handles login, token refresh and verification of signed per-action requests, and
 * unlocks organizations by TOTP, a FIDO2 platform authenticator or a P-256 mobile key. A client
 * first gets a sealed challenge from Challenge, signs an assertion carrying it as jti with its
 * device auth key, and Proof verifies and consumes it inside the caller's store transaction.
 * Platform and mobile flows keep short-lived tickets as hello_ceremony records: TakeHello consumes
 * a ticket, verification runs outside the store, and a second transaction re-checks state before
 * writing. Shared state is the store, the per-identity MFA attempt limiter and two data
 * protectors.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using OtpNet;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.DataProtection;

namespace PasswordVault.Server;

/// <summary>
/// Holds the store, options, MFA limiter and protectors for the whole server. Most public entry
/// points do their checks and writes inside store.Run, so a rejection from any Require.That in a
/// flow stops the rest of that flow.
/// </summary>
public sealed class Auth
{
    /// <summary>
    /// Source of every transaction (Store.Tx) used below; methods that need two phases around async
    /// verification call store.Run more than once.
    /// </summary>
    private Store store;
    private ServerOptions serverOptions;
    /// <summary>
    /// Per-identity limiter built from the server options; callers run Check before verifying a
    /// code and Record with the outcome afterwards, so failed attempts are counted even when the
    /// request then fails.
    /// </summary>
    private readonly MfaAttemptLimiter mfaAttempts;
    /// <summary>
    /// Seals stateless "v2." challenges. Data Protection ties payloads to this purpose string, so
    /// changing it makes every outstanding sealed challenge fail to unprotect.
    /// </summary>
    private readonly IDataProtector challengeProtector;
    /// <summary>
    /// Encrypts TOTP secrets kept in Pending and User records; with a different purpose string the
    /// stored secrets could no longer be unprotected.
    /// </summary>
    private readonly IDataProtector protector;
    /// <summary>
    /// Profile label sent to clients for the platform-authenticator flow; stored credentials of
    /// that kind carry the profile "windows_hello", not this value.
    /// </summary>
    private const string HelloPolicy = "user-verification-pin-or-biometric-v1";
    /// <summary>
    /// Profile label for mobile biometric credentials; it is both returned to clients and stored as
    /// the credential's Profile, and unlock checks compare against it.
    /// </summary>
    private const string MobilePolicy = "native-biometric-p256-v1";
    /// <summary>
    /// Both protectors come from the same provider but with distinct purposes, so a sealed
    /// challenge cannot be unprotected as an MFA secret or the reverse.
    /// </summary>
    public Auth(Store store, ServerOptions options, IDataProtectionProvider protection)
    {
        this.store = store;
        serverOptions = options;
        mfaAttempts = new(serverOptions);
        challengeProtector = protection.CreateProtector("PasswordVault.Server.Challenge.v2");
        protector = protection.CreateProtector("PasswordVault.Server.Mfa.v1");
    }
    /// <summary>
    /// Parses a device certificate JWT that is signed by the root key named in its own iss claim.
    /// The claims are first read unverified only to find the issuer, then Verify checks the
    /// signature with that issuer as key. With renewal false, Crypto.Lifetime applies the normal
    /// check with 31622400 seconds, which is 366 days of 86400 seconds. With renewal true, iat may
    /// be at most 30 seconds ahead, exp must be in the future and after iat, and the remaining
    /// lifetime must be bounded by the same limit.
    /// </summary>
    public Certificate Certificate(string signed, bool renewal = false)
    {
        // Caps the raw certificate at 4096 characters before any parsing and answers 413 beyond
        // that.
        Require.That(signed.Length <= 4096, "certificate_too_large", 413);
        // The unverified header only yields the issuer string; nothing from it is trusted until
        // Verify succeeds with that same string as key.
        var head = Crypto.Peek(signed);
        var issuer = Crypto.Text(head, "iss");
        var c = Crypto.Verify(signed, issuer, "pv-device+jwt");
        // Renewal mode does not use Lifetime, so an older certificate stays acceptable while it is
        // unexpired; callers that add a new device apply Lifetime separately.
        if (renewal)
            Require.That(Crypto.Number(c, "iat") <= Crypto.Now + 30 && Crypto.Number(c, "exp") > Crypto.Now && Crypto.Number(c, "exp") > Crypto.Number(c, "iat") && Crypto.HasBoundedLifetime(Crypto.Now, Crypto.Number(c, "exp"), 31622400), "expired_or_invalid_assertion", 401);
        else Crypto.Lifetime(c, 31622400);
        // Audience must equal PublicOrigin exactly, so a certificate made for another server
        // origin is refused with wrong_service.
        Require.That(Crypto.Text(c, "aud") == serverOptions.PublicOrigin, "wrong_service", 401);
        var id = Require.Id(Crypto.Text(c, "sub")); var ak = Crypto.Text(c, "authKey"); var ck = Crypto.Text(c, "contentKey");
        // The issuer string doubles as the encoded root public key, and the identity recorded in
        // the result is derived from it through Crypto.Identity.
        var authKey = Crypto.DecodeKey(ak); var contentKey = Crypto.DecodeKey(ck); var rootKey = Crypto.DecodeKey(issuer);
        // Auth and content keys must each decode to 32 bytes, and none of auth, content and root
        // key may equal another; using one key for two roles returns 400 separate_keys_required.
        Require.That(authKey.Length == 32 && contentKey.Length == 32 && !authKey.SequenceEqual(contentKey) && !authKey.SequenceEqual(rootKey) && !contentKey.SequenceEqual(rootKey), "separate_keys_required", 400);
        // Only these eight claim names are allowed; any extra claim, even one that is harmless,
        // rejects the certificate.
        Require.That(c.EnumerateObject().All(x => new[] { "iss", "sub", "aud", "iat", "exp", "authKey", "contentKey", "organizationId" }.Contains(x.Name)), "unsupported_certificate_claim", 400);
        // organizationId may be absent, JSON null or a string. Absent and null both yield a null
        // organization, while a string must pass Require.Id. For example {"organizationId": 5}
        // fails with unsupported_certificate_claim.
        var hasOrg = c.TryGetProperty("organizationId", out var org); Require.That(!hasOrg || org.ValueKind is JsonValueKind.String or JsonValueKind.Null, "unsupported_certificate_claim", 400); return new(Crypto.Identity(issuer), issuer, id, ak, ck, Crypto.Number(c, "exp"), signed, hasOrg && org.ValueKind == JsonValueKind.String ? Require.Id(org.GetString()!) : null);
    }
    /// <summary>
    /// Issues a challenge without storing anything. The challenge, its bindings and a 120-second
    /// expiry are serialized and sealed, and replay is only blocked later when Proof writes a
    /// challenge-used record.
    /// </summary>
    public object Challenge(ChallengeRequest request)
    {
        Require.Id(request.IdentityId); Require.Id(request.DeviceId);
        // Any purpose outside these seven is rejected before a challenge is built.
        Require.That(new[] { "register", "confirm", "login", "enroll", "refresh", "organization", "organization_hello" }.Contains(request.Purpose), "invalid_purpose");
        // Compares two booleans: the organization purposes require an OrganizationId and all other
        // purposes forbid one. For example, purpose "login" with an organization set fails with
        // invalid_challenge_scope.
        Require.That(request.Purpose is "organization" or "organization_hello" == (!string.IsNullOrEmpty(request.OrganizationId)), "invalid_challenge_scope");
        var organizationId = string.IsNullOrEmpty(request.OrganizationId) ? null : Require.Id(request.OrganizationId);
        // The random value makes each sealed challenge distinct even when every other field
        // repeats.
        var c = new Challenge(Crypto.Random(), request.IdentityId, request.DeviceId, request.Purpose, Crypto.Now + 120, organizationId);
        // The "v2." prefix is what Proof checks to choose the sealed path over a stored challenge
        // record.
        var response = "v2." + challengeProtector.Protect(JsonSerializer.Serialize(c, Store.Json));
        // The returned aud is exactly the audience Proof will require, so the client should sign
        // its assertion for this value.
        return new { challenge = response, aud = serverOptions.PublicOrigin + "/auth/" + request.Purpose, expiresIn = 120, organizationId };
    }
    /// <summary>
    /// Verifies an assertion signed with the given auth key and consumes the challenge carried in
    /// its jti, writing into the caller's transaction. The assertion must bind identity, device,
    /// purpose audience, and optionally the organization and the certificate hash.
    /// </summary>
    private void Proof(Store.Tx tx, string assertion, string identity, string device, string authKey, string purpose, string? certificate = null, string? organizationId = null)
    {
        Require.That(assertion.Length <= 4096, "assertion_too_large", 413);
        // Signature is checked against the device auth key with token type "JWT", which keeps
        // certificates and action tokens out of this path.
        var c = Crypto.Verify(assertion, authKey, "JWT");
        // The assertion itself may live at most 120 seconds, the same span a challenge lasts.
        Crypto.Lifetime(c, 120);
        Require.That(Crypto.Text(c, "iss") == identity && Crypto.Text(c, "sub") == device && Crypto.Text(c, "aud") == serverOptions.PublicOrigin + "/auth/" + purpose, "wrong_assertion_binding", 401);
        // The organization claim is compared only when the caller passes an organization; for
        // calls without one, any organizationId claim in the assertion is ignored.
        Require.That(organizationId is null || c.TryGetProperty("organizationId", out var o) && o.GetString() == organizationId, "wrong_organization_binding", 401);
        // Binds the assertion to the exact certificate text by hash, so a valid assertion cannot
        // be paired with a different certificate for the same keys.
        if (certificate is not null) Require.That(Crypto.Text(c, "certificate") == Crypto.Hash(certificate), "wrong_certificate_binding", 401);
        // The hash of the jti is the key for both stored challenges and challenge-used markers, so
        // the raw challenge text is not used as a key.
        var j = Crypto.Text(c, "jti"); var id = Crypto.Hash(j); Challenge ch;
        if (j.StartsWith("v2.", StringComparison.Ordinal))
        {
            // Sealed challenges over 4096 characters are refused before decryption is attempted.
            Require.That(j.Length <= 4096, "invalid_challenge", 401);
            // A payload that fails to unprotect or does not deserialize becomes 401
            // invalid_challenge rather than a server error.
            try { ch = JsonSerializer.Deserialize<Challenge>(challengeProtector.Unprotect(j[3..]), Store.Json)!; }
            catch (Exception ex) when (ex is CryptographicException or JsonException) { throw new ApiError(401, "invalid_challenge"); }
            // A challenge-used record under the same hash means this sealed challenge was already
            // spent, so the second presentation is rejected.
            Require.That(ch is not null && tx.Get<Challenge>("challenge-used", id) is null, "invalid_challenge", 401);
        }
        else ch = tx.Need<Challenge>("challenge", id);
        // Expiry must be in the future but at most 120 seconds ahead, matching what Challenge
        // issues. Identity, device, purpose and organization must all match what the caller
        // expects, and two null organizations count as a match.
        Require.That(ch.Expires > Crypto.Now && ch.Expires <= Crypto.Now + 120 && ch.IdentityId == identity && ch.DeviceId == device && ch.Purpose == purpose && ch.OrganizationId == organizationId, "invalid_challenge", 401);
        // Prunes old challenges, drops any stored copy and records the hash as used under the
        // identity; this happens in the caller's transaction, alongside whatever that flow writes
        // next.
        tx.PruneChallenges(); tx.Remove("challenge", id); tx.Put("challenge-used", id, identity, ch);
    }
    /// <summary>
    /// First registration step. It validates the certificate and proof, decides whether this
    /// registration is setup, bootstrap, invited or open, and stores a Pending record holding an
    /// encrypted TOTP secret. Confirm finishes the registration.
    /// </summary>
    public object Register(RegisterRequest request)
    {
        // Rejects an oversized assertion before the certificate is parsed.
        Require.That(request.Assertion.Length <= 4096, "assertion_too_large", 413);
        var cert = Certificate(request.Certificate);
        // Certificates bound to an organization cannot register here and must go through
        // UnlockOrganization instead.
        Require.That(cert.OrganizationId is null, "use_organization_unlock", 400);
        return store.Run(tx =>
        {
            // The challenge must have been issued with purpose "register" and the assertion must
            // carry the certificate's hash.
            Proof(tx, request.Assertion, cert.IdentityId, cert.DeviceId, cert.AuthKey, "register", cert.Signed);
            // An identity that already has a user record gets 409, though its challenge was
            // already consumed above in this transaction.
            Require.That(tx.Get<User>("user", cert.IdentityId) is null, "identity_already_registered", 409);
            var config = ServerPolicy.Configuration(tx);
            // A setup payload is only allowed while no server configuration exists. In Token setup
            // mode, the hash of the supplied bootstrap token must equal the stored setup_token
            // hash, and a missing token is hashed as the empty string.
            if (request.Setup is not null)
            {
                Require.That(config is null, "server_already_configured", 409);
                ServerPolicy.Validate(request.Setup, serverOptions);
                if (serverOptions.SetupMode == "Token") Require.That(tx.Get<string>("setup_token", "hash") == Crypto.Hash(request.BootstrapToken ?? ""), "invalid_setup_token", 403);
            }
            else Require.That(config is not null, "server_setup_required", 409);
            // The user limit is the smaller of the configured and the server option values, and
            // the server option alone applies when no configuration exists. For example, with 50
            // configured and 20 in options, a 20th existing user blocks the next registration.
            Require.That(tx.List<User>("user", null).Count < Math.Min(config?.MaxUsers ?? serverOptions.MaxUsers, serverOptions.MaxUsers), "registration_capacity", 429);
            // Bootstrap applies only in Organization mode with zero users and a non-empty
            // configured token; both tokens are hashed before they are compared.
            var bootstrap = serverOptions.Mode == "Organization" && tx.List<User>("user", null).Count == 0 && !string.IsNullOrEmpty(serverOptions.BootstrapToken) && Crypto.Hash(request.BootstrapToken ?? "") == Crypto.Hash(serverOptions.BootstrapToken);
            Invite? invite = null;
            // Invitations are found by the hash of the token and must pass ValidInvite and be
            // addressed to this identity.
            if (request.InvitationToken is not null) { invite = tx.Lookup<Invite>("invite-token", Crypto.Hash(request.InvitationToken)); Require.That(invite is not null && ValidInvite(tx, invite) && invite.RecipientId == cert.IdentityId, "invalid_invitation", 403); }
            // Setup and bootstrap bypass the registration policy; otherwise registration must not
            // be "disabled" and must be "open" or come with a valid invitation.
            Require.That(request.Setup is not null || bootstrap || (config.Registration != "disabled" && (config.Registration == "open" || invite is not null)), "registration_closed", 403);
            var pending = tx.List<Pending>("pending", null);
            // Removes expired pending records. The list was read before removal, so the count that
            // follows filters on expiry itself.
            foreach (var p in pending.Where(x => x.Expires < Crypto.Now)) tx.Remove("pending", p.Id);
            // At most 10,000 unexpired pending registrations are allowed, except for invited,
            // bootstrap or setup registrations, which still pass.
            Require.That(pending.Count(x => x.Expires >= Crypto.Now) < 10_000 || invite is not null || bootstrap || request.Setup is not null, "registration_capacity", 429);
            // Finds a live pending record for the same device and the same root, auth and content
            // keys, so repeating Register with identical keys returns the same TOTP secret.
            var existing = tx.List<Pending>("pending", cert.IdentityId).FirstOrDefault(p => p.Expires > Crypto.Now && p.Certificate.DeviceId == cert.DeviceId && p.Certificate.RootKey == cert.RootKey && p.Certificate.AuthKey == cert.AuthKey && p.Certificate.ContentKey == cert.ContentKey);
            // Clears every pending record for this identity, leaving only the one written below.
            foreach (var p in tx.List<Pending>("pending", cert.IdentityId)) tx.Remove("pending", p.Id);
            // A new secret is 20 random bytes in Base32, which is 32 characters; otherwise the
            // secret of the matching record is unprotected and reused.
            var secret = existing is null ? Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20)) : protector.Unprotect(existing.ProtectedMfa);
            // Only the hash of the pending token is stored; the token expires after 600 seconds
            // and carries invite, bootstrap and setup state into Confirm.
            var token = Crypto.Random(); var p2 = new Pending(Crypto.Hash(token), cert, protector.Protect(secret), Crypto.Now + 600, invite?.Id, bootstrap, request.Setup);
            tx.Put("pending", p2.Id, cert.IdentityId, p2);
            // The raw pending token and the secret are returned only in this response, together
            // with an otpauth URI for 6-digit codes on a 30-second period.
            return new { pendingToken = token, mfaSetupSecret = secret, otpauthUri = "otpauth://totp/" + Uri.EscapeDataString("Zennolor:" + cert.IdentityId) + "?secret=" + secret + "&issuer=Zennolor&digits=6&period=30" };
        });
    }
    /// <summary>
    /// An invitation is usable only when its organization is not suspended (a missing state record
    /// counts as not suspended), it is unconsumed and unexpired, its scope exists undeleted, and
    /// its sender is still an active, unsuspended owner or admin at the time of use.
    /// </summary>
    private bool ValidInvite(Store.Tx tx, Invite invite) =>
        tx.Get<ServerOrganizationState>(
            "server_organization",
            invite.ScopeId) is not { Suspended: true }
        && !invite.Consumed
        && invite.Expires > Crypto.Now
        && tx.Get<Scope>("scope", invite.ScopeId) is { Deleted: false }
        && tx.Get<Member>("member", invite.ScopeId + ":" + invite.SenderId) is { Active: true, Suspended: false, Role: "owner" or "admin" };
    /// <summary>
    /// Second registration step. It checks the pending token, assertion and TOTP code, re-checks
    /// policy, then creates the user, device, recovery codes, any personal scope or admin records,
    /// and a session.
    /// </summary>
    public object Confirm(ConfirmRequest request)
    {
        return store.Run(tx =>
        {
            tx.RequireOrdinaryCapacity();
            // The pending record is found by the hash of the token that Register returned.
            var p = tx.Need<Pending>("pending", Crypto.Hash(request.PendingToken));
            Require.That(p.Expires > Crypto.Now, "enrollment_expired", 401);
            Proof(tx, request.Assertion, p.Certificate.IdentityId, p.Certificate.DeviceId, p.Certificate.AuthKey, "confirm", p.Certificate.Signed);
            // Attempts are checked before the code is verified; the decrypted secret is the one
            // shown by Register.
            var totp = new Totp(Base32Encoding.ToBytes(protector.Unprotect(p.ProtectedMfa))); mfaAttempts.Check(p.Certificate.IdentityId);
            // The window (1,1) accepts the previous, current and next 30-second step. The matched
            // step is kept as LastMfaStep, so that code cannot be reused through Mfa.
            var code = totp.VerifyTotp(request.Code, out var step, new VerificationWindow(1, 1)); mfaAttempts.Record(p.Certificate.IdentityId, code);
            // The result is recorded before it is enforced, so a wrong code still counts against
            // the limiter.
            Require.That(code, "invalid_mfa", 401); Require.That(tx.Get<User>("user", p.Certificate.IdentityId) is null, "identity_already_registered", 409);
            var config = ServerPolicy.Configuration(tx);
            // For setup, the configuration is written as revision 1 with a trimmed name, the
            // registrant becomes superadmin, the setup token hash is deleted and the claim is
            // audited.
            if (p.Setup is not null)
            {
                Require.That(config is null, "server_already_configured", 409);
                ServerPolicy.Validate(p.Setup, serverOptions);
                tx.Put("server_config", "current", "server", p.Setup with { Name = p.Setup.Name.Trim(), Revision = 1 });
                tx.Put("server_account", p.Certificate.IdentityId, "server", new ServerAccount(p.Certificate.IdentityId, "superadmin", false, false));
                tx.Remove("setup_token", "hash");
                ServerPolicy.Audit(tx, p.Certificate.IdentityId, "server_claimed", "server");
            }
            else
            {
                Require.That(config is not null, "server_setup_required", 409);
                // Registration policy and capacity are checked again because the configuration may
                // have changed since Register.
                Require.That(p.Bootstrap || (config.Registration != "disabled" && (config.Registration == "open" || p.InvitationId is not null)), "registration_closed", 403);
                Require.That(tx.List<User>("user", null).Count < Math.Min(config.MaxUsers, serverOptions.MaxUsers), "registration_capacity", 429);
            }
            // A bootstrap pending record only succeeds while the user table is still empty.
            if (p.Bootstrap) Require.That(tx.List<User>("user", null).Count == 0, "bootstrap_already_used", 409);
            // Ten random recovery codes are made; only their hashes are stored and the plain codes
            // appear only in this response.
            var recovery = Enumerable.Range(0, 10).Select(_ => Crypto.Random()).ToArray();
            // The user keeps the certificate's root key, the encrypted TOTP secret and the step
            // just used.
            var u = new User(p.Certificate.IdentityId, p.Certificate.RootKey, p.ProtectedMfa, step, recovery.Select(Crypto.Hash).ToArray(), Crypto.Now);
            tx.Put("user", u.Id, u.Id, u);
            AddDevice(tx, p.Certificate);
            // In Public mode each user gets a scope with id "personal-" plus the user id. An
            // existing scope with that id is accepted only if it is personal and owned by this
            // user; anything else fails with 409.
            if (serverOptions.Mode == "Public") { var scope = new Scope("personal-" + u.Id, "personal", u.Id, "", "", 1, false); var existingScope = tx.Get<Scope>("scope", scope.Id); Require.That(existingScope is null || existingScope.Kind == "personal" && existingScope.OwnerId == u.Id, "personal_scope_conflict_operator_migration_required", 409); tx.Put("scope", scope.Id, u.Id, scope); }
            if (p.Bootstrap)
            {
                tx.Put("administrator", u.Id, u.Id, new { identityId = u.Id });
                tx.Put("server_account", u.Id, "server", new ServerAccount(u.Id, "superadmin", false, false));
            }
            // The invitation is re-validated here but not consumed; Join is what marks an
            // invitation consumed.
            var invite = p.InvitationId is null ? null : tx.Need<Invite>("invite", p.InvitationId); Require.That(invite is null || ValidInvite(tx, invite), "invalid_invitation", 403);
            // Removing the pending record makes the pending token usable once.
            tx.Remove("pending", p.Id);
            return new { tokens = Tokens(tx, u.Id, p.Certificate.DeviceId), recoveryCodes = recovery, administrator = p.Setup is not null, organizationId = invite?.ScopeId };
        });
    }

    /// <summary>
    /// Replaces the stored certificate of an existing device with a renewed one. The same signed
    /// text returns the device unchanged. Otherwise the device must be live and the new certificate
    /// must keep the auth key, content key, organization and iat of the stored one, expire later,
    /// and have the user's root key. The record is rewritten with the new certificate and expiry.
    /// </summary>
    internal Device AdoptRenewal(Store.Tx tx, Device device, Certificate cert, string error, int status)
    {
        if (device.Certificate == cert.Signed) return device;
        Require.That(!device.Revoked && device.Expires > Crypto.Now && cert.AuthKey == device.AuthKey && cert.ContentKey == device.ContentKey && cert.OrganizationId == device.OrganizationId && cert.Expires > device.Expires && Crypto.Number(Crypto.Peek(cert.Signed), "iat") == Crypto.Number(Crypto.Peek(device.Certificate), "iat") && cert.RootKey == tx.Need<User>("user", device.IdentityId).RootKey, error, status);
        var renewed = device with { Certificate = cert.Signed, Expires = cert.Expires };
        tx.Put("device", device.IdentityId + ":" + device.Id, device.IdentityId, renewed);
        return renewed;
    }
    /// <summary>
    /// Adds a device record keyed identity:device. Duplicate ids get 409, and an identity may hold
    /// 100 devices: 99 existing records still allow one more, 100 do not.
    /// </summary>
    private void AddDevice(Store.Tx tx, Certificate c)
    {
        Require.That(tx.Get<Device>("device", c.IdentityId + ":" + c.DeviceId) is null, "device_id_already_used", 409);
        Require.That(tx.List<Device>("device", c.IdentityId).Count < 100, "device_limit", 409);
        tx.Put("device", c.IdentityId + ":" + c.DeviceId, c.IdentityId, new Device(c.DeviceId, c.IdentityId, c.AuthKey, c.ContentKey, c.Signed, c.Expires, false, c.OrganizationId));
    }
    /// <summary>
    /// TOTP check for administrative operations; recovery codes are not accepted here.
    /// </summary>
    public void AdministrativeMfa(Store.Tx tx, string identity, string code) => Mfa(tx, tx.Need<User>("user", identity), code, false);
    /// <summary>
    /// Checks a TOTP code, or when allowed a recovery code, for an active user and writes the
    /// updated user record. Recovery codes are tried first by hash; a match removes that hash, so
    /// each code works once.
    /// </summary>
    private void Mfa(Store.Tx tx, User user, string code, bool allowRecovery = true)
    {
        ServerPolicy.Active(tx, user.Id);
        mfaAttempts.Check(user.Id);
        var hash = Crypto.Hash(code);
        if (allowRecovery && user.RecoveryHashes.Contains(hash))
        {
            mfaAttempts.Record(user.Id, true);
            tx.Put("user", user.Id, user.Id, user with { RecoveryHashes = user.RecoveryHashes.Where(h => h != hash).ToArray() });
            return;
        }
        var totp = new Totp(Base32Encoding.ToBytes(protector.Unprotect(user.ProtectedMfa)));
        // A code is accepted only if its step is greater than LastMfaStep. For example, with
        // LastMfaStep 100, a valid code for step 100 fails as reused while step 101 passes.
        var ok = totp.VerifyTotp(code, out var step, new VerificationWindow(1, 1)) && step > user.LastMfaStep;
        mfaAttempts.Record(user.Id, ok);
        // Storing the new step is what blocks reuse of this code, and of any earlier one, on later
        // calls.
        Require.That(ok, "invalid_or_reused_mfa", 401); tx.Put("user", user.Id, user.Id, user with { LastMfaStep = step });
    }
    /// <summary>
    /// Handles both login from an enrolled device and enrollment of a new or renewed device for a
    /// user who already exists. Both end with a new control session with access and refresh tokens.
    /// </summary>
    public object Login(LoginRequest r, bool enroll)
    {
        return store.Run(tx =>
        {
            // Enrollment draws on ordinary capacity; plain login reserves security capacity and
            // binds it to this identity under "auth".
            if (enroll)
                tx.RequireOrdinaryCapacity();
            else
            {
                tx.ReserveSecurityCapacity();
                tx.BindSecurityReserve("auth:" + r.IdentityId, r.IdentityId, "auth");
            }
            // An unknown user gets the same invalid_login as an unknown device.
            var user = tx.Get<User>("user", r.IdentityId) ?? throw new ApiError(401, "invalid_login");
            Device device;
            if (enroll)
            {
                // Enrollment parses the certificate in renewal mode, refuses organization-bound
                // certificates, and requires the certificate's identity and device to match the
                // request.
                var c = Certificate(r.Certificate ?? "", true); Require.That(c.OrganizationId is null, "use_organization_unlock", 400); Require.That(c.IdentityId == r.IdentityId && c.DeviceId == r.DeviceId, "wrong_identity", 401);
                var existing = tx.Get<Device>("device", r.IdentityId + ":" + r.DeviceId);
                // A brand-new device also gets the normal lifetime check, which renewal mode
                // skipped.
                if (existing is null) Crypto.Lifetime(Crypto.Peek(c.Signed), 31622400);
                Proof(tx, r.Assertion, r.IdentityId, r.DeviceId, c.AuthKey, "enroll", c.Signed);
                // MFA comes after the proof, so the challenge is consumed first; recovery codes
                // are accepted here.
                Mfa(tx, user, r.Code);
                if (existing is not null)
                {
                    // An existing device cannot enroll again with its current certificate; only a
                    // renewed certificate, checked through AdoptRenewal, is accepted.
                    Require.That(existing.Certificate != c.Signed, "device_id_already_used", 409);
                    AdoptRenewal(tx, existing, c, "device_id_already_used", 409);
                }
                else AddDevice(tx, c);
                // The device is read back so the session refers to the record as just written or
                // renewed.
                device = tx.Need<Device>("device", r.IdentityId + ":" + r.DeviceId);
            }
            else
            {
                // Login uses the stored device auth key for the proof. Organization-bound devices
                // are sent to organization unlock, and revoked or expired devices are refused
                // before MFA.
                device = tx.Get<Device>("device", r.IdentityId + ":" + r.DeviceId) ?? throw new ApiError(401, "invalid_login"); Proof(tx, r.Assertion, r.IdentityId, r.DeviceId, device.AuthKey, "login"); Require.That(device.OrganizationId is null, "use_organization_unlock", 401); Require.That(!device.Revoked && device.Expires > Crypto.Now, "device_revoked_or_expired", 401);
                Mfa(tx, user, r.Code);
            }
            return Tokens(tx, user.Id, device.Id);
        });
    }
    /// <summary>
    /// Opens a control session. Sessions whose refresh expired are pruned, up to 100 may exist per
    /// identity, and the session is stored under the hash of the access token. Access lasts 900
    /// seconds, refresh 604800 seconds (7 days), and security version is 2.
    /// </summary>
    private object Tokens(Store.Tx tx, string identity, string device)
    {
        foreach (var x in tx.List<Session>("session", identity).Where(x => x.RefreshExpires < Crypto.Now)) tx.Remove("session", x.Id);
        Require.That(tx.List<Session>("session", identity).Count < 100, "session_limit", 429);
        var access = Crypto.Random(); var refresh = Crypto.Random();
        var s = new Session(Crypto.Hash(access), identity, device, Crypto.Hash(refresh), Crypto.Now + 900, Crypto.Now + 604800, null, 2);
        tx.Put("session", s.Id, identity, s); return new { accessToken = access, refreshToken = refresh, type = "Bearer", expiresIn = 900, identityId = identity, deviceId = device };
    }
    /// <summary>
    /// Rotates a control session. The session is found by the refresh token hash, the device must
    /// be live, and a proof with purpose "refresh" is required. The old session is replaced by one
    /// with new token hashes and a fresh 900-second access expiry, while RefreshExpires is carried
    /// over, so rotation never extends the 7-day limit.
    /// </summary>
    public object Refresh(RefreshRequest r) => store.Run(tx =>
    {
        tx.ReserveSecurityCapacity();
        var h = Crypto.Hash(r.RefreshToken); var s = tx.Lookup<Session>("refresh", h) ?? throw new ApiError(401, "invalid_refresh");
        tx.BindSecurityReserve("auth:" + s.IdentityId, s.IdentityId, "auth");
        // Organization sessions and sessions below security version 2 cannot refresh.
        Require.That(s.OrganizationId is null && s.SecurityVersion == 2, "organization_session_cannot_refresh", 401);
        ServerPolicy.Active(tx, s.IdentityId);
        var d = tx.Need<Device>("device", s.IdentityId + ":" + s.DeviceId); Require.That(s.RefreshExpires > Crypto.Now && !d.Revoked && d.Expires > Crypto.Now, "session_expired", 401);
        Proof(tx, r.Assertion, s.IdentityId, s.DeviceId, d.AuthKey, "refresh");
        tx.Remove("session", s.Id); var access = Crypto.Random(); var refresh = Crypto.Random();
        var new_ = s with { Id = Crypto.Hash(access), RefreshHash = Crypto.Hash(refresh), Expires = Crypto.Now + 900 };
        tx.Put("session", new_.Id, new_.IdentityId, new_);
        return new { accessToken = access, refreshToken = refresh, type = "Bearer", expiresIn = 900, identityId = new_.IdentityId, deviceId = new_.DeviceId };
    });
    /// <summary>
    /// Resolves the bearer token of a request to a live session. The header must begin with "Bearer
    /// " and be under 200 characters. The token after those 7 characters is hashed to find the
    /// session, and the session's device must be live and bound to the same organization.
    /// </summary>
    public Session Session(HttpContext ctx)
    {
        var value = ctx.Request.Headers.Authorization.ToString();
        Require.That(value.StartsWith("Bearer ", StringComparison.Ordinal) && value.Length < 200, "authentication_required", 401);
        return store.Run(tx =>
        {
            var s = tx.Get<Session>("session", Crypto.Hash(value[7..])) ?? throw new ApiError(401, "session_expired");
            ServerPolicy.Active(tx, s.IdentityId);
            var d = tx.Get<Device>("device", s.IdentityId + ":" + s.DeviceId);
            Require.That(s.SecurityVersion == 2 && s.Expires > Crypto.Now && d is { Revoked: false } && d.Expires > Crypto.Now && d.OrganizationId == s.OrganizationId, "session_expired", 401);
            // For organization sessions, Access also re-checks the organization state and the
            // membership on every request.
            if (s.OrganizationId is not null) Access(tx, s, s.OrganizationId);
            return s;
        });
    }
    /// <summary>
    /// Verifies one signed action for a session. The token must be signed with the device content
    /// key as "pv-action+jwt" and live at most 300 seconds, with iat no more than 30 seconds ahead
    /// and inside the device certificate's iat..exp window. It must bind the identity, device,
    /// "/v1" audience and operation name. The returned proof id is identity:device:jti, which
    /// callers can use to detect replays.
    /// </summary>
    public ActionProof Action(Store.Tx tx, Session session, SignedRequest request, string operation)
    {
        ServerPolicy.Active(tx, session.IdentityId);
        var device = tx.Need<Device>("device", session.IdentityId + ":" + session.DeviceId);
        Require.That(session.SecurityVersion == 2 && device.OrganizationId == session.OrganizationId, "session_expired", 401);
        // The session is read again from the store, so one deleted after the caller loaded it is
        // refused.
        Require.That(tx.Get<Session>("session", session.Id) is not null && !device.Revoked && device.Expires > Crypto.Now && session.Expires > Crypto.Now, "session_expired", 401);
        var c = Crypto.Verify(request.Signed, device.ContentKey, "pv-action+jwt");
        Crypto.Lifetime(c, 300);
        Require.That(Crypto.Number(c, "iat") <= Crypto.Now + 30, "action_clock_ahead", 401);
        var head = Crypto.Peek(device.Certificate);
        var actionTime = Crypto.Number(c, "iat");
        Require.That(actionTime >= Crypto.Number(head, "iat") && actionTime <= Crypto.Number(head, "exp"), "action_outside_certificate_window", 401);
        Require.That(Crypto.Text(c, "iss") == session.IdentityId && Crypto.Text(c, "sub") == session.DeviceId && Crypto.Text(c, "aud") == serverOptions.PublicOrigin + "/v1" && Crypto.Text(c, "op") == operation, "wrong_action_binding", 403);
        // The action payload must be a JSON object under "data"; it is cloned so it stays usable
        // beyond the parsed document.
        var jti = Require.Id(Crypto.Text(c, "jti")); Require.That(c.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object, "invalid_data", 400);
        return new(session.IdentityId + ":" + session.DeviceId + ":" + jti, Crypto.Hash(request.Signed), data.Clone(), request.Signed, device);
    }
    /// <summary>
    /// Replaces all ten recovery codes. It needs a control session, a signed "mfa.recovery.renew"
    /// action not used before and an MFA code, which may itself be a recovery code. An Operation
    /// record under the proof id blocks replay of the same signed action.
    /// </summary>
    public object RenewRecoveryCodes(Session s, RecoveryCodesRequest r) => store.Run(tx =>
    {
        Control(s);
        var proof = Action(
            tx,
            s,
            new(r.Signed, null, null, null, null),
            "mfa.recovery.renew");
        Require.That(tx.Get<Operation>("operation", proof.Id) is null, "operation_already_used", 409);
        Mfa(tx, tx.Need<User>("user", s.IdentityId), r.Code);
        var u = tx.Need<User>("user", s.IdentityId);
        var codes = Enumerable.Range(0, 10).Select(_ => Crypto.Random()).ToArray();
        tx.Put("user", u.Id, u.Id, u with { RecoveryHashes = codes.Select(Crypto.Hash).ToArray() });
        tx.Put("operation", proof.Id, s.IdentityId, new Operation(proof.Id, proof.Digest, "{}", Crypto.Now));
        return new { recoveryCodes = codes };
    });
    /// <summary>
    /// Opens an access-only session scoped to one organization using the certificate, an assertion
    /// and a TOTP code. An unknown device is added; a known device may present a renewed
    /// certificate.
    /// </summary>
    public object UnlockOrganization(OrganizationUnlockRequest r)
    {
        var cert = Certificate(r.Certificate, true);
        // The certificate's organization claim must equal the organization requested.
        Require.That(cert.OrganizationId == r.OrganizationId, "wrong_organization_binding", 401);
        return store.Run(tx =>
        {
            tx.ReserveSecurityCapacity();
            tx.BindSecurityReserve("auth:" + cert.IdentityId, cert.IdentityId, "auth");
            ServerPolicy.Active(tx, cert.IdentityId); ServerPolicy.OrganizationActive(tx, r.OrganizationId);
            // The scope must be an undeleted organization and the identity an active, unsuspended
            // member.
            Require.That(tx.Get<Scope>("scope", r.OrganizationId) is { Kind: "organization", Deleted: false } && tx.Get<Member>("member", r.OrganizationId + ":" + cert.IdentityId) is { Active: true, Suspended: false }, "organization_forbidden", 403);
            var user = tx.Get<User>("user", cert.IdentityId) ?? throw new ApiError(401, "registration_required"); var existing = tx.Get<Device>("device", cert.IdentityId + ":" + cert.DeviceId);
            // A device seen for the first time also gets the normal lifetime check.
            if (existing is null) Crypto.Lifetime(Crypto.Peek(cert.Signed), 31622400);
            // The proof uses purpose "organization" and must carry the organization id.
            Proof(tx, r.Assertion, cert.IdentityId, cert.DeviceId, cert.AuthKey, "organization", cert.Signed, r.OrganizationId);
            if (existing is not null)
            {
                // A known device must not be revoked and must already be bound to this
                // organization.
                Require.That(!existing.Revoked && existing.OrganizationId == r.OrganizationId, "device_revoked_or_changed", 401);
                AdoptRenewal(tx, existing, cert, "device_revoked_or_changed", 401);
            }
            // Only TOTP is accepted; recovery codes cannot unlock an organization.
            Mfa(tx, user, r.Code, false);
            // Ordinary capacity is needed only when a new device record is created.
            if (existing is null) { tx.RequireOrdinaryCapacity(); AddDevice(tx, cert); }
            return OrganizationToken(tx, cert.IdentityId, cert.DeviceId, r.OrganizationId, "totp");
        });
    }
    /// <summary>
    /// Checks that a session may use a scope. Organization scopes need an active organization, a
    /// session unlocked for that exact organization and an active membership. Any other scope needs
    /// a control session.
    /// </summary>
    public static void Access(Store.Tx tx, Session s, string scopeId)
    {
        Require.That(s.SecurityVersion == 2 && s.Expires > Crypto.Now && tx.Get<Session>("session", s.Id) is not null, "session_expired", 401);
        ServerPolicy.Active(tx, s.IdentityId);
        var scope = tx.Need<Scope>("scope", scopeId);
        if (scope.Kind == "organization")
        {
            ServerPolicy.OrganizationActive(tx, scopeId);
            Require.That(s.OrganizationId == scope.Id, "organization_unlock_required", 403);
            Require.That(!scope.Deleted && tx.Get<Member>("member", scope.Id + ":" + s.IdentityId) is { Active: true, Suspended: false }, "organization_forbidden", 403);
            return;
        }
        Require.That(s.OrganizationId is null, "wrong_session_scope", 403);
    }
    /// <summary>
    /// Allows only sessions with no organization, so organization sessions cannot perform
    /// account-level actions.
    /// </summary>
    public static void Control(Session s) => Require.That(s.OrganizationId is null, "control_session_required", 403);
    /// <summary>
    /// Ends the calling organization session by deleting it and recording a "session.ended" event;
    /// control sessions get 400.
    /// </summary>
    public object LockOrganization(HttpContext ctx)
    {
        var s = Session(ctx);
        Require.That(s.OrganizationId is not null, "organization_session_required", 400);
        return store.Run(tx => { tx.Remove("session", s.Id); VaultService.ObserveOrganization(tx, s.OrganizationId!, s.IdentityId, s.DeviceId, "session.ended", s.Id, null); return new { revoked = true }; });
    }
    /// <summary>
    /// Turns an invitation into membership for its recipient and marks the invitation consumed in
    /// the same transaction.
    /// </summary>
    public static void Join(Store.Tx tx, Invite invite, string identity)
    {
        ServerPolicy.OrganizationActive(tx, invite.ScopeId);
        Require.That(invite.RecipientId == identity, "wrong_recipient", 403);
        // An active, unsuspended member gets 409, a suspended member gets 403, and an inactive,
        // unsuspended record may be replaced by joining again.
        Require.That(tx.Get<Member>("member", invite.ScopeId + ":" + identity) is not { Active: true, Suspended: false }, "already_member", 409);
        Require.That(tx.Get<Member>("member", invite.ScopeId + ":" + identity) is not { Suspended: true }, "member_suspended", 403);
        // The new member is active with the invite's role and proof, and is passed through
        // OrganizationNames.Joined before it is stored.
        var m = OrganizationNames.Joined(tx, new(invite.ScopeId + ":" + identity, invite.ScopeId, identity, invite.Role, true, invite.Proof, null, null, 1, null, false), invite);
        tx.Put("member", m.Id, invite.ScopeId, m);
        tx.Put("invite", invite.Id, invite.ScopeId, invite with { Consumed = true });
        // Emits a membership event for the organization so other members see the join.
        tx.Emit(invite.ScopeId, "membership", identity, "*", new { memberId = identity, active = true, proof = invite.Proof });
    }

    /// <summary>
    /// Checks the shape of a WebAuthn credential JSON before the library parses it. The type must
    /// be "public-key", rawId between 1 and 8192 characters, id equal to rawId, and
    /// clientExtensionResults an object. The response must hold clientDataJSON and
    /// attestationObject for creation, or clientDataJSON, authenticatorData and signature for
    /// assertion, each a string of 1 to 1048576 characters.
    /// </summary>
    private static void ValidateHelloResponse(
        JsonElement credential,
        bool create)
    {
        // TryGetProperty throws on a non-object JsonElement, so each lookup is guarded; a failed
        // lookup leaves a default element of kind Undefined, which then fails the check below.
        var isObject = credential.ValueKind == JsonValueKind.Object;
        var type = isObject && credential.TryGetProperty(
            "type",
            out var value) ? value : default;
        var raw = isObject && credential.TryGetProperty(
            "rawId",
            out var rawId) ? rawId : default;
        var id = isObject && credential.TryGetProperty(
            "id",
            out var idValue) ? idValue : default;
        var extensions = isObject && credential.TryGetProperty(
            "clientExtensionResults",
            out var outputs) ? outputs : default;
        Require.That(
            credential.ValueKind == JsonValueKind.Object
            && type.ValueKind == JsonValueKind.String
            && type.GetString() == "public-key"
            && raw.ValueKind == JsonValueKind.String
            && raw.GetString()!.Length is > 0 and <= 8192
            && id.ValueKind == JsonValueKind.String
            && id.GetString() == raw.GetString()
            && extensions.ValueKind == JsonValueKind.Object,
            "invalid_hello_response");
        // The first check already proved the credential is an object, so this lookup cannot throw.
        Require.That(
            credential.TryGetProperty(
                "response",
                out var response)
            && response.ValueKind == JsonValueKind.Object,
            "invalid_hello_response");
        string[] fields = create
            ? new[] { "clientDataJSON", "attestationObject" }
            : new[]
            {
                "clientDataJSON",
                "authenticatorData",
                "signature"
            };
        foreach (var field in fields)
            Require.That(
                response.TryGetProperty(field, out var bytes)
                && bytes.ValueKind == JsonValueKind.String
                && bytes.GetString()!.Length is > 0 and <= 1048576,
                "invalid_hello_response");
    }

    /// <summary>
    /// A new Fido2 verifier is built per call. Its relying party id is the host of PublicOrigin,
    /// only that exact origin is allowed, and timestamp drift tolerance is 0.
    /// </summary>
    private Fido2 HelloVerifier() => new(
        new Fido2Configuration
        {
            ServerDomain = new Uri(
                serverOptions.PublicOrigin).Host,
            ServerName = "Zennolor",
            Origins = new HashSet<string> { serverOptions.PublicOrigin },
            TimestampDriftTolerance = 0
        });

    /// <summary>
    /// Key for both credential and device records, so each identity and device has at most one
    /// stored credential of either kind.
    /// </summary>
    private static string HelloId(string identity, string device) =>
        identity + ":" + device;

    /// <summary>
    /// The WebAuthn user handle is the SHA-256 of identity:device:org, 32 bytes, and stays the same
    /// whenever that triple re-enrolls.
    /// </summary>
    private static byte[] HelloHandle(
        string identity,
        string device,
        string org) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(
            identity + ":" + device + ":" + org));

    /// <summary>
    /// Returns a device only if the user and organization are active, the device is unrevoked,
    /// unexpired and bound to this organization, the scope is an undeleted organization and the
    /// identity is an active, unsuspended member.
    /// </summary>
    private Device HelloDevice(
        Store.Tx tx,
        string identity,
        string device,
        string org)
    {
        ServerPolicy.Active(tx, identity);
        ServerPolicy.OrganizationActive(tx, org);
        var d = tx.Need<Device>(
            "device",
            HelloId(identity, device));
        Require.That(
            !d.Revoked
            && d.Expires > Crypto.Now
            && d.OrganizationId == org,
            "device_revoked_or_changed",
            401);
        Require.That(
            tx.Get<Scope>("scope", org) is
            { Kind: "organization", Deleted: false }
            && tx.Get<Member>(
                "member",
                org + ":" + identity) is
            { Active: true, Suspended: false },
            "organization_forbidden",
            403);
        return d;
    }

    /// <summary>
    /// Requires an organization session and re-checks it through Access and HelloDevice before any
    /// credential management.
    /// </summary>
    private void HelloSession(Store.Tx tx, Session s)
    {
        Require.That(
            s.OrganizationId is not null,
            "organization_session_required",
            403);
        Access(tx, s, s.OrganizationId);
        HelloDevice(
            tx,
            s.IdentityId,
            s.DeviceId,
            s.OrganizationId);
    }

    /// <summary>
    /// Stores a 120-second ceremony ticket. Expired ceremonies and any earlier ceremony for this
    /// identity and device are deleted first, so each device has at most one outstanding ticket.
    /// More than 10,000 live ceremonies get 429 busy. Only the ticket hash is stored, together with
    /// the options JSON and the credential revision at issue time.
    /// </summary>
    private object HelloTicket(
        Store.Tx tx,
        string identity,
        string device,
        string org,
        string purpose,
        string json,
        long revision,
        string? sessionId = null)
    {
        foreach (var p in tx.List<HelloCeremony>(
            "hello_ceremony",
            null)
            .Where(p =>
                p.Expires <= Crypto.Now
                || p.IdentityId == identity
                && p.DeviceId == device))
            tx.Remove("hello_ceremony", p.Id);
        Require.That(
            tx.List<HelloCeremony>(
                "hello_ceremony",
                null).Count < 10_000,
            "busy",
            429);
        var ticket = Crypto.Random();
        tx.Put(
            "hello_ceremony",
            Crypto.Hash(ticket),
            identity,
            new HelloCeremony(
                Crypto.Hash(ticket),
                identity,
                device,
                org,
                purpose,
                json,
                Crypto.Now + 120,
                revision,
                sessionId));
        return new
        {
            ticket,
            credential = JsonDocument.Parse(json)
                .RootElement,
            origin = serverOptions.PublicOrigin,
            organizationId = org,
            profile = HelloPolicy
        };
    }

    /// <summary>
    /// Consumes a ceremony ticket in its own transaction and returns the stored ceremony. The
    /// ticket must exist, be unexpired and have the expected purpose, and its device must still
    /// pass HelloDevice. With a session it must also belong to that session's id, identity, device
    /// and organization. It is deleted before any signature check, so a failed verification needs a
    /// new ticket.
    /// </summary>
    private HelloCeremony TakeHello(
        string ticket,
        string purpose,
        Session? s = null)
    {
        if (s is not null)
            return store.Run(tx =>
            {
                var v = tx.Get<HelloCeremony>(
                    "hello_ceremony",
                    Crypto.Hash(ticket));
                Require.That(
                    v is not null
                    && v.Expires > Crypto.Now
                    && v.Purpose == purpose,
                    "hello_challenge_expired",
                    401);
                HelloSession(tx, s);
                Require.That(
                    v.SessionId == s.Id
                    && v.IdentityId == s.IdentityId
                    && v.DeviceId == s.DeviceId
                    && v.OrganizationId == s.OrganizationId,
                    "wrong_hello_binding",
                    403);
                HelloDevice(
                    tx,
                    v.IdentityId,
                    v.DeviceId,
                    v.OrganizationId);
                tx.Remove("hello_ceremony", v.Id);
                return v;
            });
        return store.Run(tx =>
        {
            var p = tx.Get<HelloCeremony>(
                "hello_ceremony",
                Crypto.Hash(ticket));
            Require.That(
                p is not null
                && p.Expires > Crypto.Now
                && p.Purpose == purpose,
                "hello_challenge_expired",
                401);
            HelloDevice(
                tx,
                p!.IdentityId,
                p.DeviceId,
                p.OrganizationId);
            tx.Remove("hello_ceremony", p.Id);
            return p;
        });
    }

    /// <summary>
    /// Starts platform-authenticator enrollment for an organization session after a TOTP code. It
    /// asks for a platform authenticator with user verification required, no resident key and no
    /// attestation, and ties the ticket to the session and the current credential revision (0 if
    /// none).
    /// </summary>
    public object HelloEnrollOptions(Session s, string code)
    {
        return store.Run(tx =>
        {
            HelloSession(tx, s);
            Mfa(tx, tx.Need<User>("user", s.IdentityId), code, false);
            var old = tx.Get<HelloCredential>("hello", HelloId(s.IdentityId, s.DeviceId));
            var options = HelloVerifier().RequestNewCredential(new()
            {
                User = new()
                {
                    Id = HelloHandle(s.IdentityId, s.DeviceId, s.OrganizationId),
                    Name = s.IdentityId,
                    DisplayName = "Zennolor organization " + s.OrganizationId
                },
                AuthenticatorSelection = new()
                {
                    AuthenticatorAttachment = AuthenticatorAttachment.Platform,
                    UserVerification = UserVerificationRequirement.Required,
                    ResidentKey = ResidentKeyRequirement.Discouraged
                },
                AttestationPreference = AttestationConveyancePreference.None,
                ExcludeCredentials = Array.Empty<PublicKeyCredentialDescriptor>()
            });
            return HelloTicket(
                tx,
                s.IdentityId,
                s.DeviceId,
                s.OrganizationId,
                "enroll",
                options.ToJson(),
                old?.Revision ?? 0,
                s.Id);
        });
    }

    /// <summary>
    /// Finishes platform-authenticator enrollment. The ticket is consumed, the response shape
    /// checked and the attestation verified by Fido2NetLib against the stored options; library
    /// verification failures become 401. The library callback scans all stored credentials for a
    /// matching id, and the check is repeated in the write transaction because time passes between
    /// the two.
    /// </summary>
    public async Task<object> HelloEnrollFinish(
        Session s,
        HelloFinishRequest r)
    {
        var pending = TakeHello(r.Ticket, "enroll", s);
        ValidateHelloResponse(r.Credential, true);
        RegisteredPublicKeyCredential verified;
        try
        {
            var raw = JsonSerializer.Deserialize<
                AuthenticatorAttestationRawResponse>(
                    r.Credential.GetRawText(),
                    Store.Json)
                ?? throw new ApiError(400, "invalid_hello_response");
            verified = await HelloVerifier().MakeNewCredentialAsync(new()
            {
                AttestationResponse = raw,
                OriginalOptions = CredentialCreateOptions.FromJson(
                    pending.Options),
                IsCredentialIdUniqueToUserCallback =
                    (args, _) => Task.FromResult(store.Run(tx =>
                        !tx.List<HelloCredential>("hello", null)
                            .Any(k =>
                                k.CredentialId.SequenceEqual(
                                    args.CredentialId))))
            });
        }
        catch (Fido2VerificationException)
        {
            throw new ApiError(401, "invalid_hello_proof");
        }
        // Credentials the authenticator reports as backup eligible or backed up are refused, so
        // only device-bound keys are stored.
        Require.That(
            !verified.IsBackupEligible
            && !verified.IsBackedUp,
            "synced_credential_not_allowed");
        return store.Run(tx =>
        {
            HelloSession(tx, s);
            // Expiry is checked again since the asynchronous verification ran after the ticket was
            // taken.
            Require.That(
                pending.Expires > Crypto.Now,
                "hello_challenge_expired",
                401);
            var id = HelloId(s.IdentityId, s.DeviceId);
            var existing = tx.Get<HelloCredential>(
                "hello",
                id);
            // The revision must match the one recorded in the ticket; a credential enabled,
            // replaced or disabled meanwhile changes it and gives 409.
            Require.That(
                (existing?.Revision ?? 0) == pending.Revision,
                "hello_credential_changed",
                409);
            Require.That(
                !tx.List<HelloCredential>("hello", null)
                    .Any(k =>
                        k.CredentialId.SequenceEqual(
                            verified.Id)),
                "hello_credential_in_use",
                409);
            // Stores the credential with the library's id, public key, user handle and sign count,
            // revision plus one, enabled, and profile "windows_hello".
            tx.Put(
                "hello",
                id,
                s.IdentityId,
                new HelloCredential(
                    id,
                    s.OrganizationId,
                    verified.Id,
                    verified.PublicKey,
                    verified.User.Id,
                    verified.SignCount,
                    pending.Revision + 1,
                    true,
                    "windows_hello"));
            VaultService.ObserveOrganization(
                tx,
                s.OrganizationId,
                s.IdentityId,
                s.DeviceId,
                "device.hello-enabled",
                s.DeviceId);
            // Other sessions of this device are deleted while the calling session stays, so a
            // second unlock started earlier cannot outlive the change.
            foreach (var old in tx.List<Session>(
                "session",
                s.IdentityId)
                .Where(x =>
                    x.DeviceId == s.DeviceId
                    && x.Id != s.Id))
                tx.Remove("session", old.Id);
            return new
            {
                enabled = true,
                credentialId = Microsoft.AspNetCore.WebUtilities
                    .WebEncoders.Base64UrlEncode(verified.Id),
                profile = HelloPolicy
            };
        });
    }

    /// <summary>
    /// Starts a platform-authenticator unlock from the certificate and an assertion with purpose
    /// "organization_hello". The device must already exist for this organization and may renew its
    /// certificate. The stored credential must be enabled with profile "windows_hello" for this
    /// organization, and only that credential id is allowed in the options.
    /// </summary>
    public object HelloUnlockOptions(HelloStartRequest r)
    {
        var cert = Certificate(r.Certificate, true);
        Require.That(
            cert.OrganizationId == r.OrganizationId,
            "wrong_organization_binding",
            401);
        return store.Run(tx =>
        {
            var d = HelloDevice(
                tx,
                cert.IdentityId,
                cert.DeviceId,
                r.OrganizationId);
            AdoptRenewal(
                tx,
                d,
                cert,
                "device_revoked_or_changed",
                401);
            Proof(
                tx,
                r.Assertion,
                cert.IdentityId,
                cert.DeviceId,
                cert.AuthKey,
                "organization_hello",
                cert.Signed,
                r.OrganizationId);
            var c = tx.Get<HelloCredential>(
                "hello",
                HelloId(
                    cert.IdentityId,
                    cert.DeviceId));
            Require.That(
                c is { Enabled: true, Profile: "windows_hello" }
                && c.OrganizationId == r.OrganizationId,
                "hello_not_enrolled",
                403);
            var options = HelloVerifier().GetAssertionOptions(new()
            {
                AllowedCredentials = new[] { new PublicKeyCredentialDescriptor(c!.CredentialId) },
                UserVerification = UserVerificationRequirement.Required
            });
            return HelloTicket(
                tx,
                cert.IdentityId,
                cert.DeviceId,
                r.OrganizationId,
                "unlock",
                options.ToJson(),
                c.Revision);
        });
    }

    /// <summary>
    /// Finishes a platform-authenticator unlock. The ticket is consumed, the stored credential is
    /// read and must still be at the ticket's revision, and the assertion is verified against its
    /// public key and sign counter; the callback also requires its credential id and user handle to
    /// match.
    /// </summary>
    public async Task<object> HelloUnlockFinish(
        HelloFinishRequest r)
    {
        var pending = TakeHello(
            r.Ticket,
            "unlock");
        ValidateHelloResponse(r.Credential, false);
        var key = store.Run(tx => tx.Need<HelloCredential>(
            "hello",
            HelloId(pending.IdentityId, pending.DeviceId)));
        Require.That(
            key.Enabled && key.Profile == "windows_hello" && key.Revision == pending.Revision,
            "hello_credential_changed",
            401);
        VerifyAssertionResult verified;
        try
        {
            var raw = JsonSerializer.Deserialize<
                AuthenticatorAssertionRawResponse>(
                    r.Credential.GetRawText(),
                    Store.Json)
                ?? throw new ApiError(400, "invalid_hello_response");
            verified = await HelloVerifier().MakeAssertionAsync(new()
            {
                AssertionResponse = raw,
                OriginalOptions = AssertionOptions.FromJson(
                    pending.Options),
                StoredPublicKey = key.PublicKey,
                StoredSignatureCounter = key.Counter,
                IsUserHandleOwnerOfCredentialIdCallback =
                    (a, _) => Task.FromResult(
                        a.CredentialId.SequenceEqual(
                            key.CredentialId)
                        && a.UserHandle.SequenceEqual(
                            key.UserHandle))
            });
            // Authenticator data starts with a 32-byte relying party hash, one flags byte and a
            // 4-byte counter, hence at least 37 bytes. Mask 0x18 covers the WebAuthn
            // backup-eligible and backed-up flags, and both must be clear. An ApiError thrown here
            // is not caught by the handler below.
            Require.That(
                raw.Response.AuthenticatorData.Length >= 37
                && (raw.Response.AuthenticatorData[32] & 0x18) == 0
                && !verified.IsBackedUp,
                "synced_credential_not_allowed",
                401);
        }
        catch (Fido2VerificationException)
        {
            throw new ApiError(401, "invalid_hello_proof");
        }
        return store.Run(tx =>
        {
            HelloDevice(
                tx,
                pending.IdentityId,
                pending.DeviceId,
                pending.OrganizationId);
            Require.That(
                pending.Expires > Crypto.Now,
                "hello_challenge_expired",
                401);
            var current = tx.Need<HelloCredential>(
                "hello",
                key.Id);
            // The counter must still equal the value read before verification, so when two unlocks
            // run at once the one that commits second fails.
            Require.That(
                current is { Enabled: true }
                && current.Revision == pending.Revision
                && current.Counter == key.Counter,
                "hello_credential_changed",
                401);
            // The stored counter only moves forward, to the larger of the old value and the one
            // reported.
            tx.Put(
                "hello",
                key.Id,
                pending.IdentityId,
                current with
                {
                    Counter = Math.Max(
                        current.Counter,
                        verified.SignCount)
                });
            return OrganizationToken(
                tx,
                pending.IdentityId,
                pending.DeviceId,
                pending.OrganizationId,
                "windows_hello");
        });
    }

    /// <summary>
    /// Disables the device's stored credential after a TOTP code. Its revision is raised so
    /// outstanding tickets fail, the device's ceremonies and all its sessions (the caller's
    /// included) are deleted, and an event is recorded. Without a stored credential, sessions and
    /// ceremonies are still cleared.
    /// </summary>
    public object HelloDisable(
        Session s,
        string code)
    {
        return store.Run(tx =>
        {
            HelloSession(tx, s);
            Mfa(
                tx,
                tx.Need<User>(
                    "user",
                    s.IdentityId),
                code,
                false);
            var id = HelloId(
                s.IdentityId,
                s.DeviceId);
            var c = tx.Get<HelloCredential>(
                "hello",
                id);
            if (c is not null)
                tx.Put(
                    "hello",
                    id,
                    s.IdentityId,
                    c with
                    {
                        Enabled = false,
                        Revision = c.Revision + 1
                    });
            foreach (
                var p in tx.List<HelloCeremony>(
                    "hello_ceremony",
                    s.IdentityId)
                    .Where(x =>
                        x.DeviceId == s.DeviceId))
                tx.Remove(
                    "hello_ceremony",
                    p.Id);
            foreach (
                var old in tx.List<Session>(
                    "session",
                    s.IdentityId)
                    .Where(x =>
                        x.DeviceId == s.DeviceId))
                tx.Remove("session", old.Id);
            VaultService.ObserveOrganization(
                tx,
                s.OrganizationId,
                s.IdentityId,
                s.DeviceId,
                "device.hello-disabled",
                s.DeviceId);
            return new
            {
                enabled = false,
                credentialId = c?.CredentialId ==
                null ? null : Crypto.B64(
                    c.CredentialId),
                profile = c?.Profile
            };
        });
    }

    /// <summary>
    /// Reports the stored credential of the session's device; any profile other than the mobile
    /// one, or no credential, is reported with the platform profile label.
    /// </summary>
    public object HelloStatus(Session s)
    {
        return store.Run(tx =>
        {
            HelloSession(tx, s);
            var c = tx.Get<HelloCredential>(
                "hello",
                HelloId(
                    s.IdentityId,
                    s.DeviceId));
            return new
            {
                enabled = c is { Enabled: true },
                credentialId = c is null
                    ? null : Crypto.B64(
                        c.CredentialId),
                profile = c?.Profile == MobilePolicy
                    ? MobilePolicy : HelloPolicy
            };
        });
    }
    /// <summary>
    /// Issues an access-only organization session. Every session of this device and every session
    /// with expired refresh is deleted first, then up to 100 may remain per identity. The new
    /// session has an empty refresh hash and RefreshExpires equal to its 900-second expiry.
    /// </summary>
    private object OrganizationToken(
        Store.Tx tx,
        string identity,
        string device,
        string org,
        string method)
    {
        ServerPolicy.Active(tx, identity);
        ServerPolicy.OrganizationActive(tx, org);
        foreach (
            var old in tx.List<Session>("session", identity)
                .Where(x =>
                    x.DeviceId == device
                    || x.RefreshExpires < Crypto.Now))
            tx.Remove(
                "session",
                old.Id);
        Require.That(
            tx.List<Session>("session", identity)
                .Count < 100,
            "session_limit",
            429);
        var access = Crypto.Random();
        var expires = Crypto.Now + 900;
        tx.Put(
            "session",
            Crypto.Hash(access),
            identity,
            new Session(
                Crypto.Hash(access),
                identity,
                device,
                string.Empty,
                expires,
                expires,
                org,
                2));
        // The organization event log records the start with the hash of the access token, not the
        // token itself.
        VaultService.ObserveOrganization(
            tx,
            org,
            identity,
            device,
            "session.started",
            Crypto.Hash(access));
        // Both flags come from the one credential stored for this identity and device, so at most
        // one of them is true, and only a mobile credential's id is returned.
        var hello = tx.Get<HelloCredential>(
            "hello",
            HelloId(identity, device));
        var mobile = tx.Get<HelloCredential>(
            "hello",
            HelloId(identity, device));
        return new
        {
            accessToken = access,
            type = "Bearer",
            expiresIn = 900,
            expiresAt = expires,
            identityId = identity,
            deviceId = device,
            organizationId = org,
            method = method,
            stepUpRequired = false,
            windowsHello = hello is { Enabled: true }
                && hello.Profile == "windows_hello",
            biometric = mobile is
            { Enabled: true } m
                && m.Profile == MobilePolicy,
            biometricCredentialId = mobile is
            { Enabled: true } n
                && n.Profile == MobilePolicy
                    ? Crypto.B64(
                        n.CredentialId)
                    : null
        };
    }

    /// <summary>
    /// Mobile counterpart of HelloTicket with the same pruning and 10,000 cap. It also makes a
    /// random challenge, stores an options JSON with profile, origin, bindings, credential id,
    /// challenge and expiry under purpose "mobile-" plus the purpose, and returns the credential id
    /// with the options as Base64 of their UTF-8 bytes.
    /// </summary>
    private object MobileTicket(
        Store.Tx tx,
        string identity,
        string device,
        string org,
        string purpose,
        string credentialId,
        long revision,
        string? sessionId = null)
    {
        foreach (
            var expired in tx.List<HelloCeremony>(
                "hello_ceremony",
                null)
                .Where(x =>
                    x.Expires <= Crypto.Now
                    || x.IdentityId == identity
                    && x.DeviceId == device))
            tx.Remove(
                "hello_ceremony",
                expired.Id);
        Require.That(
            tx.List<HelloCeremony>(
                "hello_ceremony",
                null)
                .Count < 10_000,
            "busy",
            429);
        var ticket = Crypto.Random();
        var challenge = Crypto.Random();
        var expires = Crypto.Now + 120;
        var optionsJson = JsonSerializer.Serialize(
            new
            {
                profile = MobilePolicy,
                origin = serverOptions.PublicOrigin,
                organizationId = org,
                identityId = identity,
                deviceId = device,
                purpose,
                credentialId,
                challenge,
                expires
            },
            Store.Json);
        // This is only the client-facing wrapper; verification reads the challenge from the stored
        // options, not from anything the client sends back.
        var storiedJson = JsonSerializer.Serialize(
            new
            {
                credentialId,
                options = Crypto.B64(
                    Encoding.UTF8.GetBytes(optionsJson))
            },
            Store.Json);
        tx.Put(
            "hello_ceremony",
            Crypto.Hash(ticket),
            identity,
            new HelloCeremony(
                Crypto.Hash(ticket),
                identity,
                device,
                org,
                "mobile-" + purpose,
                optionsJson,
                expires,
                revision,
                sessionId));
        return new
        {
            ticket,
            credential = JsonDocument.Parse(
                storiedJson)
                .RootElement,
            origin = serverOptions.PublicOrigin,
            organizationId = org,
            identityId = identity,
            deviceId = device,
            profile = MobilePolicy
        };
    }

    /// <summary>
    /// Starts mobile key enrollment after a TOTP code. The server chooses a new random credential
    /// id that the client must echo back, and the ticket carries the current credential revision.
    /// </summary>
    public object MobileEnrollOptions(
        Session s,
        string code)
    {
        return store.Run(tx =>
        {
            HelloSession(tx, s);
            Mfa(
                tx,
                tx.Need<User>(
                    "user",
                    s.IdentityId),
                code,
                false);
            var old = tx.Get<HelloCredential>(
                "hello",
                HelloId(
                    s.IdentityId,
                    s.DeviceId));
            return MobileTicket(
                tx,
                s.IdentityId,
                s.DeviceId,
                s.OrganizationId,
                "enroll",
                Crypto.Random(),
                old?.Revision ?? 0,
                s.Id);
        });
    }

    /// <summary>
    /// Reads one base64url string field of 1 to limit characters from a JSON object and decodes it;
    /// a missing, empty, oversized or badly encoded field gives invalid_biometric_proof.
    /// </summary>
    private static byte[] MobileField(
        JsonElement input,
        string field,
        int limit)
    {
        Require.That(
            input.ValueKind == JsonValueKind.Object
            && input.TryGetProperty(
                field,
                out var value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString()!.Length > 0
            && value.GetString()!.Length <= limit,
            "invalid_biometric_proof");
        try
        {
            return Microsoft.AspNetCore.WebUtilities
                .WebEncoders.Base64UrlDecode(
                    input.GetProperty(field)
                        .GetString()!);
        }
        catch (FormatException)
        {
            throw new ApiError(
                400,
                "invalid_biometric_proof");
        }
    }

    /// <summary>
    /// Checks a mobile proof. The credential id must equal the one in the ceremony, the signature
    /// is at most 256 characters, and the public key must be a SubjectPublicKeyInfo consumed in
    /// full, 256 bits, on P-256. The signature is a DER-encoded ECDSA SHA-256 signature over the
    /// base64url-decoded challenge bytes; cryptographic errors give 401.
    /// </summary>
    private static void VerifyMobileProof(
        HelloCeremony ceremony,
        JsonElement credential,
        byte[] spki)
    {
        var options = JsonSerializer.Deserialize<
            JsonElement>(ceremony.Options);
        Require.That(
            credential.ValueKind == JsonValueKind.Object
            && credential.TryGetProperty(
                "id",
                out var id)
            && id.ValueKind == JsonValueKind.String
            && id.GetString() ==
                options.GetProperty("credentialId")
                    .GetString(),
            "wrong_biometric_credential",
            401);
        var signature = MobileField(
            credential,
            "signature",
            256);
        var challenge = Microsoft.AspNetCore.WebUtilities
            .WebEncoders.Base64UrlDecode(
                options.GetProperty("challenge")
                    .GetString()!);
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(
                spki,
                out var consumed);
            Require.That(
                consumed == spki.Length
                && ecdsa.KeySize == 256
                && ecdsa.ExportParameters(false)
                    .Curve.Oid.Value ==
                    ECCurve.NamedCurves.nistP256.Oid.Value,
                "invalid_biometric_key");
            Require.That(
                ecdsa.VerifyData(
                    challenge,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat
                        .Rfc3279DerSequence),
                "invalid_biometric_proof",
                401);
        }
        catch (CryptographicException)
        {
            throw new ApiError(
                401,
                "invalid_biometric_proof");
        }
    }

    /// <summary>
    /// Finishes mobile enrollment. The ticket is consumed and the submitted public key must sign
    /// the ceremony's challenge before anything is stored. The write transaction re-checks the
    /// session, expiry, revision and credential-id uniqueness, then stores the key with an empty
    /// user handle, counter 0, revision plus one and the mobile profile.
    /// </summary>
    public object MobileEnrollFinish(
        Session s,
        HelloFinishRequest r)
    {
        var pending = TakeHello(
            r.Ticket,
            "mobile-enroll",
            s);
        var publicKey = MobileField(
            r.Credential,
            "publicKey",
            512);
        VerifyMobileProof(
            pending,
            r.Credential,
            publicKey);
        return store.Run(tx =>
        {
            HelloSession(tx, s);
            Require.That(
                pending.Expires > Crypto.Now,
                "hello_challenge_expired",
                401);
            var id = HelloId(
                s.IdentityId,
                s.DeviceId);
            var existing = tx.Get<HelloCredential>(
                "hello",
                id);
            Require.That(
                (existing?.Revision ?? 0) ==
                    pending.Revision,
                "hello_credential_changed",
                409);
            var credentialId =
                Microsoft.AspNetCore.WebUtilities
                    .WebEncoders.Base64UrlDecode(
                        r.Credential
                            .GetProperty("id")
                            .GetString()!);
            Require.That(
                !tx.List<HelloCredential>("hello", null)
                    .Any(k =>
                        k.CredentialId.SequenceEqual(
                            credentialId)),
                "hello_credential_in_use",
                409);
            tx.Put(
                "hello",
                id,
                s.IdentityId,
                new HelloCredential(
                    id,
                    s.OrganizationId,
                    credentialId,
                    publicKey,
                    Array.Empty<byte>(),
                    0,
                    pending.Revision + 1,
                    true,
                    MobilePolicy));
            // As with platform enrollment, other sessions of the device are deleted while the
            // caller's session stays.
            foreach (var old in tx.List<Session>(
                "session",
                s.IdentityId)
                .Where(x =>
                    x.DeviceId == s.DeviceId
                    && x.Id != s.Id))
                tx.Remove("session", old.Id);
            VaultService.ObserveOrganization(
                tx,
                s.OrganizationId,
                s.IdentityId,
                s.DeviceId,
                "device.biometric-enabled",
                s.DeviceId);
            return new
            {
                enabled = true,
                credentialId = r.Credential
                    .GetProperty("id")
                    .GetString(),
                profile = MobilePolicy
            };
        });
    }

    /// <summary>
    /// Mobile counterpart of HelloUnlockOptions: same certificate, renewal and "organization_hello"
    /// proof checks, but it needs an enabled credential with the mobile profile and puts that
    /// credential's id into the ticket.
    /// </summary>
    public object MobileUnlockOptions(
        HelloStartRequest r)
    {
        var cert = Certificate(
            r.Certificate,
            true);
        Require.That(
            cert.OrganizationId ==
                r.OrganizationId,
            "wrong_organization_binding",
            401);
        return store.Run(tx =>
        {
            var d = HelloDevice(
                tx,
                cert.IdentityId,
                cert.DeviceId,
                r.OrganizationId);
            AdoptRenewal(
                tx,
                d,
                cert,
                "device_revoked_or_changed",
                401);
            Proof(
                tx,
                r.Assertion,
                cert.IdentityId,
                cert.DeviceId,
                cert.AuthKey,
                "organization_hello",
                cert.Signed,
                r.OrganizationId);
            var c = tx.Get<HelloCredential>(
                "hello",
                HelloId(
                    cert.IdentityId,
                    cert.DeviceId));
            Require.That(
                c is
                {
                    Enabled: true,
                    Profile: MobilePolicy
                }
                && c.OrganizationId ==
                    r.OrganizationId,
                "biometric_not_enrolled",
                403);
            return MobileTicket(
                tx,
                cert.IdentityId,
                cert.DeviceId,
                r.OrganizationId,
                "unlock",
                Crypto.B64(c!.CredentialId),
                c.Revision);
        });
    }

    /// <summary>
    /// Finishes a mobile unlock: consumes the ticket, checks the stored key is enabled, mobile and
    /// at the ticket's revision, verifies the signature over the ceremony challenge, then re-checks
    /// the device and expiry before issuing an organization session.
    /// </summary>
    public object MobileUnlockFinish(
        HelloFinishRequest r)
    {
        var pending = TakeHello(
            r.Ticket,
            "mobile-unlock");
        var key = store.Run(tx =>
            tx.Need<HelloCredential>(
                "hello",
                HelloId(
                    pending.IdentityId,
                    pending.DeviceId)));
        Require.That(
            key is
            {
                Enabled: true,
                Profile: MobilePolicy
            }
            && key.Revision == pending.Revision,
            "hello_credential_changed",
            401);
        VerifyMobileProof(
            pending,
            r.Credential,
            key.PublicKey);
        return store.Run(tx =>
        {
            HelloDevice(
                tx,
                pending.IdentityId,
                pending.DeviceId,
                pending.OrganizationId);
            Require.That(
                pending.Expires > Crypto.Now,
                "hello_challenge_expired",
                401);
            var current =
                tx.Need<HelloCredential>(
                    "hello",
                    key.Id);
            Require.That(
                current is
                {
                    Enabled: true,
                    Profile: MobilePolicy
                }
                && current.Revision ==
                    pending.Revision,
                "hello_credential_changed",
                401);
            // Mobile keys have no signature counter, so each successful unlock raises the revision
            // instead; a concurrent unlock holding the old revision then fails the check.
            tx.Put(
                "hello",
                key.Id,
                pending.IdentityId,
                current with
                {
                    Revision =
                        current.Revision + 1
                });
            return OrganizationToken(
                tx,
                pending.IdentityId,
                pending.DeviceId,
                pending.OrganizationId,
                "mobile_biometric");
        });
    }
}
