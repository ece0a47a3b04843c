/*
 * Declares immutable positional records that carry data for server operations; they hold values
 * only, with no logic, and RotationData nests WriteData and RotationRecipientData entries.
 */
namespace PasswordVault.Server;

/// <summary>
/// Epoch is 1 when the caller leaves it out.
/// </summary>
public record AcceptData(string Id, string Envelope, int Epoch = 1);
public record IdData(string Id);
public record DeviceRenewalData(string Certificate);
public record MemberData(string ScopeId, string IdentityId, string Role);
/// <summary>
/// Only Resources is required; the dictionaries and ids default to null.
/// </summary>
public record RotationData(
    WriteData[] Resources,
    Dictionary<string, string>? Envelopes = null,
    string? ShareId = null,
    string? ShareRootId = null,
    Dictionary<string, string>? CustodyTransfers = null,
    Dictionary<string, RotationRecipientData>? GrantRecipients = null);

public record RotationRecipientData(
    string RecipientId,
    string ResourceId,
    string[] Rights,
    long? ExpiresAt = null,
    string? TeamId = null,
    long? TeamRevision = null);
public record SharingPreparation(string Id, string ScopeId, string RootId, string CustodianId);
