/*
 * Declares immutable record types for request bodies and for stored credential and ceremony data,
 * with no logic beyond the value equality records provide.
 */
using Fido2NetLib;
using System.Security.Cryptography;
using System.Text.Json;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace PasswordVault.Server;

public sealed record HelloCodeRequest(string Code);
public sealed record HelloStartRequest(string OrganizationId, string Certificate, string Assertion);
/// <summary>
/// Credential stays an unparsed JsonElement, so its structure is not checked when this record is
/// bound.
/// </summary>
public sealed record HelloFinishRequest(string Ticket, JsonElement Credential);
/// <summary>
/// Record equality compares the byte array members by reference, not by content; Profile is
/// "windows_hello" when not given.
/// </summary>
public sealed record HelloCredential(string Id, string OrganizationId, byte[] CredentialId, byte[] PublicKey, byte[] UserHandle, uint Counter, long Revision, bool Enabled, string Profile = "windows_hello");
/// <summary>
/// SessionId is the only nullable member.
/// </summary>
public sealed record HelloCeremony(string Id, string IdentityId, string DeviceId, string OrganizationId, string Purpose, string Options, long Expires, long Revision, string? SessionId);
