namespace PasswordVault.Server;

/// <summary>AUTHORITY-1: local head pointer for an authority scope.</summary>
public record AuthorityHead(string ScopeId, long Revision = 0, string? Head = null);

/// <summary>AUTHORITY-1: a single record in the per-scope authority chain, with its revision, proof, certificate and optional link.</summary>
public record AuthorityEntry(string Id, string ScopeId, long Revision, string Proof, string Certificate, string? AuthorityLink = null);

/// <summary>AUTHORITY-1: the legacy authority statements held for a scope.</summary>
public record AuthorityLegacy(string ScopeId, AuthorityStatement[] Statements);

/// <summary>AUTHORITY-1: a role assigned to an identity.</summary>
public record AuthorityRole(string IdentityId, string Role);

/// <summary>AUTHORITY-1: an authority root held by an identity, with its proof hash.</summary>
public record AuthorityRoot(string Id, string IdentityId, string ProofHash);

/// <summary>AUTHORITY-1: a rotation fence recorded for a scope by an actor.</summary>
public record RotationFence(string Id, string ScopeId, string ActorId, string RotationHash, long Created);

/// <summary>AUTHORITY-L3: a pinned grant reference with its proof hash and state.</summary>
public record AuthorityGrantPin(string Id, string ProofHash, string State);
