/*
 * Immutable positional record carrying a scope, identity and action, with optional device and
 * session identifiers.
 */
namespace PasswordVault.Server;

public record DeviceSecurityData(string ScopeId, string IdentityId, string Action, string? DeviceId = null, string? SessionId = null);
