/*
 * Declares immutable record types for server settings, account flags, organization suspension,
 * admin sessions, unlock requests and encrypted scope updates; they carry only data, value
 * equality and with-copies.
 */
using System.Security.Cryptography;

namespace PasswordVault.Server;

public record ServerConfiguration( string Name, string Registration, string OrganizationCreation, int MaxUsers = 10000, int MaxOrganizationsPerIdentity = 20, int MaxResourcesPerScope = 10000, long Revision = 1 );
/// <summary>
/// An account built with only an identity gets role "user", is not suspended and cannot create
/// organizations.
/// </summary>
public record ServerAccount( string IdentityId, string Role = "user", bool Suspended = false, bool CanCreateOrganizations = false );
public record ServerOrganizationState( string Id, bool Suspended = false );
public record AdminSession( string Id, string SessionId, string IdentityId, long Expires );
public record AdminUnlockRequest( string Signed, string Code );
public record OrganizationUnlockRequest( string OrganizationId, string Certificate, string Assertion, string Code );
public record ScopeUpdateData( string Id, string Ciphertext, long BaseRevision, bool Deleted = false );
