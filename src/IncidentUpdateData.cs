/*
 * Records one resource's exposed and target epochs, with credential status defaulting to
 * "pending".
 */
namespace PasswordVault.Server;

/// <summary>
/// Describes an incident change tied to a base revision, where the optional fields default to null
/// and Close to false.
/// </summary>
public record IncidentUpdateData(string ScopeId, string Id, long BaseRevision, string? ResourceId = null, string? CredentialStatus = null, string? AssigneeId = null, string? Note = null, bool Close = false);
