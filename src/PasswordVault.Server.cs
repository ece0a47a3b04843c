/*
 * Declares two immutable record types: a security incident carrying status, revision and proof,
 * and one sampled action against hashed targets and resources.
 */
using System.Collections.Concurrent;
namespace PasswordVault.Server;

/// <summary>
/// Record equality compares the Items array by reference, so two incidents with equal item contents
/// in separate arrays are not equal.
/// </summary>
public record SecurityIncident(string Id, string ScopeId, string IdentityId, string Kind, string Reason, string Source, long Created, long Revision, string Status, IncidentItem[] Items, string Proof, string Certificate);
/// <summary>
/// Repeats defaults to 1, so a sample counts as a single occurrence unless a caller passes another
/// count.
/// </summary>
public record ObservationSample(long At, string Action, string TargetHash, int ResourceCount, string ResourceSetHash, string[] ResourceIds, long Repeats = 1);
