/*
 * Builds the administration views a security administrator sees for one organization: a dashboard
 * snapshot of members, resources, grants, devices, sessions, incidents and audit activity, and a
 * paged member-by-resource access report. Both public methods run inside store.Run and call
 * SecurityAdmin before reading anything, so all reads share one transaction and follow the
 * caller's admin check for that scope. The access report hashes the members, resources and grants
 * it depends on into a snapshot token, so a client paging through it can detect changes between
 * pages. Two static helpers revoke an identity's sessions, and optionally its devices and Hello
 * state, within one organization, and require that two-person approval still leaves two governance
 * owners.
 */
using Dapper;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using NSec.Cryptography;
using OtpNet;
using System.Buffers.Binary;
using System.Data.Common;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;

namespace PasswordVault.Server;

public sealed partial class VaultService
{
    public object Administration(Session session,string scope)=>store.Run(tx=>{
        SecurityAdmin(tx,session,scope);
        OrganizationNames.Ensure(tx,scope);
        List<Member> members=tx.List<Member>("member",scope);
        List<Resource> resources=tx.List<Resource>("resource",scope);
        List<Grant> grants=tx.List<Grant>("grant",scope);
        HashSet<string> identities=members.Select(m=>m.IdentityId).ToHashSet();
        List<SecurityIncident> incidents=ScopeIncidents(tx,scope);
        OrganizationAudit[] audit=AdministrationAudit(tx,scope);
        List<OrganizationActivity> activity=tx.List<OrganizationActivity>("org-activity",scope);
        // Math.Max keeps the requirement at one or more custodians even when the policy value is
        // zero or negative.
        int requiredRecovery=Math.Max(1,GovernancePolicy(tx,scope).MinimumRecoveryCustodians);
        // Health covers live resources that are top-level or restricted. A resource counts as at
        // risk when its distinct recovery recipients, not counting the custodian, fall below
        // requiredRecovery; with requiredRecovery 2 and one such recipient, it is counted in
        // recoveryResourcesAtRisk.
        var ownedHealth=resources.Where(r=>!r.Deleted&&(r.ParentId==null||r.Restricted)).Select(r=>new{
            r.Id,r.Epoch,r.Revision,Ownership=RecoveryOwnershipEligible(tx,r),requiredRecoveryCustodians=requiredRecovery,Custodian=Custodian(tx,r),CustodianAvailable=AvailableMember(tx,scope,Custodian(tx,r)),
            recoveryCustodians=RecoveryGrants(tx,r).Where(g=>g.RecipientId!=Custodian(tx,r)).Select(g=>g.RecipientId).Distinct().ToArray(),
            PendingRecoveryGrants=grants.Count(g=>g.ResourceId==r.Id&&g.RecipientId!=Custodian(tx,r)&&g.State=="pending"&&g.Rights.Contains("recovery"))}).ToArray();
        var accessMode=new{readOnly=true,passive=true,writeReduction=true,fullAccess=true};
        var observationPolicy=new{
            rowLimit=30,auditRowLimit=1000,certificateLimit=5000,coverageWindow=CoverageWindow,mobileLimit=CoverageWindow,
            previewRowLimit=8,
            limitMessage="retained detail is preserved; per-actor coverage counts and the last 64 observed targets continue after the detail limit",
            refreshSeconds=60
        };
        var overview=new{
            activeMembers=members.Count(m=>m.Active&&!m.Suspended),suspendedMembers=members.Count(m=>m.Suspended),pendingInvites=tx.List<Invite>("invite",scope).Count(i=>!i.Consumed&&i.Expires>Crypto.Now),
            unacknowledgedIncidents=incidents.Count(i=>i.Status!="closed"),resourcesRequiringRotation=resources.Count(r=>r.RotationRequired),
            recoveryResourcesAtRisk=ownedHealth.Count(h=>h.recoveryCustodians.Length<h.requiredRecoveryCustodians)
        };
        object[] memberViews=members.Select(member=>{
            // The member record goes through JSON into a dictionary so extra server-side keys can
            // be added next to its serialized fields.
            Dictionary<string,object?> value=JsonSerializer.SerializeToElement(member,Store.Json).EnumerateObject().ToDictionary(p=>p.Name,p=>(object?)p.Value);
            value["serverSuspended"]=ServerPolicy.Account(tx,member.IdentityId).Suspended;
            // Takes the latest time across this member's audit entries and activity records; Max
            // over an empty sequence of nullable longs gives null, so a member with neither gets
            // null instead of an exception.
            value["lastServerActivity"]=audit.Where(a=>a.Actor==member.IdentityId).Select(a=>(long?)a.Time).Concat(activity.Where(a=>a.IdentityId==member.IdentityId).Select(a=>(long?)a.At)).Max();
            return value;
        }).ToArray();
        var resourceViews=resources.Select(r=>new{
            r.Id,r.Kind,r.ParentId,r.Restricted,r.Epoch,r.Revision,r.Deleted,r.RotationRequired,Custodian=Custodian(tx,r)
        }).ToArray();
        var grantViews=grants.Select(g=>new{
            g.Id,g.ResourceId,g.SenderId,g.RecipientId,g.Rights,g.State,g.Epoch,g.ExpiresAt,g.TeamId,g.ParentGrantId,Active=GrantActive(tx,g,new())
        }).ToArray();
        var deviceViews=identities.SelectMany(i=>tx.List<Device>("device",i))
            .Where(d=>d.OrganizationId==scope)
            .Select(d=>new{d.Id,d.IdentityId,d.Expires,d.Revoked,
                LastActive=activity.Where(a=>a.IdentityId==d.IdentityId&&a.DeviceId==d.Id).Select(a=>(long?)a.At).Max(),
                HelloEnabled=tx.Get<HelloCredential>("hello",d.IdentityId+":"+d.Id)?.Enabled==true}).ToArray();
        var sessionViews=identities.SelectMany(i=>tx.List<Session>("session",i))
            .Where(x=>x.OrganizationId==scope&&x.Expires>Crypto.Now)
            .Select(x=>new{x.Id,x.IdentityId,x.DeviceId,x.Expires}).ToArray();
        // Keeps the ten newest incidents; ties on Created are ordered by Id so the selection is
        // stable, and incidentTruncated reports whether more exist.
        object[] incidentViews=incidents.OrderByDescending(i=>i.Created).ThenBy(i=>i.Id,StringComparer.Ordinal).Take(10).Select(i=>IncidentView(tx,i)).ToArray();
        // Every coverage observation entry is kept plus the first 200 audit entries, with
        // DistinctBy removing entries that fall into both sets.
        IEnumerable<OrganizationAudit> eventWindow=audit.Where(a=>a.Action=="observation.coverage").Concat(audit.Take(200)).DistinctBy(a=>a.Id);
        object[] activityViews=eventWindow.Select(a=>AuditMetadata(a,false)).ToArray();
        return new{accessMode,observationPolicy,
            overview,member=memberViews,resource=resourceViews,grant=grantViews,device=deviceViews,session=sessionViews,incident=incidentViews,incidentTruncated=incidents.Count>10,activity=activityViews,activityTruncated=audit.Length>200,health=ownedHealth
        };
    });
    public object AccessReport(Session session,string scope,string? identityId,string? resourceId,int after=0,int limit=200,string? snapshot=null)=>store.Run(tx=>{
        SecurityAdmin(tx,session,scope);
        // The cursor is a flat cell index into the member-by-resource grid, and a page returns at
        // most 200 rows.
        Require.That(after>=0&&limit>0&&limit<=200,"invalid_cursor",400);
        Member[] members=[.. tx.List<Member>("member",scope).Where(m=>identityId==null||m.IdentityId==identityId).OrderBy(m=>m.IdentityId,StringComparer.Ordinal)];
        Resource[] resources=[.. tx.List<Resource>("resource",scope).Where(r=>resourceId==null||r.Id==resourceId).OrderBy(r=>r.Id,StringComparer.Ordinal)];
        var grants=tx.List<Grant>("grant",scope);
        // The snapshot hash covers the filtered, ordinally sorted members and resources and all
        // grants with their active state, so any change to what the report reads yields a
        // different token.
        string state=Crypto.Hash(JsonSerializer.Serialize(new
        {
            members=members.Select(m=>new{m.IdentityId,m.Active,m.Suspended,m.Role}),
            resources=resources.Select(r=>new{r.Id,r.Revision,r.Epoch,r.Deleted}),
            grants=grants.OrderBy(g=>g.Id,StringComparer.Ordinal).Select(g=>new{g.Id,g.State,g.Epoch,g.Rights,g.ExpiresAt,g.TeamId,g.TeamRevision,Active=GrantActive(tx,g,new())})
        },Store.Json));
        // A client sending back the previous page's snapshot gets 409 if the data moved, since its
        // cursor would no longer point at the same cell.
        Require.That(snapshot==null||snapshot==state,"access_snapshot_changed",409);
        // checked makes an overflowing grid size throw instead of wrapping to a wrong total.
        int total=checked(members.Length*resources.Length);
        Require.That(after<=total,"invalid_cursor",400);
        List<object> rows=[];
        // One call scans no more than 2000 cells even when few of them produce rows, so sparse
        // grids return short pages with more still true.
        int end=Math.Min(total,after+2000),index=after;
        while(index<end&&rows.Count<limit)
        {
            // Row-major walk: with three resources, index 7 maps to member 2 and resource 1. When
            // there are no resources total is 0, so the loop never divides by zero.
            Member member=members[index/resources.Length];
            Resource resource=resources[index%resources.Length];index++;
            var relevant=grants.Where(g=>g.RecipientId==member.IdentityId&&!DerivedCreatorGrant(tx,g)&&InheritsFrom(tx,resource,g.ResourceId)).Select(g=>new{
                    g.Id,g.ResourceId,g.SenderId,g.State,g.Rights,g.ExpiresAt,g.Epoch,g.TeamId,g.TeamRevision,active=GrantActive(tx,g,new()),Recovery=g.Rights.Contains("recovery"),
                    Path=InheritancePath(tx,resource,g.ResourceId)}).ToArray();
            // Members that are not available get an empty access list, but their relevant grants
            // can still produce a row.
            string[] access=AvailableMember(tx,scope,member.IdentityId)?Rights(tx,member.IdentityId,resource).Order().ToArray():[];
            if(relevant.Length>0||access.Length>0)rows.Add(new
            {
                member.IdentityId,resourceId=resource.Id,access,relevant,
                hasPending=relevant.Any(p=>p.State=="pending"),
                hasInbound=relevant.Any(p=>p.State=="revoked"||p.State=="rejected"||(p.State=="accepted"&&!p.active)),
                coverageEpoch=resource.Epoch
            });
        }
        // after is the next cell to scan, not a row count, so the client passes it back unchanged.
        return new{rows,after=index,more=index<total,snapshot=state};
    });
    static void RevokeOrganizationSessions(Store.Tx tx,string scope,string identity,string? device=null,string? sessionId=null,bool blockDevice=false)
    {
        // Matches are materialized with ToArray before any Remove, so removals run over a fixed
        // set. Null device or sessionId widens the filter to all sessions of the identity in this
        // organization.
        foreach(var s in tx.List<Session>("session",identity).Where(x=>x.OrganizationId==scope&&(device==null||x.DeviceId==device)&&(sessionId==null||x.Id==sessionId)).ToArray())tx.Remove("session",s.Id);
        // The sessionId filter only affects session removal; blocking applies to every device in
        // scope, or the one named device.
        if(!blockDevice) return;
        foreach(var d in tx.List<Device>("device",identity).Where(x=>x.OrganizationId==scope&&(device==null||x.Id==device)).ToArray())
        {
            tx.Put("device",identity+":"+d.Id,identity,d with{Revoked=true});
            // Disabling the Hello credential bumps its Revision so the change counts as a new
            // version of the credential.
            if(tx.Get<HelloCredential>("hello",identity+":"+d.Id) is HelloCredential h)tx.Put("hello",h.Id,identity,h with{Enabled=false,Revision=h.Revision+1});
        }
        // Pending Hello ceremonies for the affected devices are dropped so none can finish after
        // the device is revoked.
        foreach(var p in tx.List<HelloCeremony>("hello_ceremony",identity).Where(x=>x.OrganizationId==scope&&(device==null||x.DeviceId==device)).ToArray())tx.Remove("hello_ceremony",p.Id);
    }
    static void RequireOwnerCapacity(Store.Tx tx,string scope,string removedIdentity)
    {
        // Only enforced under two-person approval: besides the identity being removed, two or more
        // members must remain governance owners, otherwise the call fails with 409.
        if(GovernancePolicy(tx,scope).TwoPersonApproval)Require.That(tx.List<Member>("member",scope).Count(m=>m.IdentityId!=removedIdentity&&GovernanceOwner(tx,scope,m.IdentityId))>=2,"two_active_owners_required",409);
    }
}
