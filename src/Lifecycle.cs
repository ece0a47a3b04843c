/*
 * Applies security-incident updates, checks ownership of grants, invites and sharing preparations,
 * splits large GET responses into fragments, validates server options and turns failed checks into
 * API errors. IncidentUpdate checks admin rights and MFA before it loads the incident, edits it
 * and writes the next revision with an audit entry. BoundedResponse serializes a result once,
 * hashes it, and returns one base64 slice plus the offset of the next slice. Each Require.That
 * failure throws ApiError, which carries an HTTP status and an error code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace PasswordVault.Server;
public sealed partial class VaultService
{
    /// <summary>
    /// A grant qualifies only if its id is in the revoked set and it is accepted or pending. When
    /// adopting, an already revoked grant also qualifies if its revocation proof equals the
    /// existing incident's proof; that branch dereferences existing without a null check.
    /// </summary>
    static bool RevocableRetention(Store.Tx tx,string identity,Grant grant,bool adopting,SecurityIncident? existing,HashSet<string> revoked)
        =>revoked.Contains(grant.Id)&&(grant.State is "accepted" or "pending"||(adopting&&grant.State=="revoked"&&GrantRevocationProof(tx,grant)==existing!.Proof));
    static bool InviteBelongsTo(Invite invitation,string? identity)=>!invitation.Consumed&&(invitation.RecipientId==identity||invitation.SenderId==identity);
    static bool CustodiedPreparation(SharingPreparation preparation,string identity)=>preparation.CustodianId==identity;
/// <summary>
/// Runs in this order: decode the data, check security-admin scope, check administrative MFA, then
/// load the incident. It reads "org-incident" first and falls back to "server-incident".
/// BaseRevision must equal the stored revision, so an update built on a stale copy fails with 409.
/// </summary>
object IncidentUpdate(Store.Tx tx,Session session,string code,ActionProof action)
    {var data=Data<IncidentUpdateData>(action);SecurityAdmin(tx,session,data.ScopeId);auth.AdministrativeMfa(tx,session.IdentityId,code);
        var incident=tx.Get<SecurityIncident>("org-incident",data.Id)??tx.Need<SecurityIncident>("server-incident",data.Id);Require.That(incident.ScopeId==data.ScopeId&&incident.Revision==data.BaseRevision&&incident.Status!="closed","incident_revision_conflict",409);
        Require.That(session.IdentityId!=incident.IdentityId,"independent_incident_reviewer_required",403);
        Require.That(data.Note==null||data.Note.Length<=2000,"invalid_note");
        if(data.AssigneeId!=null)Require.That(AvailableMember(tx,data.ScopeId,data.AssigneeId),"assignee_unavailable",409);
        if(data.CredentialStatus!=null)Require.That(data.CredentialStatus is "pending" or "replaced" or "not-required","invalid_credential_status");
        var items=incident.Items;
        // assigneeId is taken from the raw JSON only when the property is present, so an explicit
        // null clears the assignee and an absent property keeps it. Status and note use ??, so
        // null leaves them unchanged.
        if(data.ResourceId!=null){Require.That(items.Any(item=>item.ResourceId==data.ResourceId),"incident_resource_not_found",404);items=items.Select(item=>item.ResourceId!=data.ResourceId?item:item with{CredentialStatus=data.CredentialStatus??item.CredentialStatus,AssigneeId=action.Data.TryGetProperty("assigneeId",out _)?data.AssigneeId:item.AssigneeId,Note=data.Note??item.Note}).ToArray();}
        // Server incidents also need Admin rights. They can be closed only as a whole, with no
        // ResourceId, and only while the account is not suspended.
        if(incident.Source=="server"){Admin(tx,session.IdentityId,data.ScopeId,true);Require.That(session.IdentityId!=incident.IdentityId,"independent_incident_reviewer_required",403);Require.That(!data.Close||(data.ResourceId==null&&!ServerPolicy.Account(tx,incident.IdentityId).Suspended),"host_incident_requires_unblocked_account",409);}
        if(data.Close)Require.That(session.IdentityId!=incident.IdentityId,"independent_incident_reviewer_required",403);
        // An organization incident closes only when every item is no longer pending and its
        // resource is either deleted or at or beyond the item's TargetEpoch with no rotation
        // required.
        if(data.Close&&incident.Source!="server")Require.That(items.All(item=>item.CredentialStatus!="pending"&&((tx.Need<Resource>("resource",item.ResourceId).Deleted)||(tx.Need<Resource>("resource",item.ResourceId).Epoch>=item.TargetEpoch&&!tx.Need<Resource>("resource",item.ResourceId).RotationRequired))),"incident_remediation_incomplete",409);
        // The next revision is written back to the store that matches the incident's source.
        var next=incident with{Items=items,Revision=incident.Revision+1,Status=data.Close?"closed":"open"};tx.Put(incident.Source=="server"?"server-incident":"org-incident",next.Id,next.ScopeId,next);SecurityAudit(tx,data.ScopeId,session.IdentityId,data.Close?"incident.closed":"incident.updated",next.Id,action);return IncidentView(tx,next);}
}
public static class BoundedResponse
{
    public const int FragmentThreshold=8*1024*1024,FragmentBytes=2*1024*1024,MaximumBytes=64*1024*1024;
    public static object Fragment(HttpRequest request,object result)
    {
        // Non-GET requests and IResult values pass through unchanged.
        if(!HttpMethods.IsGet(request.Method)||result is IResult)return result;
        var full=JsonSerializer.SerializeToUtf8Bytes(result,Store.Json);
        var fragmented=request.Query.ContainsKey("responseOffset");
        // Payloads up to 8 MiB are returned whole unless the client already asked for an offset.
        if(full.Length<=FragmentThreshold&&!fragmented)return result;
        Require.That(full.Length<=MaximumBytes,"response_too_large",413);
        var digest=Crypto.B64(SHA256.HashData(full));
        int offset=0;
        if(fragmented)
        {
            Require.That(int.TryParse((string?)request.Query["responseOffset"],out offset)&&offset>=0,"invalid_response_offset");
            // Every request reserializes the result, so a changed digest means the data moved
            // between fragment requests and the client must restart.
            Require.That(request.Query["responseHash"]==digest,"response_changed",409);
            Require.That(offset<full.Length,"invalid_response_offset");
        }
        // Example: for a 20 MiB (20971520-byte) payload the offsets run 0, 2 MiB, and so on. At
        // offset 18874368 the count is 2097152, the offset plus count reaches the total, and next
        // is null.
        var count=Math.Min(FragmentBytes,full.Length-offset);
        var fragment=new{offset,total=full.Length,hash=digest,
            data=Convert.ToBase64String(full.AsSpan(offset,count))};
        return new{result=fragment,next=offset+count>=full.Length?(int?)null:offset+count};
    }
}
public sealed class ServerOptions
{
    public string PublicOrigin{get;set;}="https://localhost:7443";
    public string Mode{get;set;}="Organization";
    public string DataDirectory{get;set;}="data";
    public string? BootstrapToken{get;set;}
    public string SetupMode{get;set;}="Token";
    public long MaxDatabaseBytes{get;set;}=1024L*1024*1024;
    public int MaxOrganizationsPerIdentity{get;set;}=20;
    public int MaxUsers{get;set;}=10000;
    public int MaxResourcesPerScope{get;set;}=10000;
    public int MaxCiphertextBytes{get;set;}=1024*1024;
    public int MaxRequestBytes{get;set;}=8*1024*1024;
    public bool AllowInsecureLoopback{get;set;}
    public bool EnableProcessLock{get;set;}=true;
    public void Validate()
    {
        // The origin must be absolute with no user info, query or fragment, and its path must be
        // "/". It must use https, except that http is accepted for a loopback host when
        // AllowInsecureLoopback is set.
        if(!Uri.TryCreate(PublicOrigin,UriKind.Absolute,out var uri)||uri.UserInfo!=""||uri.AbsolutePath!="/"||uri.Query!=""||uri.Fragment!=""||(uri.Scheme!="https"&&(!AllowInsecureLoopback||!uri.IsLoopback||uri.Scheme!="http")))
            throw new InvalidOperationException("Configure Vault:PublicOrigin as an HTTPS origin.");
        if(MaxDatabaseBytes<1048576||MaxUsers<1||MaxOrganizationsPerIdentity<1||MaxResourcesPerScope<1||MaxCiphertextBytes<32||MaxRequestBytes<1024)throw new InvalidOperationException("Invalid capacity limits.");
        // The token needs at least 32 characters, of which at least 12 are distinct.
        if(BootstrapToken!=null&&(BootstrapToken.Length<32||BootstrapToken.Distinct().Count()<12))
            throw new InvalidOperationException("BootstrapToken must be a randomly generated secret of at least 32 characters.");
        // The trailing slash is trimmed only after the "/" path check has passed.
        PublicOrigin=PublicOrigin.TrimEnd('/');if(SetupMode is not("FirstUser"or"Token"))throw new InvalidOperationException("SetupMode must be FirstUser or Token.");if(Mode is not("Public"or"Organization"))throw new InvalidOperationException("Vault:Mode must be Public or Organization.");
    }
}
/// <summary>
/// Code returns the exception message, which is the code passed to the constructor.
/// </summary>
public sealed class ApiError(int status,string code):Exception(code){public int Status=>status;public string Code=>Message;}
public static class Require
{
    public static void That(bool value,string code,int status=400){if(!value)throw new ApiError(status,code);}
    /// <summary>
    /// Accepts 1 to 100 ASCII letters, digits, '-' or '_'. A null value fails with invalid_id and
    /// status 400.
    /// </summary>
    public static string Id(string? value){Require.That(value is{Length:>=1 and <=100}&&value.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-' or '_'),"invalid_id");return value!;}
}
public record ChallengeRequest(string IdentityId,string DeviceId,string Purpose,string? OrganizationId=null);
public record RegisterRequest(string Certificate,string Assertion,string? InvitationToken,string? BootstrapToken,ServerConfiguration? Setup=null);
public record ConfirmRequest(string PendingToken,string Assertion,string Code);
public record LoginRequest(string IdentityId,string DeviceId,string Assertion,string Code,string? Certificate=null);
