/*
 * Immutable records for an organization's audit entries, device activity sightings and recovery
 * custody, each carrying an Id and a ScopeId.
 */
using System.Text.Json;

namespace PasswordVault.Server;

/// <summary>
/// Only the first six values are required; the observation fields default to false, zero or null,
/// so an entry built from them alone holds no observation data.
/// </summary>
public record OrganizationAudit(
    string Id,
    string ScopeId,
    long Time,
    string Actor,
    string Action,
    string Target,
    string? Proof = null,
    string? Certificate = null,
    bool Observed = false,
    string? DeviceId = null,
    string[]? ResourceIds = null,
    int? ResourceCount = null,
    string? ResourceSetHash = null,
    long ObservedRequests = 0,
    string? LastObservedAction = null,
    string? LastObservedTargetHash = null,
    bool DetailCapacityReached = false,
    long? LastObservedAt = null,
    ObservationSample[]? RecentObservations = null);

public record OrganizationActivity(
    string Id,
    string ScopeId,
    string IdentityId,
    string DeviceId,
    long At);

/// <summary>
/// AcceptanceCertificate is the only nullable member, so it may be absent while Certificate and the
/// embedded Grant are set.
/// </summary>
public record RecoveryCustody(
    string Id,
    string GrantId,
    string ScopeId,
    string ResourceId,
    string RecipientId,
    int Epoch,
    Grant Grant,
    string Certificate,
    string? AcceptanceCertificate);
