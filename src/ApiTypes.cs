/*
 * Declares immutable records for sharing cancellation, backups, action proofs, identity profiles
 * and recovery codes; being records, each compares by value and exposes its constructor parameters
 * as init-only properties.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PasswordVault.Server;

public record SharingCancelData(string ScopeId, string ShareId, string RootId);

public record BackupData(string Ciphertext, long BaseRevision);

public record Backup(string IdentityId, string Ciphertext, long Revision, string Proof);

/// <summary>
/// Data stays a raw JsonElement, so this type fixes no shape for it.
/// </summary>
public record ActionProof(
    string Id,
    string Digest,
    JsonElement Data,
    string Signed,
    Device Device);

public record IdentityProfileData(string Statement);

public record IdentityProfile(
    string IdentityId,
    string SharingKey,
    long Version,
    string Statement);

/// <summary>
/// The last three parameters default to null, so callers may omit them.
/// </summary>
public record RecoveryCodesRequest(
    string Signed,
    string Code,
    string? AuthorityLink = null,
    System.Collections.Generic.Dictionary<string, string>? ResourceViews = null,
    System.Collections.Generic.Dictionary<string, string>? GrantViews = null);
