using System.Collections.Generic;

namespace PasswordVault.Server;

/// <summary>
/// An encrypted item write checked against a base revision.
/// </summary>
public record WriteData(
    string Id,
    string ScopeId,
    string Kind,
    string? ParentId,
    bool Restricted,
    string Ciphertext,
    long BaseRevision,
    int Epoch = 1,
    bool Deleted = false,
    Dictionary<string, int>? ParentEpochs = null);

/// <summary>
/// An encrypted scope write.
/// </summary>
public record ScopeData(string Id, string Ciphertext);

/// <summary>
/// An invitation that offers a recipient a role in a scope until it expires.
/// </summary>
public record InviteData(
    string Id,
    string ScopeId,
    string RecipientId,
    string Role,
    string TokenHash,
    long Expires,
    string? Username = null,
    string? DisplayName = null);

/// <summary>
/// A grant of rights on a resource to a recipient.
/// </summary>
public record GrantData(
    string Id,
    string ResourceId,
    string RecipientId,
    string[] Rights,
    string Offer,
    string? ParentGrantId,
    int Epoch = 1,
    string? HistoryPolicy = null,
    long? ExpiresAt = null,
    string? TeamId = null,
    string? Justification = null,
    long? TeamRevision = null);
