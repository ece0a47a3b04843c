namespace PasswordVault.Server;

/// <summary>
/// Omitted optional arguments give Kind "compromise", an empty Reason, no IncidentId and
/// EmergencyRecovery false.
/// </summary>
public record MemberSecurityData(string ScopeId, string IdentityId, bool Suspended, string? IncidentId = null, string Reason = "", string Kind = "compromise", bool EmergencyRecovery = false);
