/*
 * Validates, normalizes and allocates member display names and usernames within a scope. Names
 * must be unique, ignoring case, among the scope's members and its unconsumed, unexpired
 * invitations. Used collects the names already taken through a Store.Tx. AllocateDisplay and
 * AllocateUsername pick a free name, adding a numbered suffix when needed. Ensure fills in missing
 * names, Joined assigns names when a member joins, and Rename applies a profile edit that is
 * checked against the current revision.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Net.Http.Headers;
using OtpNet;
using Dapper;
using NSec.Cryptography;

namespace PasswordVault.Server;

public record ReviewAttestData(string ScopeId, string Id, string IdentityId, string ResourceId, string Decision,string Note, long BaseRevision);
public record ReviewCloseData(string ScopeId,string Id,long BaseRevision);
public record ApprovalProposeData(string ScopeId,string Id,string Operation,JsonElement TargetData,long ExpiresAt);
public record ApprovalDecideData(string ScopeId,string Id,bool Approved,string Reason,long BaseRevision,string? TargetHash=null);
public static class OrganizationNames{
  public static string Display(string value){
    // Null or overlong input is rejected before normalization; the 80-character limit is checked
    // later, after whitespace is collapsed.
    Require.That(value is not null && value.Length<=320,"invalid_display_name",400);
    string normalized;try{normalized=value.Normalize(NormalizationForm.FormKC);}catch(ArgumentException){throw new ApiError(400,"invalid_display_name");}
    // Whitespace is exempt so that tabs and newlines pass here and are collapsed on the next line.
    Require.That(!normalized.EnumerateRunes().Any(r=>!Rune.IsWhiteSpace(r)&&Rune.GetUnicodeCategory(r) is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate),"invalid_display_name",400);
    // Runs of whitespace become one space and the ends are trimmed, so "  Ann \t Lee " becomes
    // "Ann Lee".
    normalized=System.Text.RegularExpressions.Regex.Replace(normalized,@"\s+"," ").Trim();int n=normalized.Length;Require.That(n is >0 and <=80,"invalid_display_name",400);return normalized;
  }
  /// <summary>
  /// The trimmed, lowercased name must start with a letter and have 3 to 32 characters from a-z,
  /// digits, '.', '_' or '-'.
  /// </summary>
  public static string Username(string value){var u=value.Trim().ToLowerInvariant();Require.That(System.Text.RegularExpressions.Regex.IsMatch(u,"\\A[a-z][a-z0-9._-]{2,31}\\z"),"invalid_username",400);return u;}
  /// <summary>
  /// Names that differ only in case or in compatibility form map to the same key.
  /// </summary>
  static string Key(string name)=>Display(name).ToUpperInvariant();
  /// <summary>
  /// Leaving out the given identity and invitation lets a member or invite keep its own name
  /// without clashing with itself.
  /// </summary>
  static HashSet<string> Used(Store.Tx tx,string scope,bool username,string? identity=null,string? invitation=null)=>tx.List<Member>("member",scope).Where(m=>m.IdentityId!=identity).Select(m=>username?m.Username!:m.DisplayName!).Concat(tx.List<Invite>("invite",scope).Where(i=>!i.Consumed&&i.Expires>Crypto.Now&&i.Id!=invitation).Select(i=>username?i.Username!:i.DisplayName!)).Where(n=>n is not null).Select(n=>username?n.ToUpperInvariant():Key(n)).ToHashSet();
  /// <summary>
  /// Suffixes start at 2: if "Ann" is taken, try "Ann (2)", then "Ann (3)". The base is shortened
  /// so the whole name stays within 80 characters, and a trailing high surrogate is dropped so no
  /// pair is split.
  /// </summary>
  public static string AllocateDisplay(Store.Tx tx,string scope,string desired,string? identity=null,string? invitation=null){var baseName=Display(desired);var used=Used(tx,scope,false,identity,invitation);if(!used.Contains(Key(baseName)))return baseName;for(int i=2;;i++){var suffix=$" ({i.ToString()})";var b=baseName.Length+suffix.Length>80?baseName[..(80-suffix.Length)].TrimEnd():baseName;if(b.Length>0&&char.IsHighSurrogate(b[^1]))b=b[..^1];var n=b+suffix;if(!used.Contains(Key(n)))return n;}}
  /// <summary>
  /// An explicitly requested username is never suffixed; if it is taken, the call fails with 409.
  /// </summary>
  public static string AllocateUsername(Store.Tx tx,string scope,string identity,string? requested=null,string? invitation=null){var used=Used(tx,scope,true,identity,invitation);if(!string.IsNullOrWhiteSpace(requested)){var explicitName=Username(requested);Require.That(!used.Contains(explicitName.ToUpperInvariant()),"username_taken",409);return explicitName;}
    // Identity "AB_cdefghijk" gives "user-ab-cdefghi", then "user-ab-cdefghi-2" if that is taken.
    var prefix="user-"+identity[..Math.Min(10,identity.Length)].ToLowerInvariant().Replace('_','-');var n=prefix;for(int i=2;used.Contains(n.ToUpperInvariant());i++)n=prefix+"-"+i.ToString();return n;}
  /// <summary>
  /// Ordinal order by identity fixes the order in which members get their names.
  /// </summary>
  public static void Ensure(Store.Tx tx,string scope){foreach(var m in tx.List<Member>("member",scope).OrderBy(m=>m.IdentityId,StringComparer.Ordinal))if(m.Username is null||m.DisplayName is null){
    // If the user record has no display name, the display name falls back to "Member".
    var updated=m with{Username=m.Username??AllocateUsername(tx,scope,m.IdentityId)};updated=updated with{DisplayName=m.DisplayName??AllocateDisplay(tx,scope,tx.Get<User>("user",m.IdentityId)?.DisplayName??"Member",m.IdentityId)};tx.Put("member",m.Id,scope,updated);}}
  public static Member Joined(Store.Tx tx,Member member,Invite? invitation=null)
  {Ensure(tx,member.ScopeId);var existing=tx.Get<Member>("member",member.Id);var result=member with{Username=AllocateUsername(tx,member.ScopeId,member.IdentityId,invitation?.Username??existing?.Username,invitation?.Id),DisplayName=AllocateDisplay(tx,member.ScopeId,invitation?.DisplayName??existing?.DisplayName??tx.Get<User>("user",member.IdentityId)?.DisplayName??"Member",member.IdentityId,invitation?.Id),ProfileRevision=existing is null?1:existing.ProfileRevision+1};return result;}
  /// <summary>
  /// The revision check rejects stale edits. A null username keeps the current one, and only an
  /// owner may change it.
  /// </summary>
  public static Member Rename(Store.Tx tx,Member member,MemberProfileData data,bool owner){Require.That(data.BaseRevision==member.ProfileRevision,"profile_revision_conflict",409);var display=Display(data.DisplayName);Require.That(!Used(tx,member.ScopeId,false,member.IdentityId).Contains(Key(display)),"display_name_taken",409);var username=data.Username==null?member.Username:Username(data.Username);Require.That(owner||username==member.Username,"owner_required_for_username",403);Require.That(!Used(tx,member.ScopeId,true,member.IdentityId).Contains(username.ToUpperInvariant()),"username_taken",409);return member with{DisplayName=display,Username=username,ProfileRevision=member.ProfileRevision+1};}
}
