namespace PasswordVault.Server;

/// <summary>
/// CredentialStatus is "pending" unless another value is given when the item is constructed.
/// </summary>
public record IncidentItem(string ResourceId, int ExposedEpoch, int TargetEpoch, string CredentialStatus = "pending", string? AssigneeId = null, string? Note = null);
