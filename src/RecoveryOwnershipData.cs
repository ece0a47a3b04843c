/*
 * Immutable record holding a member's suspension flag, with Kind defaulting to "compromise" and
 * Reason to empty.
 */
namespace PasswordVault.Server;

/// <summary>
/// Pairs a resource with an identity at a given epoch, together with a base revision number.
/// </summary>
public record RecoveryOwnershipData(string ScopeId, string ResourceId, string IdentityId, int Epoch, long BaseRevision);
