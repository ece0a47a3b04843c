/*
 * Carries a scope, proof hash, authority link and two string-keyed view maps.
 */
using System.Collections.Generic;

namespace PasswordVault.Server;

/// <summary>
/// Record equality compares both dictionaries by reference, not by their contents.
/// </summary>
public record AuthorityDisclosure(
    string ScopeId,
    string ProofHash,
    string AuthorityLink,
    Dictionary<string, string> ResourceViews,
    Dictionary<string, string> GrantViews
);
