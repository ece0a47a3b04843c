/*
 * Server-side vault operations on a scope's authority and governance state, each run inside a
 * store transaction (Mutate for signed mutations, store.Run for the governance read).
 * FenceRotation checks a detached, device-signed key-rotation proof against the signed fence
 * request and records a rate-limited rotation fence. UpgradeAuthorization and CheckpointAuthority
 * move legacy grants, roles, roots and policy into the authority log, and both only pass when the
 * client's signed view equals what the server recomputes. AuthorizationDocumentUsage estimates the
 * byte size and entry count of a scope's authorization document. Governance returns a byte-bounded
 * page of team, template, review and approval records, pinned to a snapshot hash.
 */
using Dapper;
using Fido2NetLib;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NSec.Cryptography;
using OtpNet;
using PasswordVault.Server;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.RateLimiting;
namespace PasswordVault.Server;
public sealed partial class VaultService
{
    /// <summary>
    /// Accepts a fence for one pending rotation. The rotation proof itself travels outside the
    /// signed action and must hash to the rotationHash that the action signs.
    /// </summary>
    public object FenceRotation(Session session, SignedRequest request) => Mutate(session,request,"keys.rotation-fence",(tx,action) =>
    {
     var scope=Crypto.Text(action.Data,"scopeId");Auth.Access(tx,session,scope);NeedScope(tx,session.IdentityId,scope);
     var id=Require.Id(Crypto.Text(action.Data,"rotationId"));var hash=Crypto.Text(action.Data,"rotationHash");
     // The hash must decode to exactly 32 bytes before it is compared with Crypto.Hash of the
     // proof further down.
     Require.That(Crypto.Decode(hash).Length==32,"invalid_rotation_hash",400);
     JsonElement resourcesValue;Require.That(action.Data.TryGetProperty("resourceIds",out resourcesValue)&&resourcesValue.ValueKind==JsonValueKind.Array,"invalid_rotation_resources",400);
     string[]ids=JsonSerializer.Deserialize<string[]>(resourcesValue,Crypto.SignedJson)??Array.Empty<string>();
     // Between 1 and 200 ids, with no duplicates, so the ordinal set comparison with the proof's
     // resources on the next checks is exact.
     Require.That(ids.Length>0&&ids.Length<=200&&ids.Distinct().Count()==ids.Length,"invalid_rotation_resources",400);
     foreach(var candidateId in ids){var candidate=tx.Need<Resource>("resource",Require.Id(candidateId));
      // For every resource, the caller must not be explicitly excluded as custodian, and must
      // either be its custodian or hold recovery rotation authority through one of its inherited
      // grants.
      Require.That(candidate.ScopeId==scope&&!CustodianExplicitlyExcluded(tx,session.IdentityId,candidate)&&(Custodian(tx,candidate)==session.IdentityId||InheritedGrants(tx,candidate).Any(g=>RecoveryRotationAuthority(tx,session.IdentityId,candidate,g))),"rotation_custodian_required",403);
     }
     // Looks for an authority entry already in the log whose issuer and jti match this caller and
     // rotation id.
     var existing=tx.List<AuthorityEntry>("authority-entry",scope).FirstOrDefault(entry=>{var peek=Crypto.Peek(entry.Proof);return Crypto.Text(peek,"iss")==session.IdentityId&&Crypto.Text(peek,"jti")==id;});
     // When such an entry exists, a matching proof hash means the rotation was already applied,
     // and any other hash means the id was reused for different content.
     Require.That(existing==null,existing!=null&&Crypto.Hash(existing.Proof)!=hash?"rotation_identity_mismatch":"rotation_already_applied",409);
     // An embedded rotationProof is rejected. The detached proof must be non-empty and no larger
     // than MaxAuthorityStatementBytes.
     JsonElement projection;Require.That(!action.Data.TryGetProperty("rotationProof",out projection),"rotation_proof_must_be_detached",400);Require.That(request.RotationProof is{Length:>0}&&request.RotationProof.Length<=MaxAuthorityStatementBytes,"rotation_pending_proof_required",400);var proof=request.RotationProof;
     // The device is looked up from the proof's unverified sub claim, keyed as identity:device,
     // and the proof is then verified with that device's content key.
     var peek=Crypto.Peek(proof);string deviceId=Crypto.Text(peek,"sub");var device=tx.Need<Device>("device",session.IdentityId+":"+deviceId);
     var signed=Crypto.Verify(proof,device.ContentKey,"pv-action+jwt");
     // The proof must be a keys.rotate action by this caller for this rotation id, addressed to
     // this server's /v1 origin, and made by a device in the caller's organization. It may be
     // issued at most 30 later than the fence action, with a lifetime bounded by 300.
     Require.That(Crypto.Hash(proof)==hash&&Crypto.Text(signed,"iss")==session.IdentityId&&Crypto.Text(signed,"jti")==id&&Crypto.Text(signed,"op")=="keys.rotate"&&Crypto.Text(signed,"aud")==options.PublicOrigin+"/v1"&&device.OrganizationId==session.OrganizationId&&Crypto.Number(signed,"iat")<=Crypto.Number(Crypto.Peek(action.Signed),"iat")+30&&Crypto.HasBoundedLifetime(Crypto.Number(signed,"iat"),Crypto.Number(signed,"exp"),300),"rotation_identity_mismatch",409);
     var data=signed.GetProperty("data");var pending=Crypto.Data<RotationData>(signed);
     // The proof's data must carry no projection, must name the same scope and exactly the same
     // resource ids (ordinal sort, then compare), and must not be ahead of the fence action's
     // authorityRevision.
     Require.That(!data.TryGetProperty("projection",out projection)&&Crypto.Text(data,"scopeId")==scope&&pending.Resources.Length==ids.Length&&pending.Resources.All(r=>r.ScopeId==scope)&&pending.Resources.Select(r=>r.Id).Order(StringComparer.Ordinal).SequenceEqual(ids.Order(StringComparer.Ordinal))&&Crypto.Number(data,"authorityRevision")<=Crypto.Number(action.Data,"authorityRevision"),"rotation_identity_mismatch",409);
     // Because the fence id is derived from scope, caller, device and rotation id, the same
     // rotation from the same device can be fenced only once.
     string fenceId=Crypto.Hash(scope+":"+session.IdentityId+":"+deviceId+":"+id);
     Require.That(tx.Get<RotationFence>("rotation-fence",fenceId)==null,"rotation_already_fenced",409);
     // Each caller may create at most one fence per scope within 60 of Crypto.Now.
     Require.That(!tx.List<RotationFence>("rotation-fence",scope).Any(f=>f.ActorId==session.IdentityId&&f.Created>Crypto.Now-60),"rotation_fence_rate_limited",429);
     // Security capacity is reserved only for an active, unsuspended organization owner or admin
     // rotating share-less resources that are all flagged RotationRequired. Every other case needs
     // ordinary capacity.
     if(tx.Need<Scope>("scope",scope).Kind=="organization"&&tx.Get<Member>("member",scope+":"+session.IdentityId) is{Active:true,Suspended:false,Role:"owner" or "admin"}&&pending.ShareId==null&&ids.All(id=>tx.Need<Resource>("resource",id).RotationRequired))tx.ReserveSecurityCapacity();else tx.RequireOrdinaryCapacity();
     tx.Put("rotation-fence",fenceId,scope,new RotationFence(fenceId,scope,session.IdentityId,hash,Crypto.Now));
     return new{accepted=true,rotationId=id,rotationHash=hash};
    });
    /// <summary>
    /// Converts legacy grants under an administrative MFA code. In an organization scope an admin
    /// must do this; in a personal scope only its owner may.
    /// </summary>
    public object UpgradeAuthorization(Session session,SignedRequest request,string code)=>Mutate(session,request,"organization.authorization-upgrade",(tx,action)=>{
     ValidateAuthorityProtocolMarker(action.Data);var scope=Crypto.Text(action.Data,"scopeId");var state=tx.Need<Scope>("scope",scope);if(state.Kind=="organization")Admin(tx,session.IdentityId,scope,true);else Require.That(state.Kind=="personal"&&state.OwnerId==session.IdentityId,"personal_owner_required",403);auth.AdministrativeMfa(tx,session.IdentityId,code);
     JsonElement supplied;Require.That(action.Data.TryGetProperty("legacyGrants",out supplied)&&supplied.ValueKind==JsonValueKind.Array,"authorization_upgrade_changed",409);var expected=JsonSerializer.Deserialize<AuthorityGrantPin[]>(supplied,Crypto.SignedJson)??Array.Empty<AuthorityGrantPin>();
     var pins=MigrationGrantPins(tx,scope);var priorPins=new Dictionary<string,AuthorityGrantPin>();
     // Replays earlier upgrade entries in revision order, so for each grant id the pin from the
     // latest upgrade is the one kept.
     foreach(var entry in tx.List<AuthorityEntry>("authority-entry",scope).OrderBy(e=>e.Revision)){var priorPeek=Crypto.Peek(entry.Proof);if(Crypto.Text(priorPeek,"op")!="organization.authorization-upgrade")continue;
      foreach(var pin in JsonSerializer.Deserialize<AuthorityGrantPin[]>(priorPeek.GetProperty("data").GetProperty("legacyGrants"),Crypto.SignedJson)??Array.Empty<AuthorityGrantPin>())priorPins[pin.Id]=pin;}
     // The client's pins must match the server's pins position by position, with the same id and
     // proof hash and with the state that ExpectedMigrationPinState derives from the current and
     // prior pin.
     Require.That(expected.Length==pins.Length&&expected.Zip(pins).All(pair=>pair.First.Id==pair.Second.Id&&pair.First.ProofHash==pair.Second.ProofHash&&pair.First.State==ExpectedMigrationPinState(pair.Second,priorPins.GetValueOrDefault(pair.Second.Id))),"authorization_upgrade_changed",409);
     // Extends the revoked set to descendants by repeating passes until one pass adds nothing. For
     // example, with A revoked, B under A and C under B, B and C are both added, however the list
     // is ordered.
     var revoking=expected.Where(p=>p.State=="revoked").Select(p=>p.Id).ToHashSet();var grants=tx.List<Grant>("grant",scope);bool changed;do{changed=false;foreach(var grant in grants)if(grant.ParentGrantId is{} parent&&revoking.Contains(parent)&&revoking.Add(grant.Id))changed=true;}while(changed);
     // Only pending or accepted grants are rewritten. Grants already in other states keep their
     // records.
     var revoked=grants.Where(g=>revoking.Contains(g.Id)&&g.State is "pending" or "accepted").ToArray();
     RequireRevocationCustodyPreserved(tx,scope,revoked);
     // Resources that are not deleted and that inherit from any revoked grant's resource are
     // flagged for key rotation.
     var rotationImpacted=tx.List<Resource>("resource",scope).Where(r=>!r.Deleted&&revoked.Any(g=>InheritsFrom(tx,r,g.ResourceId))).ToArray();
     foreach(var grant in revoked)tx.Put("grant",grant.Id,scope,grant with{State="revoked",RevocationProof=null,RevocationCertificate=null,RevocationProofRef=action.Id});foreach(var resource in rotationImpacted)tx.Put("resource",resource.Id,scope,resource with{RotationRequired=true});
     // The signed approvalBindingRevision must equal the scope head revision as read here, after
     // the grant and resource writes.
     Require.That(Crypto.Number(action.Data,"approvalBindingRevision")==Head(tx,scope).Revision,"authorization_upgrade_changed",409);
     // Emergency recovery needs an organization with two-person approval, a caller who is a
     // governance owner, and exactly one active, unsuspended owner.
     if(action.Data.TryGetProperty("emergencyRecovery",out var recovery)&&recovery.ValueKind==JsonValueKind.True)Require.That(state.Kind=="organization"&&GovernancePolicy(tx,scope).TwoPersonApproval&&GovernanceOwner(tx,scope,session.IdentityId)&&tx.List<Member>("member",scope).Count(m=>m.Active&&!m.Suspended&&m.Role=="owner")==1,"emergency_recovery_unavailable",409);
     // In personal scopes, a resource whose current epoch proof is a keys.rotate action with no
     // authority disclosure stored under that proof's hash is flagged for rotation.
     if(state.Kind=="personal")foreach(var resource in tx.List<Resource>("resource",scope).Where(r=>!r.Deleted)){var truth=WithEpochProof(tx,resource);var truthProof=truth.EpochProof??resource.Proof;if(Crypto.Text(Crypto.Peek(truthProof),"op")=="keys.rotate"&&tx.Get<AuthorityDisclosure>("authority-disclosure",Crypto.Hash(truthProof))==null)tx.Put("resource",resource.Id,scope,resource with{RotationRequired=true});}
     return new{accepted=true};
    });
    /// <summary>
    /// Creates revision 0 of an organization's authority log from its legacy state. The signed
    /// roles, roots, policy and legacy hash must equal what the server recomputes.
    /// </summary>
    public object CheckpointAuthority(Session s,SignedRequest req,string code)=>Mutate(s,req,"organization.authority-checkpoint",(tx,a)=>{var scope=Crypto.Text(a.Data,"scopeId");Auth.Access(tx,s,scope);var state=tx.Need<Scope>("scope",scope);Require.That(state.Kind=="organization","organization_checkpoint_required",403);
     // The founder counts as gone after the owners removed them, or after their suspension plus
     // a "removed" role.
     var statements=LegacyAuthority(tx,scope);var roles=MigrationRoles(tx,scope);var owners=LegacyOwners(statements,state.OwnerId);var succession=LegacyFounderSuccession(statements,owners,state.OwnerId);var finalRemoval=succession.Revoked||(succession.Suspended&&roles.Any(r=>r.IdentityId==state.OwnerId&&r.Role=="removed"));
     // Only the founder, or after final removal a legacy owner who also holds the owner role and
     // is an available member, may checkpoint. It must happen before any authority revision
     // exists.
     Require.That(state.OwnerId==s.IdentityId||(finalRemoval&&owners.Contains(s.IdentityId)&&roles.Any(r=>r.IdentityId==s.IdentityId&&r.Role=="owner")&&AvailableMember(tx,scope,s.IdentityId)),"founder_checkpoint_required",403);Require.That(Head(tx,scope).Revision==0,"authority_already_initialized",409);auth.AdministrativeMfa(tx,s.IdentityId,code);
     // The action must claim revision 0 and carry an explicit null authorityPrevious, not simply
     // omit it.
     Require.That(Crypto.Number(a.Data,"authorityRevision")==0&&a.Data.TryGetProperty("authorityPrevious",out var previous)&&previous.ValueKind==JsonValueKind.Null,"authority_revision_conflict",409);
     Require.That(Crypto.Text(a.Data,"legacyStatementsHash")==LegacyHash(statements),"authority_checkpoint_changed",409);
     var suppliedRoles=JsonSerializer.Deserialize<AuthorityRole[]>(a.Data.GetProperty("roles"),Crypto.SignedJson)??Array.Empty<AuthorityRole>();Require.That(suppliedRoles.SequenceEqual(roles),"authority_checkpoint_changed",409);
     Require.That(a.Data.TryGetProperty("rootCreations",out var creations)&&creations.ValueKind==JsonValueKind.Array,"authority_checkpoint_changed",409);
     var suppliedRoots=JsonSerializer.Deserialize<AuthorityRoot[]>(creations,Crypto.SignedJson)??Array.Empty<AuthorityRoot>();Require.That(suppliedRoots.SequenceEqual(MigrationRoots(tx,scope)),"authority_checkpoint_changed",409);
     // The policy is compared field by field (revision, verifiedOnly and proof as text) against
     // the server policy serialized with Store.Json.
     var expectedPolicy=JsonSerializer.SerializeToElement(MigrationPolicy(tx,scope),Store.Json);var supplied=a.Data.GetProperty("policy");Require.That(Crypto.Number(supplied,"revision")==expectedPolicy.GetProperty("revision").GetInt64()&&Crypto.Boolean(supplied,"verifiedOnly")==expectedPolicy.GetProperty("verifiedOnly").GetBoolean()&&supplied.GetProperty("proof").ToString()==expectedPolicy.GetProperty("proof").ToString(),"authority_checkpoint_changed",409);
     // Stores the legacy statements under the scope id, which also marks the scope as checkpointed
     // for AuthorizationDocumentUsage.
     tx.Put("authority-legacy",scope,scope,new AuthorityLegacy(scope,statements));
     // Member verifications are cleared, with a ProfileRevision bump so the change is visible.
     // Every unconsumed invite is consumed.
     foreach(var member in tx.List<Member>("member",scope).Where(m=>m.Verification!=null))tx.Put("member",member.Id,scope,member with{Verification=null,ProfileRevision=member.ProfileRevision+1});
     foreach(var invite in tx.List<Invite>("invite",scope).Where(i=>!i.Consumed))tx.Put("invite",invite.Id,scope,invite with{Consumed=true});
     AppendAuthority(tx,a,scope);return Head(tx,scope);});
    /// <summary>
    /// Returns the total estimated bytes and the entry count for the scope's authorization
    /// document, including grant pins.
    /// </summary>
    internal static (long Bytes, long Count) AuthorizationDocumentUsage(Store.Tx tx,string scope)
    {
     var entries=tx.AuthorizationEntrySizes(scope,Head(tx,scope).Revision==0);var roles=MigrationRoles(tx,scope);
     // Before a checkpoint stores the legacy snapshot, the statements it would capture (member
     // verifications, sharing policy proof, legacy containments) are added as entries.
     if(Head(tx,scope).Revision==0&&tx.Get<AuthorityLegacy>("authority-legacy",scope)==null)
     {
      foreach(var member in tx.List<Member>("member",scope))if(member.Verification is{} v)entries.Add(JsonSerializer.SerializeToUtf8Bytes(new AuthorityStatement(Crypto.Hash(v.Proof),scope,v.Proof,v.Certificate),Store.Json).LongLength);
      var policy=tx.Get<SharingPolicy>("sharing-policy",scope);if(policy?.Proof is{} sharedProof&&policy.Certificate is{} sharedCertificate)entries.Add(JsonSerializer.SerializeToUtf8Bytes(new AuthorityStatement(Crypto.Hash(sharedProof),scope,sharedProof,sharedCertificate),Store.Json).LongLength);
      foreach(var containment in LegacyContainments(tx,scope))entries.Add(JsonSerializer.SerializeToUtf8Bytes(containment,Store.Json).LongLength);
     }
     // Root metadata is counted only for organization scopes. Personal scopes add zero bytes.
     var roots=tx.Need<Scope>("scope",scope).Kind=="organization"?tx.AuthorizationRootMetadataBytes(scope):(Bytes:0L,Count:0L);
     long metadata=4096+JsonSerializer.SerializeToUtf8Bytes(roles,Store.Json).LongLength+roots.Bytes+JsonSerializer.SerializeToUtf8Bytes(MigrationPolicy(tx,scope),Store.Json).LongLength;
     var pins=MigrationGrantPins(tx,scope);
     foreach(var pin in pins){var grant=tx.Need<Grant>("grant",pin.Id);entries.Add(JsonSerializer.SerializeToUtf8Bytes(new{id=pin.Id,proofHash=pin.ProofHash,state=pin.State,grant,acceptanceCertificate=AcceptanceCertificate(tx,grant)},Store.Json).LongLength);}
     // Adds one byte per entry, plus padding of 4096 × (sum / 6,291,456 + 2). For example, a sum
     // of 10,000,000 pads by 4096 × 3 = 12,288.
     long sum=entries.Sum()+entries.Count;long padded=4096*((sum/6_291_456)+2);return (metadata+sum+padded,entries.Count);
    }
    /// <summary>
    /// When no policy is stored, a default policy built in place is returned, so callers never
    /// receive null.
    /// </summary>
    private static OrganizationSecurityPolicy GovernancePolicy(Store.Tx tx,string scope)=>tx.Get<OrganizationSecurityPolicy>("org-security-policy",scope)??new(scope,0,false,false,168,90,0,null,null);
    /// <summary>
    /// Requires an active, unsuspended owner membership and also an account that is not suspended
    /// server-wide.
    /// </summary>
    private static bool GovernanceOwner(Store.Tx tx,string scope,string identity)=>tx.Get<Member>("member",scope+":"+identity) is {Active:true,Suspended:false,Role:"owner"} && !ServerPolicy.Account(tx,identity).Suspended;
    /// <summary>
    /// Rejects blank names, names over 100 characters after trimming, and names containing any
    /// control character, then returns the trimmed value. For example, "  Ops  " becomes "Ops".
    /// </summary>
    private static string GovernanceName(string value){Require.That(!string.IsNullOrWhiteSpace(value)&&value.Trim().Length<=100&&!value.Any(char.IsControl),"invalid_governance_name",400);return value.Trim();}
    /// <summary>
    /// The actor is the signed action's issuer. The audit record is keyed by action id, and the
    /// same proof and device certificate are emitted as a governance event.
    /// </summary>
    private static void GovernanceAudit(Store.Tx tx,ActionProof action,string scope,string operation,string target){var actor=Crypto.Text(Crypto.Peek(action.Signed),"iss");tx.Put("org-governance-audit",action.Id,scope,new OrganizationGovernanceAudit(action.Id,scope,actor,operation,target,Crypto.Now,action.Signed,action.Device.Certificate));tx.Emit(scope,"governance",target,"*",new{operation,proof=action.Signed,certificate=action.Device.Certificate});}
    /// <summary>
    /// Pages governance records for an admin. Passing the snapshot from an earlier page makes the
    /// call fail with governance_snapshot_changed if any record or the policy revision has changed.
    /// </summary>
    public object Governance(Session session,string scope,int after=0,int limit=100,string?snapshot=null)=>store.Run(tx=>{Auth.Access(tx,session,scope);Admin(tx,session.IdentityId,scope,false);Require.That(after>=0&&limit>=1&&limit<=100,"invalid_page",400);var policy=GovernancePolicy(tx,scope);
     var rows=new List<(string Kind,string Id,long Revision,object Document)>();
     rows.AddRange(tx.List<OrganizationTeam>("org-team",scope).Select(x=>("teams",x.Id,x.Revision,(object)x)));rows.AddRange(tx.List<OrganizationPermissionTemplate>("org-template",scope).Select(x=>("templates",x.Id,x.Revision,(object)x)));rows.AddRange(tx.List<OrganizationReview>("org-review",scope).Select(x=>("reviews",x.Id,x.Revision,(object)x)));rows.AddRange(tx.List<OrganizationApproval>("org-approval",scope).Select(x=>("approvals",x.Id,x.Revision,(object)x)));
     // Rows are sorted ordinally by kind, then id, so cursor positions stay stable. The snapshot
     // hashes scope, policy revision and each row's kind, id and revision.
     rows=rows.OrderBy(x=>x.Kind,StringComparer.Ordinal).ThenBy(x=>x.Id,StringComparer.Ordinal).ToList();var expected=Crypto.Hash(JsonSerializer.Serialize(new{scopeId=scope,policyRevision=policy.Revision,entries=rows.Select(x=>new{kind=x.Kind,id=x.Id,revision=x.Revision})}, Store.Json));Require.That(snapshot==null||snapshot==expected,"governance_snapshot_changed",409);var documents=new Dictionary<string,object>{["policy"]=policy,["snapshot"]=expected,["teams"]=new List<object>(),["templates"]=new List<object>() ,["reviews"]=new List<object>(),["approvals"]=new List<object>()};
     // Page bytes start at 4096. The cursor may equal the row count, which yields an empty last
     // page.
     Require.That(after<=rows.Count,"invalid_cursor",400);int i=after;long total=4096;
     while(i<rows.Count&&i-after<limit)
     {
      var row=rows[i];int size=JsonSerializer.SerializeToUtf8Bytes(row.Document,Store.Json).Length;
      Require.That(size<=62_914_560,"governance_document_capacity",413);
      // The first row of a page is always included. Later rows stop the page once the total would
      // pass 8,388,608. For example, 4,096 + 5,000,000 + 4,000,000 exceeds that limit, so the page
      // ends after one row.
      if(i>after&&total+size>8_388_608)break;
      ((List<object>)documents[row.Kind]).Add(row.Document);total+=size;i++;
     }
     // The cursor is the index of the first row not returned, and hasMore is true while rows
     // remain past it.
     documents["cursor"]=i;documents["hasMore"]=i<rows.Count;return documents;});
}
