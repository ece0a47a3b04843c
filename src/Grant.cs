/*
 * Defines positional records for grants, events and operations that hold data only, with default
 * values so callers may leave out the trailing optional fields.
 */
namespace PasswordVault.Server;

/// <summary>
/// A Grant built without the optional arguments starts in State "pending" at Epoch 1, with every
/// envelope, proof, expiry and team field null and AuthorizationUpgradeRequired false.
/// </summary>
public record Grant(
    string Id,
    string ScopeId,
    string ResourceId,
    string SenderId,
    string RecipientId,
    string[] Rights,
    string Offer,
    string Proof,
    string? ParentGrantId,
    string State = "pending",
    string? AcceptedEnvelope = null,
    string? AcceptanceProof = null,
    int Epoch = 1,
    string? RotationProof = null,
    string? RevocationProof = null,
    string? RevocationCertificate = null,
    long? ExpiresAt = null,
    string? TeamId = null,
    string? Justification = null,
    long? TeamRevision = null,
    bool AuthorizationUpgradeRequired = false,
    string? RotationProofRef = null,
    string? RevocationProofRef = null);

public record Event(
    long Sequence,
    string ScopeId,
    string Kind,
    string ObjectId,
    string Audience,
    string Payload);

/// <summary>
/// Created is 0 unless passed, so a 0 value can mean either that it was never set or that 0 was
/// given.
/// </summary>
public record Operation(
    string Id,
    string Digest,
    string Result,
    long Created = 0);
