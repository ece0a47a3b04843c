/*
 * Holds one stored vault item as an immutable positional record: its encrypted payload, revision,
 * epoch, deletion flag, and proof and certificate strings.
 */
namespace PasswordVault.Server;

/// <summary>
/// The trailing parameters default to false or null, so callers may leave them out; `with`
/// expressions copy the record while changing chosen fields.
/// </summary>
public record Resource(
    string Id,
    string ScopeId,
    string Kind,
    string? ParentId,
    bool Restricted,
    string Ciphertext,
    long Revision,
    int Epoch,
    bool Deleted,
    string Proof,
    string Certificate,
    bool RotationRequired = false,
    string? CustodianId = null,
    string? CreationProof = null,
    string? CreationCertificate = null,
    string? EpochProof = null,
    string? EpochCertificate = null,
    bool AuthorizationUpgradeRequired = false);
