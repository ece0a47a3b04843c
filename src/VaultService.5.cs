/*
 * Records and reports organization security state inside store transactions. SweepGovernance runs
 * at most once per scope per transaction. It finds offered grants whose governance basis has
 * lapsed and disables them along with their child grants. For each one it opens an incident and
 * flags exposed resources for rotation. SecurityAdmin checks access and admin rights, then runs
 * that sweep, so the paged incident and audit reports read post-sweep state. ObserveOrganization
 * keeps a per-identity coverage record and per-time-bucket detail rows, which AuditReport merges
 * with governance and server audit entries.
 */
using System.Text.Json;
namespace PasswordVault.Server;
public sealed partial class VaultService
{
    void SweepGovernance(Store.Tx tx,string scope)
    {
        // The scope is added to the per-transaction set before the kind check, so a
        // non-organization scope is also skipped on later calls in the same transaction.
        if(!tx.GovernanceSweptScopes.Add(scope) || tx.Get<Scope>("scope",scope)?.Kind!="organization")return;
        tx.GovernanceSweepPasses++;
        var grants=tx.List<Grant>("grant",scope);
        var resources=tx.List<Resource>("resource",scope).ToDictionary(r=>r.Id);
        var disabled=tx.List<GovernanceGrantDisable>("org-grant-disabled",scope).ToDictionary(d=>d.Id);
        // Only offered pending or accepted grants that are not yet disabled and fail
        // GovernanceGrantActive start a cascade; their descendants are reached through
        // childrenByParent.
        var toDisable=grants.Where(g=>(g.State is "pending" or "accepted")&&g.Offer!=""&&!disabled.ContainsKey(g.Id)&&!GovernanceGrantActive(tx,g)).ToArray();
        var childrenByParent=grants.Where(g=>g.ParentGrantId!=null).GroupBy(g=>g.ParentGrantId!).ToDictionary(g=>g.Key,g=>g.ToArray());
        var exposures=new Dictionary<string,List<GovernanceExposureItem>>();
        // Maps each resource id to every live resource at or below it, with that resource's epoch,
        // stopping at a restricted boundary. For the chain C→B(restricted)→A, C lands under C and
        // B but not A. A repeated id ends the walk, and a missing parent fails with 409.
        foreach(var r in resources.Values.Where(r=>!r.Deleted))
        {
            var current=r;
            var chain=new HashSet<string>();
            while(chain.Add(current.Id))
            {
                if(!exposures.TryGetValue(current.Id,out var item))exposures[current.Id]=item=[];
                item.Add(new(r.Id,r.Epoch));
                if(current.Restricted||current.ParentId is null)break;
                Require.That(resources.TryGetValue(current.ParentId,out current!),"invalid_resource_parent",409);
            }
        }
        List<(Grant Grant, GovernanceGrantDisable Disable, SecurityIncident Incident)> completed=[];
        foreach(var pending in toDisable)
        {
            var expired=pending.ExpiresAt is {} expiresAt&&expiresAt<=Crypto.Now;
            var viaTeam=pending.TeamId is null?null:tx.Get<OrganizationTeam>("org-team",scope+":"+pending.TeamId);
            var cascade=new Queue<Grant>();
            cascade.Enqueue(pending);
            var visited=new HashSet<string>();
            // Breadth-first walk over the grant tree. Children inherit the root's expired-or-team
            // reason and proof, and visited stops a parent cycle from looping.
            while(cascade.TryDequeue(out var grant))
            {
                if(!visited.Add(grant.Id))continue;
                // Children are queued before the already-disabled check, so descendants of a grant
                // that was disabled earlier are still reached.
                if(childrenByParent.TryGetValue(grant.Id,out var children))foreach(var child in children)cascade.Enqueue(child);
                if(disabled.ContainsKey(grant.Id))continue;
                var exposed=exposures.TryGetValue(grant.ResourceId,out var resourceExposures)?resourceExposures.ToArray():[];
                var disable=new GovernanceGrantDisable(grant.Id,scope,expired?"expired":"team_membership_removed",Crypto.Now,viaTeam?.Proof,exposed);
                // Updating the dictionary here keeps a grant shared by two cascades from getting a
                // second record, and feeds the affected computation below.
                disabled[grant.Id]=disable;
                // Hashing scope and grant id gives the same incident id on every sweep for that
                // grant.
                var incidentId="governance-"+Crypto.Hash(scope+":"+grant.Id);
                var items=exposed.Select(r=>new IncidentItem(r.ResourceId,r.Epoch,r.Epoch+1,"pending",null,null)).ToArray();
                var incident=new SecurityIncident(incidentId,scope,grant.RecipientId,"access-expiry",disable.Reason,"governance",Crypto.Now,1,"open",items,
                    expired?grant.Proof:viaTeam?.Proof??grant.Proof,
                    expired?tx.Get<Device>("device",grant.SenderId+":"+Crypto.Text(Crypto.Peek(grant.Proof),"sub"))?.Certificate??"":viaTeam?.Certificate??"");
                completed.Add((grant,disable,incident));
            }
        }
        // Built from every disable record, including ones persisted earlier. A resource is flagged
        // only if it is live, not already flagged, and not re-keyed since exposure: exposed at
        // epoch 3 and now at 3, it is flagged; now at 4, it is not.
        var affected=disabled.Values.SelectMany(d=>d.Resources).GroupBy(r=>r.ResourceId).Where(g=>
            resources.TryGetValue(g.Key,out var resource) && !resource.Deleted && !resource.RotationRequired && !(resource.Epoch>g.Max(x=>x.Epoch))).Select(g=>resources[g.Key]).ToArray();
        if(completed.Count==0&&affected.Length==0)return;
        // Capacity is reserved and the reserve bound to the scope owner only when there is
        // something to write.
        tx.ReserveSecurityCapacity();
        tx.BindSecurityReserveIfUnbound(scope,"auth",tx.Need<Scope>("scope",scope).OwnerId);
        foreach(var item in completed)
        {
            tx.Put("org-grant-disabled",item.Grant.Id,scope,item.Disable);
            tx.Put("org-incident",item.Incident.Id,scope,item.Incident);
            tx.Emit(scope,"access",item.Grant.ResourceId,item.Grant.RecipientId,new{grantId=item.Grant.Id,state="expired",reason=item.Disable.Reason,evidenceProof=item.Disable.EvidenceProof,expiresAt=item.Grant.ExpiresAt});
        }
        foreach(var resource in affected)tx.Put("resource",resource.Id,scope,resource with{RotationRequired=true});
    }
    void SecurityAdmin(Store.Tx tx,Session s,string scope)
    {
        // The sweep runs after both checks, so an unauthorized caller triggers no writes.
        Auth.Access(tx,s,scope);Admin(tx,s.IdentityId,scope,false);SweepGovernance(tx,scope);
    }
    static bool AvailableMember(Store.Tx tx,string scope,string identity)
    {
        var member=tx.Get<Member>("member",scope+":"+identity);
        return member!=null&&member.Active&&!member.Suspended&&!ServerPolicy.Account(tx,identity).Suspended;
    }
    static void SecurityAudit(Store.Tx tx,string scope,string actor,string operation,string target,ActionProof? proof=null)
    {
        // With a proof, its id keys the row, so the same proof maps to one audit key. Without one,
        // a fresh id is used each call.
        var id=proof?.Id??Guid.NewGuid().ToString("N");
        tx.Put("org-audit",id,scope,new OrganizationAudit(id,scope,Crypto.Now,actor,operation,target,proof?.Signed,proof?.Device.Certificate,false,null,null,null,null,0,null,null,false,null,null));
    }
    static ObservationSample[] RollCoverage(ObservationSample[]? window,long at,string action,string targetHash,string[] resourceIds,string resourceSetHash)
    {
        // The window is newest-first.
        var current=window??[];
        // A repeat of the newest sample changes only its timing/count, not the
        // sampled target or resource inventory.
        if(current.Length!=0 && current[0] is {} head && head.Action==action && head.TargetHash==targetHash && head.ResourceSetHash==resourceSetHash)
            return[head with{At=at,Repeats=head.Repeats+1},.. current[1..]];
        // Prepends a fresh sample holding the full count and the first 8 ids. It keeps at most
        // CoverageWindow-1 older samples, so the window never grows past CoverageWindow.
        return [new(at,action,targetHash,resourceIds.Length,resourceSetHash,resourceIds.Take(8).ToArray(),1),.. current.Take(VaultService.CoverageWindow-1)];
    }
    internal static void ObserveOrganization(Store.Tx tx,string scope,string identity,string device,string action,string target,string[]? resourceIds=null)
    {
        if(tx.Need<Scope>("scope",scope).Kind!="organization")return;
        var now=Crypto.Now;
        var activityId=scope+":"+identity+":"+device;
        tx.PruneOrganizationObservations(scope,identity,now-VaultService.EndedAccessDisclosureWindow);
        // Deduplicating and sorting ordinally makes the inventory hash independent of order and
        // repeats: [b,a,a] and [a,b] hash alike.
        var sorted=(resourceIds??[]).Distinct().Order(StringComparer.Ordinal).ToArray();
        var inventoryHash=Crypto.Hash(string.Join("\n",sorted));
        var targetHash=Crypto.Hash(target);
        var currentDetail=tx.ObservationCapacity(scope,identity);
        var available=tx.ObservationStorageAvailable();
        if(available)
        {
            var activity=tx.Get<OrganizationActivity>("org-activity",activityId);
            // Writes only when the stored last-seen time is older than now.
            if(activity is null || activity.At<now)
                tx.Put("org-activity",activityId,scope,new OrganizationActivity(activityId,scope,identity,device,now));
        }
        if(available)
        {
            var coverageId="coverage-"+Crypto.Hash(scope+":"+identity);
            var coverage=tx.Get<OrganizationAudit>("org-audit",coverageId);
            // Keeps the first-seen Time and saturates the request counter at long.MaxValue. The
            // sample window is rolled only while detail capacity is exhausted; otherwise it is
            // carried over unchanged.
            tx.Put("org-audit",coverageId,scope,new OrganizationAudit(coverageId,scope,coverage?.Time??now,identity,
                "observation.coverage",identity,null,null,true,null,null,null,null,
                Math.Min(coverage?.ObservedRequests??0,long.MaxValue-1)+1,action,targetHash,!currentDetail,now,
                !currentDetail?RollCoverage(coverage?.RecentObservations,now,action,targetHash,sorted,inventoryHash):
                    coverage?.RecentObservations));
        }
        if(!currentDetail)return;
        // A detail row, bounded to one per minute per
        // identity/device/action/target/resource inventory.
        var detailId="observed-"+Crypto.Hash(scope+":"+identity+":"+device+":"+
            action+":"+target+":"+inventoryHash+":"+(now/60).ToString());
        // The existence check makes repeats in the same now/60 bucket a no-op.
        if(tx.Get<OrganizationAudit>("org-audit",detailId)!=null)return;
        tx.Put("org-audit",detailId,scope,new OrganizationAudit(
            detailId,scope,now,identity,action,target,null,null,true,device,
            sorted.Take(VaultService.CoverageWindow).ToArray(),sorted.Length,inventoryHash,0,null,null,false,null,null));
        tx.PruneOrganizationObservations(scope,identity,now-EndedAccessDisclosureWindow);
    }
    // Path from the subtree root down to the given resource.
    static string[] InheritancePath(Store.Tx tx,Resource resource,string root)
    {
        var path=new List<string>();
        // Walks upward until the root, a parentless resource, or a repeated id. If root is not an
        // ancestor, the path runs to the top. Reversing gives a root-first order.
        for(var seen=new HashSet<string>();seen.Add(resource.Id);resource=tx.Need<Resource>("resource",resource.ParentId))
        {
            path.Add(resource.Id);
            if(resource.Id==root||resource.ParentId==null)break;
        }
        path.Reverse();
        return path.ToArray();
    }
    /// <summary>
    /// Lazy: each enumeration re-reads grants, and IncidentView enumerates it twice per item.
    /// </summary>
    IEnumerable<Grant> RecoveryGrants(Store.Tx tx,Resource resource)=>
        tx.List<Grant>("grant",resource.ScopeId).Where(g=>g.Rights.Contains("recovery")&&GrantActive(tx,g,[])&&InheritsFrom(tx,resource,g.ResourceId));
    static List<SecurityIncident> ScopeIncidents(Store.Tx tx,string scope)=>
        tx.List<SecurityIncident>("org-incident",scope).Concat(tx.List<SecurityIncident>("server-incident",scope)).ToList();
    object IncidentView(Store.Tx tx,SecurityIncident incident)=>new{incident.Id,incident.ScopeId,incident.IdentityId,
        incident.Kind,incident.Reason,incident.Source,created=incident.Created,revision=incident.Revision,incident.Status,
        proof=incident.Proof,incident.Certificate,items=incident.Items.Select(item=>
        {
            var resource=tx.Need<Resource>("resource",item.ResourceId);
            // && binds tighter than ||: deleted, or epoch at least TargetEpoch with no pending
            // rotation. Target 4 with epoch 4 completes; epoch 3 does not.
            var complete=resource.Deleted||resource.Epoch>=item.TargetEpoch&&!resource.RotationRequired;
            // Server-incident items never expose a per-resource confirmation queue.
            var actionable=AvailableMember(tx,resource.ScopeId,Custodian(tx,resource))||RecoveryGrants(tx,resource).Any();
            return new{item.ResourceId,item.ExposedEpoch,item.TargetEpoch,item.CredentialStatus,item.AssigneeId,item.Note,
                resource.Epoch,
                status=incident.Source=="server"?"awaiting-owner-confirmation":complete?"completed":actionable?"queued":"blocked",
                custodian=Custodian(tx,resource),
                recoveryGrantIds=RecoveryGrants(tx,resource).Select(g=>g.Id).ToArray()};
        }).ToArray()};
    public object Incidents(Session session,string scope,int after=0,int limit=20,string? snapshot=null)=>store.Run(tx=>
    {
        SecurityAdmin(tx,session,scope);Require.That(after>=0&&limit>0&&limit<=20,"invalid_cursor",400);
        // Newest first, with ordinal id as tie-break, so page boundaries are deterministic.
        var incidents=ScopeIncidents(tx,scope).OrderByDescending(i=>i.Created).ThenBy(i=>i.Id,StringComparer.Ordinal).ToArray();
        Require.That(after<=incidents.Length,"invalid_cursor",400);
        // The snapshot hashes the ordered ids and revisions. A client echoing it on later pages
        // gets 409 if any incident was added, removed or revised in between.
        var id=Crypto.Hash(JsonSerializer.Serialize(incidents.Select(i=>new{i.Id,i.Revision}),Store.Json));
        Require.That(snapshot==null||snapshot==id,"incident_snapshot_changed",409);
        var page=incidents.Skip(after).Take(limit).ToArray();var next=after+page.Length;
        return new{items=page.Select(i=>IncidentView(tx,i)).ToArray(),next,more=next<incidents.Length,snapshot=id};
    });
    /// <summary>
    /// Merges three sources into one shape. The server audit source is filtered to membership and
    /// sharing-policy actions whose target is the scope or starts with scope plus a colon.
    /// </summary>
    static OrganizationAudit[] AdministrationAudit(Store.Tx tx,string scope)
    {
        var items=tx.List<OrganizationAudit>("org-audit",scope);
        items.AddRange(tx.List<OrganizationGovernanceAudit>("org-governance-audit",scope)
            .Select(a=>new OrganizationAudit(a.Id,scope,a.At,a.ActorId,a.Action,a.Target,a.Proof,a.Certificate,
                false,null,null,null,null,0,null,null,false,null,null)));
        // Historical coarse-administration records share the same
        // organization filter.
        items.AddRange(tx.List<ServerAudit>("server_audit",null).Where(a=>
            (a.Action.StartsWith("membership.",StringComparison.Ordinal)||a.Action=="organization.sharing-policy")&&
            (a.Target==scope||a.Target.StartsWith(scope+":",StringComparison.Ordinal)))
            .Select(a=>new OrganizationAudit(a.Id,scope,a.Time,a.Actor,a.Action,a.Target,null,null,
                false,null,null,null,null,0,null,null,false,null,null)));
        // DistinctBy keeps the first occurrence, so on an id clash org-audit beats governance
        // audit, which beats server audit.
        return items.DistinctBy(a=>a.Id).OrderByDescending(a=>a.Time).ThenBy(a=>a.Id,StringComparer.Ordinal).ToArray();
    }
    static object AuditMetadata(OrganizationAudit item,bool window=true)=>new{item.Id,item.ScopeId,item.Time,
        item.Actor,item.Action,item.Target,item.Observed,item.DeviceId,item.ResourceIds,item.ResourceCount,
        item.ResourceSetHash,item.ObservedRequests,item.LastObservedAction,item.LastObservedTargetHash,
        item.DetailCapacityReached,item.LastObservedAt,recentObservations=window?item.RecentObservations:null,
        proof=item.Proof is null?null:Crypto.Hash(item.Proof),certificate=item.Certificate is null?null:Crypto.Hash(item.Certificate)};
    public object AuditReport(Session session,string scope,int after=0,int limit=200,string? snapshot=null)=>store.Run(tx=>
    {
        SecurityAdmin(tx,session,scope);Require.That(after>=0&&limit>0&&limit<=200,"invalid_cursor",400);
        var items=AdministrationAudit(tx,scope);
        Require.That(after<=items.Length,"invalid_cursor",400);
        // Coverage counters and windows are outside the hash, so ongoing observation does not
        // invalidate a snapshot unless the row set, its times, actions or targets change.
        var id=Crypto.Hash(JsonSerializer.Serialize(items.Select(a=>new{a.Id,a.Time,a.Action,a.Target}),Store.Json));
        Require.That(snapshot==null||snapshot==id,"audit_snapshot_changed",409);
        var page=items.Skip(after).Take(limit).Select(a=>(object)AuditMetadata(a)).ToArray();
        var next=after+page.Length;return new{events=page,next,more=next<items.Length,snapshot=id};
    });
}
