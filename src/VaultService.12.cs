/*
 * Serves two read paths over a scope, a change feed and a paged authorization snapshot, plus small
 * predicates that filter templates, review members and resources, grants and security incidents.
 * Both read paths run inside one store.Run transaction and check access before reading anything.
 * The authorization page works out which resources the caller may see, trims the grant set for
 * personal scopes owned by someone else, and builds one ordered list of grouped items. Hashing
 * that list gives a snapshot digest that clients send back on later pages, so a change between
 * pages is reported instead of being mixed in silently.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
namespace PasswordVault.Server;
public sealed partial class VaultService{
    /// <summary>
    /// Events after the given sequence that are addressed to everyone or to the caller; resource
    /// events only where the caller may read the resource, as the disclosed view the caller may see.
    /// </summary>
    public object Changes(Session s,string scope,long after,int limit)=>store.Run(tx=>{
        // The limit is capped at 500 events per call and must be at least 1; a negative sequence
        // is rejected.
        Auth.Access(tx,s,scope);NeedScope(tx,s.IdentityId,scope);Require.That(after>=0&&limit is>0 and<=500,"invalid_limit",400);
        var events=tx.Changes(scope,after,limit);
        // next and more come from the unfiltered batch, so events the caller may not see still
        // move the cursor forward. A batch filtered down to nothing can therefore still report
        // more=true. Resource payloads are rebuilt through DisclosedResource rather than returned
        // raw, and resource events are dropped if the resource can no longer be loaded.
        return new{events=events.Where(e=>(e.Audience=="*"||e.Audience==s.IdentityId)&&(e.Kind!="resource"||tx.Get<Resource>("resource",e.ObjectId) is{}r&&(Rights(tx,s.IdentityId,r).Contains("read")||RotationRead(tx,s.IdentityId,r)))).Select(e=>new{e.Sequence,e.Kind,e.ObjectId,payload=e.Kind=="resource"?JsonSerializer.SerializeToElement(DisclosedResource(tx,s,JsonSerializer.Deserialize<Resource>(e.Payload,Store.Json)!),Store.Json):JsonSerializer.Deserialize<JsonElement>(e.Payload)}).ToArray(),next=events.Count>0?events[^1].Sequence:after,more=events.Count==limit};});
    public object Authorization(Session s,string scope,int after,string? snapshot,bool proofRefs)=>store.Run(tx=>AuthorizationPage(tx,s,scope,after,proofRefs,snapshot));
    object AuthorizationPage(Store.Tx tx,Session s,string scopeId,int after,bool proofReferences,string? snapshot){
        Auth.Access(tx,s,scopeId);
        var scope=tx.Need<Scope>("scope",scopeId);
        Require.That(after>=0,"invalid_cursor",400);
        var grants=tx.List<Grant>("grant",scopeId);
        // Besides normal scope visibility, a recipient of a grant into a personal scope may read
        // it while RecipientAuthorizationWindow holds for that grant.
        Require.That(CanSeeScope(tx,s.IdentityId,scope)||scope.Kind=="personal"&&grants.Any(g=>g.RecipientId==s.IdentityId&&RecipientAuthorizationWindow(tx,g)),"scope_forbidden",403);
        var resources=tx.List<Resource>("resource",scopeId);
        // Resources with a pending grant to the caller become visible, so the caller can inspect
        // what it is being offered before accepting.
        var pending=grants.Where(g=>g.RecipientId==s.IdentityId&&g.State=="pending").Select(g=>g.ResourceId).ToHashSet();
        var byId=resources.ToDictionary(r=>r.Id);
        // In organization scopes a resource awaiting rotation is also directly visible to anyone
        // allowed to inspect its rotation recipients, even without read rights.
        var directlyVisible=resources.Where(r=>Rights(tx,s.IdentityId,r,null).Contains("read")||scope.Kind=="organization"&&r.RotationRequired&&CanInspectRotationRecipients(tx,s.IdentityId,r)).Select(r=>r.Id).ToHashSet();
        var visible=new HashSet<string>(directlyVisible);
        visible.UnionWith(resources.Where(r=>pending.Contains(r.Id)).Select(r=>r.Id));
        // Every ancestor of a visible resource is added, so the client receives the whole parent
        // chain needed to verify inheritance. The seen set ends the walk if a parent chain loops
        // back on itself.
        foreach(var visibleId in visible.ToArray()){
            var current=byId[visibleId];
            var seen=new HashSet<string>();
            while(current.ParentId!=null&&seen.Add(current.Id)){
                visible.Add(current.ParentId);
                current=tx.Need<Resource>("resource",current.ParentId);
            }
        }
        var lineage=new HashSet<string>();
        // For a personal scope viewed by someone other than its owner, only grants the caller
        // needs for verification are kept, not the owner's full grant list.
        if(scope.Kind=="personal"&&scope.OwnerId!=s.IdentityId){
            var allowed=grants.Where(g=>g.RecipientId==s.IdentityId||visible.Contains(g.ResourceId)&&(g.SenderId==s.IdentityId||Custodian(tx,byId[g.ResourceId])==s.IdentityId)).Select(g=>g.Id).ToHashSet();
            // A grant counts as settled once accepted or carrying an acceptance proof, or while
            // pending with a rotation proof that GrantRenewable still allows.
            bool Settled(Grant g)=>g.State=="accepted"||g.AcceptanceProof!=null||g.State=="pending"&&(g.RotationProof!=null||g.RotationProofRef!=null)&&GrantRenewable(tx,g,new HashSet<string>());
            foreach(var resource in resources.Where(r=>visible.Contains(r.Id))){
                // Directly visible resources are checked against every revision's author.
                // Resources visible only as ancestors or pending offers expose just their creation
                // proof, falling back to revision 1.
                var proofs=directlyVisible.Contains(resource.Id)
                    ?tx.List<Resource>("revision",resource.Id).Select(r=>r.Proof).Append(resource.Proof)
                    :new[]{resource.CreationProof??tx.Need<Resource>("revision",resource.Id+":1").Proof};
                var authors=proofs.Select(p=>Crypto.Text(Crypto.Peek(p),"iss")).ToHashSet();
                // Grants that gave each author a writing right on this resource or an ancestor it
                // inherits from are kept, so every signed revision can be traced to its authority.
                foreach(var g in grants.Where(g=>authors.Contains(g.RecipientId)&&Settled(g)&&InheritsFrom(tx,resource,g.ResourceId)&&SupportingRights(tx,g,resource).Overlaps(new[]{"owner","write","delete","addrecord"})))allowed.Add(g.Id);
                if(resource.ParentId is {} parentId){
                    // A child resource also needs the grant that let its creator add it to the
                    // parent: addrecord for records, owner for anything else.
                    var creator=Crypto.Text(Crypto.Peek(resource.CreationProof??tx.Need<Resource>("revision",resource.Id+":1").Proof),"iss");
                    var parent=byId[parentId];
                    var creationRight=resource.Kind=="record"?"addrecord":"owner";
                    foreach(var g in grants.Where(g=>g.RecipientId==creator&&Settled(g)&&InheritsFrom(tx,parent,g.ResourceId)&&SupportingRights(tx,g,parent).Contains(creationRight)))allowed.Add(g.Id);
                }
            }
            var byGrantId=grants.ToDictionary(g=>g.Id);
            // The kept set is closed upward along ParentGrantId, so each kept grant arrives with
            // its delegation chain within this scope.
            var queue=new Queue<string>(allowed);
            while(queue.TryDequeue(out var next)){
                var parentGrantId=byGrantId[next].ParentGrantId;
                if(parentGrantId!=null&&byGrantId.ContainsKey(parentGrantId)&&allowed.Add(parentGrantId))queue.Enqueue(parentGrantId);
            }
            // lineage gathers only the ancestors of the caller's own grants. They are disclosed
            // later even when their resources are not visible.
            var own=new Queue<string>(grants.Where(g=>g.RecipientId==s.IdentityId).Select(g=>g.Id));
            while(own.TryDequeue(out var next)){
                var parentGrantId=byGrantId[next].ParentGrantId;
                if(parentGrantId!=null&&byGrantId.ContainsKey(parentGrantId)&&lineage.Add(parentGrantId))own.Enqueue(parentGrantId);
            }
            grants=grants.Where(g=>allowed.Contains(g.Id)).ToList();
        }
        var head=Head(tx,scopeId);
        var legacy=LegacyAuthority(tx,scopeId);
        var disclosedGrantIds=grants.Where(g=>visible.Contains(g.ResourceId)||g.RecipientId==s.IdentityId||lineage.Contains(g.Id)).Select(g=>g.Id).ToHashSet();
        var items=new List<(string group,object? item)>();
        // Entries are ordered by revision and keep their position even when DisclosedAuthority
        // returns null, so the item list, and with it the digest, records withheld entries as
        // nulls.
        var entries=tx.List<AuthorityEntry>("authority-entry",scopeId).OrderBy(x=>x.Revision).Select(x=>(entry:x,disclosed:(object?)DisclosedAuthority(tx,s,scope,x,disclosedGrantIds))).ToList();
        // Only authority entries actually disclosed are passed to DisclosedGrant as resolvable
        // references.
        var resolvable=entries.Where(x=>x.disclosed!=null).Select(x=>x.entry.Id).ToHashSet(StringComparer.Ordinal);
        items.AddRange(entries.Select(x=>("statements",x.disclosed)));
        items.AddRange(legacy.Select(x=>("legacyStatements",(object?)x)));
        // A revocation is included only when the id in its proof data names a disclosed grant.
        items.AddRange(tx.List<AuthorityStatement>("revocation",scopeId).Where(v=>grants.Any(g=>disclosedGrantIds.Contains(g.Id)&&g.Id==Crypto.Text(Crypto.Peek(v.Proof).GetProperty("data"),"id"))).OrderBy(v=>v.Id,StringComparer.Ordinal).Select(v=>("revocations",(object?)v)));
        items.AddRange(resources.Where(r=>visible.Contains(r.Id)).OrderBy(r=>r.Id,StringComparer.Ordinal).Select(r=>{
            var first=tx.Get<Resource>("revision",r.Id+":1");
            return ("creations",(object?)new{r.Id,Proof=r.CreationProof??first?.Proof,Certificate=r.CreationCertificate??first?.Certificate});
        }));
        // The flag passed to DisclosedGrant is true for grants on resources the caller sees only
        // indirectly and that are not addressed to the caller.
        var disclosedGrants=grants.Where(g=>disclosedGrantIds.Contains(g.Id)).OrderBy(g=>g.Id,StringComparer.Ordinal).Select(g=>DisclosedGrant(tx,s,g,!directlyVisible.Contains(g.ResourceId)&&g.RecipientId!=s.IdentityId,resolvable)).ToList();
        items.AddRange(disclosedGrants.Select(g=>("grants",(object?)g)));
        var custodies=scope.Kind=="organization"?tx.List<RecoveryCustody>("org-recovery-custody",scopeId).Where(x=>visible.Contains(x.ResourceId)).OrderBy(x=>x.Id,StringComparer.Ordinal).ToList():new List<RecoveryCustody>();
        items.AddRange(custodies.Select(x=>("recoveryCustodies",(object?)x)));
        if(scope.Kind=="organization")
            items.AddRange(tx.List<AuthorityStatement>("org-custody-transfer",scopeId).Where(x=>Crypto.Data<RotationData>(Crypto.Peek(x.Proof)).Resources.Any(r=>visible.Contains(r.Id))).OrderBy(x=>x.Id,StringComparer.Ordinal).Select(x=>("custodyTransfers",(object?)x)));
        var pinnedGrants=new List<Grant>();
        // Migration grant pins are shown only to the scope owner or an active, unsuspended
        // organization owner. AddRange enumerates the projection at once, so pinnedGrants is
        // filled before the check below.
        if(scope.OwnerId==s.IdentityId||scope.Kind=="organization"&&tx.Get<Member>("member",scopeId+":"+s.IdentityId) is {Role:"owner",Active:true,Suspended:false})
            items.AddRange(MigrationGrantPins(tx,scopeId).Select(pin=>{
                var grant=tx.Need<Grant>("grant",pin.Id);
                pinnedGrants.Add(grant);
                return ("migrationGrants",(object?)new{pin.Id,pin.ProofHash,pin.State,Grant=grant,AcceptanceCertificate=AcceptanceCertificate(tx,grant)});
            }));
        // A client that cannot handle proof references gets status 426 whenever any grant it would
        // receive carries a RotationProofRef.
        Require.That(proofReferences||!disclosedGrants.Concat(custodies.Select(x=>x.Grant)).Concat(pinnedGrants).Any(g=>g.RotationProofRef!=null),"client_update_required",426);
        var keys=new string[items.Count];
        var sizes=new int[items.Count];
        for(var index=0;index<items.Count;index++){
            var bytes=JsonSerializer.SerializeToUtf8Bytes(items[index].item,Store.Json);
            sizes[index]=bytes.Length;
            // Each key pairs the group name with a SHA-256 of the item's serialized bytes. The
            // digest therefore changes if any item changes, moves, or moves to another group.
            keys[index]=items[index].group+":"+Crypto.B64(SHA256.HashData(bytes));
        }
        var digest=Crypto.Hash(string.Join("\n",keys));
        // A client paging with a snapshot gets status 409 when the data changed since its first
        // page, so it can restart instead of merging inconsistent pages.
        Require.That(snapshot==null||snapshot==digest,"authorization_snapshot_changed",409);
        Require.That(after<=items.Count,"invalid_cursor",400);
        var page=new Dictionary<string,object?>{
            ["maxRequestBytes"]=options.MaxRequestBytes,
            ["authorityProtocol"]=3,
            ["authorityProtocol3Enforced"]=true,
            ["maxAuthorityStatementBytes"]=MaxAuthorityStatementBytes,
            ["maxAuthorityBytes"]=MaxAuthorityBytes,
            ["maxAuthorityItems"]=MaxAuthorityItems,
            ["maxSecurityStatementBytes"]=MaxSecurityStatementBytes,
            ["proofReferences"]=true,
            ["securityAutomation"]=true,
            ["accessProtocol"]=2,
            ["authorityId"]=scope.OwnerId,
            ["authorityRevision"]=head.Revision,
            ["authorityHead"]=head.Head,
            ["migrationRequired"]=MigrationRequired(tx,scopeId),
            ["legacyStatementsHash"]=LegacyHash(legacy),
            ["snapshot"]=digest};
        // Migration roles, roots and policy are sent only with the first page.
        if(after==0){
            page["migrationRoles"]=MigrationRoles(tx,scopeId);
            page["migrationRoots"]=MigrationRoots(tx,scopeId);
            page["migrationPolicy"]=MigrationPolicy(tx,scopeId);
        }
        // Every group is present on every page, empty if needed, so clients can read each key
        // without checking for it.
        foreach(var group in new[]{"statements","legacyStatements","revocations","creations","grants","recoveryCustodies","custodyTransfers","migrationGrants"})page[group]=new List<object?>();
        // The budget starts from the serialized page header plus 1024 bytes of slack for the
        // fields added after the loop.
        long size=JsonSerializer.SerializeToUtf8Bytes(page,Store.Json).Length+1024;
        var cursor=after;
        for(;cursor<items.Count;cursor++){
            // Each page takes at least one item, even an oversized one, and then stops before
            // passing 12,582,912 bytes (12 MiB). Example: a 2,000-byte header starts at 3,024. Two
            // 6,000,000-byte items reach 12,003,024, and a following 1,000,000-byte item would
            // overflow, so cursor becomes 2.
            if(cursor>after&&size+sizes[cursor]>12582912L)break;
            ((List<object?>)page[items[cursor].group]!).Add(items[cursor].item);
            size+=sizes[cursor];
        }
        page["cursor"]=cursor;
        page["hasMore"]=cursor<items.Count;
        if(scope.Kind=="organization"){
            // Organization scopes record an observation for the resources read on this page only,
            // keyed by the cursor reached.
            var read=AuthorizationReadResources(tx,items.Skip(after).Take(cursor-after));
            if(read.Length!=0)ObserveOrganization(tx,scopeId,s.IdentityId,s.DeviceId,"authorization.page-authorized",cursor.ToString(CultureInfo.InvariantCulture),read);
        }
        return page;
    }

    /// <summary>
    /// Matches another live template of the same kind whose name equals the given one, ignoring
    /// case.
    /// </summary>
    static bool DuplicateTemplateName(OrganizationPermissionTemplate t,TemplateUpdateData data,string name)
        =>t.Id!=data.Id&&!t.Deleted&&t.Kind==data.Kind&&string.Equals(t.Name,name,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A null identity or resource filter selects every active, unsuspended member or every
    /// undeleted resource.
    /// </summary>
    static bool ReviewMember(Member m,ReviewStartData data)=>m.Active&&!m.Suspended&&(data.IdentityId==null||m.IdentityId==data.IdentityId);
    static bool ReviewResource(Resource r,ReviewStartData data)=>!r.Deleted&&(data.ResourceId==null||r.Id==data.ResourceId);
    bool ActiveMemberGrant(Store.Tx tx,Member member,Resource resource,Grant g)
        =>g.RecipientId==member.IdentityId&&GrantActive(tx,g,new HashSet<string>())&&InheritsFrom(tx,resource,g.ResourceId);
    /// <summary>
    /// Tests a mapping from identity to role for an owner who is not in the suspended set.
    /// </summary>
    static bool ActiveOwner(KeyValuePair<string,string> p,HashSet<string> suspended)=>p.Value=="owner"&&!suspended.Contains(p.Key);

    /// <summary>
    /// When the source is "server", only server incidents match; any other source matches open
    /// incidents from every source.
    /// </summary>
    static bool OpenIncident(SecurityIncident i,string identity,string source)
        =>i.IdentityId==identity&&i.Status!="closed"&&(source!="server"||i.Source=="server");
    /// <summary>
    /// Sort key: the named incident first, then server incidents, then all others.
    /// </summary>
    static int IncidentOrder(SecurityIncident i,string id)=>i.Id==id?0:i.Source=="server"?1:2;
    static bool OpenClientIncident(SecurityIncident i,string identity)=>i.IdentityId==identity&&i.Status!="closed"&&i.Source!="server";
    /// <summary>
    /// Held means addressed to the identity and either accepted or carrying a non-empty offer.
    /// </summary>
    static bool HeldGrant(Grant g,string identity)=>g.RecipientId==identity&&(g.Offer!=""||g.State=="accepted");
    /// <summary>
    /// When adopting, a grant also belongs to the incident if its revocation proof is the
    /// incident's existing proof.
    /// </summary>
    static bool IncidentGrant(Store.Tx tx,Grant g,string identity,bool adopting,SecurityIncident existing)
        =>g.RecipientId==identity||g.SenderId==identity&&NeverAcceptedOffer(tx,g)||adopting&&GrantRevocationProof(tx,g)==existing.Proof;
}
