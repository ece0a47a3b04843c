/*
 * Applies signed governance actions inside a store transaction for teams, permission templates,
 * access reviews and the security policy. Each one decodes the action data, validates it and
 * checks a base revision against the stored record. It then writes a new record that carries the
 * signed proof and the device certificate. Access reviews move from start through per-item
 * attestation to close, and each step raises the revision so that concurrent writers conflict. The
 * static helpers reduce an approval target to fixed fields for each operation and hash it as
 * canonical JSON, so an approval decision can be matched to the target it signed.
 */
using System.Text.Json;

namespace PasswordVault.Server;

public sealed partial class VaultService
{
    /// <summary>
    /// Creates, updates or soft-deletes a team keyed by scope and id. The base revision must equal
    /// the stored revision, or 0 when no team exists, so a first write sends 0 and stores revision
    /// 1. Member ids are capped at 1000 and must be distinct even when deleting, but availability
    /// is checked only for a live team.
    /// </summary>
    private OrganizationTeam UpdateTeam(Store.Tx tx, ActionProof action){
        TeamUpdateData data=Data<TeamUpdateData>(action);Require.Id(data.Id);
        string name=GovernanceName(data.Name);
        Require.That(data.MemberIds.Length<=1000 && data.MemberIds.Distinct().Count()==data.MemberIds.Length,"invalid_team_members",400);
        foreach(string memberId in data.Deleted?[]:data.MemberIds){Require.Id(memberId);Require.That(AvailableMember(tx,data.ScopeId,memberId),"team_member_unavailable",409);}
        string key=data.ScopeId+":"+data.Id;var old=tx.Get<OrganizationTeam>("org-team",key);Require.That((old?.Revision??0)==data.BaseRevision,"revision_conflict",409);
        // Name clashes are case-insensitive and count only other non-deleted teams in the scope. A
        // clash is allowed only when every clashing team is in AuthorityIgnoredTeams.
        var collisions=tx.List<OrganizationTeam>("org-team",data.ScopeId).Where(t=>t.Id!=data.Id && !t.Deleted && string.Equals(t.Name,name,StringComparison.OrdinalIgnoreCase)).ToArray();
        if(collisions.Length>0){var ignored=AuthorityIgnoredTeams(tx,data.ScopeId);Require.That(collisions.All(t=>ignored.Contains(t.Id)),"team_name_taken",409);}
        long revision=data.BaseRevision+1;string[] members=data.Deleted?[]:data.MemberIds.Order(StringComparer.Ordinal).ToArray();
        // A member keeps their earlier join revision only if the old record was live and listed
        // them. New members, and everyone on a team recreated after deletion, get the new
        // revision. Example: old revision 4 with alice since 2, updated at base 4 to add bob,
        // gives alice 2 and bob 5.
        var since=members.ToDictionary(id=>id,id=>old is {Deleted:false} && old.MemberSince.TryGetValue(id,out var at)?at:revision);
        var team=new OrganizationTeam(data.Id,data.ScopeId,name,members,since,revision,data.Deleted,action.Signed,action.Device.Certificate);
        tx.Put("org-team",key,data.ScopeId,team);return team;
    }
    /// <summary>
    /// Uses the same revision rule as teams. Rights are sorted ordinally so that equal sets are
    /// stored identically, and a deleted template keeps its name but stores an empty rights array.
    /// </summary>
    private OrganizationPermissionTemplate UpdatePermissionTemplate(Store.Tx tx,ActionProof action){
        var data=Data<TemplateUpdateData>(action);Require.Id(data.Id);string name=GovernanceName(data.Name);
        // Rights must suit the template's kind, without repeats; a deleted template stores none.
        Require.That(data.Kind is "group" or "record" && (data.Deleted || data.Rights.Length>0 && data.Rights.Distinct().Count()==data.Rights.Length && data.Rights.All((data.Kind=="group"?GroupRights:RecordRights).Contains)),"invalid_template",400);
        string key=data.ScopeId+":"+data.Id;var old=tx.Get<OrganizationPermissionTemplate>("org-template",key);Require.That((old?.Revision??0)==data.BaseRevision,"revision_conflict",409);
        Require.That(!tx.List<OrganizationPermissionTemplate>("org-template",data.ScopeId).Any(t=>DuplicateTemplateName(t,data,name)),"template_name_taken",409);
        var template=new OrganizationPermissionTemplate(data.Id,data.ScopeId,name,data.Kind,data.Deleted?[]:data.Rights.Order(StringComparer.Ordinal).ToArray(),data.BaseRevision+1,data.Deleted,action.Signed,action.Device.Certificate);
        tx.Put("org-template",key,data.ScopeId,template);return template;
    }
    /// <summary>
    /// Snapshots every member and resource pair in the scope that currently has rights, optionally
    /// narrowed to one member and/or one resource, as undecided review items. Reviewers default to
    /// the caller, and each must be an available member whose role is owner or admin.
    /// </summary>
    private OrganizationReview StartAccessReview(Store.Tx tx,Session session,ActionProof action){
        var data=Data<ReviewStartData>(action);Require.Id(data.Id);string title=GovernanceName(data.Title);
        string[] reviewers=data.ReviewerIds??[session.IdentityId];Require.That(reviewers.Length is>=1 and<=20 && reviewers.Distinct().Count()==reviewers.Length,"invalid_reviewers",400);
        foreach(string reviewer in reviewers)Require.That(AvailableMember(tx,data.ScopeId,reviewer) && tx.Get<Member>("member",data.ScopeId+":"+reviewer)?.Role is "owner" or "admin","reviewer_unavailable",409);
        // The deadline must be after Crypto.Now and no more than 366*86400+30 beyond it.
        Require.That(data.DueAt>Crypto.Now && data.DueAt<=Crypto.Now+366L*86400+30,"invalid_review_deadline",400);
        Require.That(action.Signed.Length<=8192,"review_proof_capacity",413);
        // The identity filter only requires that a member record exists, not that the member is
        // available.
        if(data.IdentityId!=null)Require.That(tx.Get<Member>("member",data.ScopeId+":"+Require.Id(data.IdentityId))!=null,"review_member_not_found",404);
        if(data.ResourceId!=null){var target=tx.Get<Resource>("resource",Require.Id(data.ResourceId));Require.That(target!=null && target.ScopeId==data.ScopeId && !target.Deleted,"review_resource_not_found",404);}
        string key=data.ScopeId+":"+data.Id;Require.That(tx.Get<OrganizationReview>("org-review",key)==null,"review_exists",409);
        var items=new List<OrganizationReviewItem>();
        // Members and resources are both sorted ordinally, so items come out in a fixed
        // resource-then-member order for the same data.
        var members=tx.List<Member>("member",data.ScopeId).Where(m=>data.IdentityId==null||m.IdentityId==data.IdentityId).OrderBy(m=>m.IdentityId,StringComparer.Ordinal).ToArray();
        var grants=tx.List<Grant>("grant",data.ScopeId);
        foreach(Resource resource in tx.List<Resource>("resource",data.ScopeId).Where(r=>!r.Deleted && (data.ResourceId==null||r.Id==data.ResourceId)).OrderBy(r=>r.Id,StringComparer.Ordinal)){
            foreach(Member member in members){
                string[] rights=Rights(tx,member.IdentityId,resource).Order(StringComparer.Ordinal).ToArray();if(rights.Length==0)continue;
                // Pairs with no rights are skipped before this check, so only real items count.
                // The check runs before each add, which caps a review at 5000 items and stops an
                // over-broad review early.
                Require.That(items.Count<5000,"review_capacity_narrow_filters",413);
                // Sources are unexpired grants on the resource or an ancestor it inherits from, either
                // given directly or given through a non-deleted team that includes the member.
                string[] sources=grants.Where(g=>InheritsFrom(tx,resource,g.ResourceId) && (g.ExpiresAt is null || g.ExpiresAt>Crypto.Now)
                    && (g.RecipientId==member.IdentityId || g.TeamId!=null&&tx.Get<OrganizationTeam>("org-team",data.ScopeId+":"+g.TeamId)is{Deleted:false}t && t.MemberIds.Contains(member.IdentityId))).Select(g=>g.Id).Order(StringComparer.Ordinal).ToArray();
                items.Add(new(member.IdentityId,resource.Id,rights,sources,null,null,null,null));
            }
        }
        var review=new OrganizationReview(data.Id,data.ScopeId,title,session.IdentityId,Crypto.Now,data.DueAt,1,"open",items.ToArray(),action.Signed,action.Device.Certificate,reviewers,data.IdentityId,data.ResourceId);
        // A second cap applies to the serialized review, which must be at most 4194304 bytes even
        // when the item count fits.
        Require.That(JsonSerializer.SerializeToUtf8Bytes(review,Store.Json).Length<=4194304,"review_capacity_narrow_filters",413);
        tx.Put("org-review",key,data.ScopeId,review);return review;
    }
    /// <summary>
    /// Records one decision on one item. Because the base revision must match the review's
    /// revision, two reviewers attesting against the same revision conflict, and the second must
    /// reload. When ReviewerIds is null, any caller may attest.
    /// </summary>
    private OrganizationReview AttestAccessReview(Store.Tx tx,Session session,ActionProof action){
        var data=Data<ReviewAttestData>(action);Require.That(action.Signed.Length<=8192,"review_proof_capacity",413);Require.That(data.Decision is "retain" or "revoke" && data.Note.Length<=500,"invalid_review_decision",400);
        string key=data.ScopeId+":"+Require.Id(data.Id);var review=tx.Need<OrganizationReview>("org-review",key);
        Require.That(review.State=="open" && review.Revision==data.BaseRevision,"review_revision_conflict",409);
        Require.That(review.ReviewerIds==null || review.ReviewerIds.Contains(session.IdentityId),"assigned_reviewer_required",403);
        var item=review.Items.SingleOrDefault(i=>i.IdentityId==data.IdentityId && i.ResourceId==data.ResourceId);Require.That(item!=null,"review_item_not_found",404);
        var resource=tx.Get<Resource>("resource",data.ResourceId);
        // Retain is accepted only while current rights exactly equal the snapshot. Revoke is not
        // checked here, because closing verifies that the rights are gone.
        if(data.Decision=="retain")Require.That(resource!=null && !resource.Deleted && resource.ScopeId==data.ScopeId && Rights(tx,data.IdentityId,resource).SetEquals(item.Rights),"review_access_changed",409);
        // The item is matched by reference, so only that entry changes. Attesting the same item
        // again overwrites its earlier decision and proof.
        var next=review with{Revision=review.Revision+1,Items=review.Items.Select(i=>i!=item?i:i with{Decision=data.Decision,Note=data.Note,ReviewerId=session.IdentityId,DecisionProof=action.Signed}).ToArray()};
        tx.Put("org-review",key,data.ScopeId,next);return next;
    }
    /// <summary>
    /// Closes a review only when every item has a decision that the live state bears out. A
    /// retained item must still hold exactly its snapshot rights. A revoked item must hold none,
    /// where a missing, deleted or out-of-scope resource counts as none. A revoked item on a live
    /// resource must also not still need rotation.
    /// </summary>
    private OrganizationReview CloseAccessReview(Store.Tx tx,ActionProof action){
        var data=Data<ReviewCloseData>(action);string key=data.ScopeId+":"+Require.Id(data.Id);var review=tx.Need<OrganizationReview>("org-review",key);
        Require.That(review.State=="open" && review.Revision==data.BaseRevision,"review_revision_conflict",409);
        foreach(var item in review.Items){Require.That(item.Decision!=null,"review_incomplete",409);var resource=tx.Get<Resource>("resource",item.ResourceId);var rights=resource!=null && !resource.Deleted && resource.ScopeId==data.ScopeId?Rights(tx,item.IdentityId,resource):new HashSet<string>();Require.That(item.Decision=="revoke"?rights.Count==0:rights.SetEquals(item.Rights),item.Decision=="revoke"?"review_revocation_pending":"review_access_changed",409);if(item.Decision=="revoke")Require.That(resource==null||resource.Deleted||!resource.RotationRequired,"review_rotation_pending",409);}
        var next=review with{State="closed",Revision=review.Revision+1};tx.Put("org-review",key,data.ScopeId,next);return next;
    }
    private OrganizationSecurityPolicy UpdateSecurityPolicy(Store.Tx tx,ActionProof action){
        // Any data field outside this list fails before decoding, so unknown settings cannot slip
        // through unnoticed.
        var allowed=new HashSet<string>{"scopeId","baseRevision","twoPersonApproval","requireTemporaryAccess","maxTemporaryAccessHours","accessReviewDays","minimumRecoveryCustodians","authorityRevision","authorityPrevious","authorityProtocol","approvalId"};Require.That(action.Data.EnumerateObject().All(p=>allowed.Contains(p.Name)),"unsupported_security_policy_field",400);
        ValidateAuthorityProtocolMarker(action.Data);
        var data=Data<SecurityPolicyUpdateData>(action);var current=GovernancePolicy(tx,data.ScopeId);
        Require.That(current.Revision==data.BaseRevision,"revision_conflict",409);
        Require.That(data.MaxTemporaryAccessHours is>=1 and<=8760 && data.AccessReviewDays is>=1 and<=366 && data.MinimumRecoveryCustodians is>=0 and<=10,"invalid_security_policy",400);
        // Turning two-person approval on requires at least three governance owners, while keeping
        // it on requires two. Example: with the policy off and two owners, enabling it fails with
        // three_active_owners_required.
        if(data.TwoPersonApproval)Require.That(tx.List<Member>("member",data.ScopeId).Count(m=>GovernanceOwner(tx,data.ScopeId,m.IdentityId))>=(current.TwoPersonApproval?2:3),current.TwoPersonApproval?"two_active_owners_required":"three_active_owners_required",409);
        var next=new OrganizationSecurityPolicy(data.ScopeId,current.Revision+1,data.TwoPersonApproval,data.RequireTemporaryAccess,data.MaxTemporaryAccessHours,data.AccessReviewDays,data.MinimumRecoveryCustodians,action.Signed,action.Device.Certificate);tx.Put("org-security-policy",data.ScopeId,data.ScopeId,next);return next;
    }
    /// <summary>
    /// An absent marker passes. A present marker must be a JSON number readable as the integer 3.
    /// </summary>
    private static void ValidateAuthorityProtocolMarker(JsonElement data){
        if(!data.TryGetProperty("authorityProtocol",out var marker))return;
        Require.That(marker.ValueKind==JsonValueKind.Number && marker.TryGetInt32(out int value) && value==3,"invalid_authority_protocol",400);
    }
    /// <summary>
    /// Projects action data onto the fields an approval covers for the operation, dropping absent
    /// and null ones so that extra fields do not change the target. For member-security, the
    /// incident fields are included only when suspending. GovernanceBoolean fails with 400 if
    /// suspended is missing or not a boolean. Unknown operations also fail with 400.
    /// </summary>
    private static JsonElement GovernanceTarget(string operation,JsonElement data){
        string[] keys=operation switch{
            "grant.offer"=>["scopeId","resourceId","recipientId","rights","expiresAt","teamId","teamRevision"],
            "membership.change"=>["scopeId","identityId","role"],
            "organization.member-security"=>GovernanceBoolean(data,"suspended")?["scopeId","identityId","suspended","incidentId","reason","kind"]:["scopeId","identityId","suspended"],
            "organization.recovery-ownership" or "organization.custody-reassign"=>["scopeId","resourceId","identityId","epoch","baseRevision"],
            "organization.security-policy"=>["scopeId","baseRevision","twoPersonApproval","requireTemporaryAccess","maxTemporaryAccessHours","accessReviewDays","minimumRecoveryCustodians"],
            _=>throw new ApiError(400,"unsupported_approval_operation")
        };
        return JsonSerializer.SerializeToElement(keys.Where(k=>data.TryGetProperty(k,out var v) && v.ValueKind!=JsonValueKind.Null).ToDictionary(k=>k,k=>data.GetProperty(k)),Store.Json);
    }
    /// <summary>
    /// Wraps the operation name and its projected target in one object, so the same fields under a
    /// different operation hash differently.
    /// </summary>
    public static string ApprovalTargetHash(string operation,JsonElement target) {
        var protectedTarget=JsonSerializer.SerializeToElement(new{operation,target=GovernanceTarget(operation,target)},Store.Json);
        return Crypto.Hash(CanonicalApprovalJson(protectedTarget));
    }
    /// <summary>
    /// Objects drop null members and sort names ordinally, while arrays keep their order. Numbers
    /// must fit in a long and are written with the invariant culture, so 1.5 fails. Example:
    /// {"b":1,"a":null,"c":[true]} becomes {"b":1,"c":[true]}.
    /// </summary>
    internal static string CanonicalApprovalJson(JsonElement value) => value.ValueKind switch {
        JsonValueKind.Object=>"{"+string.Join(",",value.EnumerateObject().Where(p=>p.Value.ValueKind!=JsonValueKind.Null).OrderBy(p=>p.Name,StringComparer.Ordinal).Select(p=>Json(p.Name)+":"+CanonicalApprovalJson(p.Value)))+"}",
        JsonValueKind.Array=>"["+string.Join(",",value.EnumerateArray().Select(CanonicalApprovalJson))+"]",
        JsonValueKind.String=>Json(value.GetString()!),
        JsonValueKind.Number=>value.TryGetInt64(out long l) ? l.ToString(System.Globalization.CultureInfo.InvariantCulture) : throw new ApiError(400,"invalid_approval_target"),
        JsonValueKind.True=>"true",JsonValueKind.False=>"false",JsonValueKind.Null=>"null",_=>throw new ApiError(400,"invalid_approval_target")
    };
    /// <summary>
    /// Uses the same projection, null dropping and ordinal ordering as the canonical form, but
    /// writes through Utf8JsonWriter with relaxed escaping. Scalars are copied with WriteTo, so
    /// numbers keep their raw text and non-integers are accepted. The result is base64 of SHA-256.
    /// </summary>
    private static string LegacyApprovalTargetHash(string operation,JsonElement target){
        var protectedTarget=JsonSerializer.SerializeToElement(new{operation,target=GovernanceTarget(operation,target)},Store.Json);
        using var s=new MemoryStream();
        using var w=new Utf8JsonWriter(s,new(){Encoder=System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping});
        void Write(JsonElement node){
            if(node.ValueKind==JsonValueKind.Object){w.WriteStartObject();foreach(var prop in node.EnumerateObject().Where(p=>p.Value.ValueKind!=JsonValueKind.Null).OrderBy(p=>p.Name,StringComparer.Ordinal)){w.WritePropertyName(prop.Name);Write(prop.Value);}w.WriteEndObject();}
            else if(node.ValueKind==JsonValueKind.Array){w.WriteStartArray();foreach(var item in node.EnumerateArray())Write(item);w.WriteEndArray();}
            else node.WriteTo(w);
        }
        Write(protectedTarget);
        w.Flush();
        return Crypto.B64(System.Security.Cryptography.SHA256.HashData(s.ToArray()));
    }
    /// <summary>
    /// Returns false when there is no decision proof. Otherwise the proof's data needs a string
    /// targetHash that equals the canonical hash of the stored target. The alternative hash form is
    /// accepted only once the approval's state is consumed.
    /// </summary>
    private static bool BoundApprovalDecision(OrganizationApproval approval){
        if(approval.DecisionProof is null)return false;
        var data=Crypto.Peek(approval.DecisionProof).GetProperty("data");
        return data.TryGetProperty("targetHash",out var hash) && hash.ValueKind==JsonValueKind.String &&
            (hash.GetString()==ApprovalTargetHash(approval.Operation,approval.TargetData) ||
             approval.State=="consumed" && hash.GetString()==LegacyApprovalTargetHash(approval.Operation,approval.TargetData));
    }
    private static bool GovernanceBoolean(JsonElement data,string name){Require.That(data.TryGetProperty(name,out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False,"invalid_approval_target",400);return value.GetBoolean();}
    /// <summary>
    /// Structural equality that treats null-valued properties as absent and ignores property order.
    /// Array elements are compared in order, and scalars are compared with DeepEquals. Example:
    /// {"a":1,"b":null} equals {"a":1}, but [1,2] does not equal [2,1].
    /// </summary>
    private static bool SameMetadata(JsonElement left,JsonElement right){
        if(left.ValueKind!=right.ValueKind)return false;
        if(left.ValueKind==JsonValueKind.Object){
            var a=left.EnumerateObject().Where(p=>p.Value.ValueKind!=JsonValueKind.Null).ToDictionary(p=>p.Name,p=>p.Value);var b=right.EnumerateObject().Where(p=>p.Value.ValueKind!=JsonValueKind.Null).ToDictionary(p=>p.Name,p=>p.Value);
            return a.Count==b.Count && a.All(p=>b.TryGetValue(p.Key,out var other)&&SameMetadata(p.Value,other));
        }
        if(left.ValueKind==JsonValueKind.Array){var la=left.EnumerateArray().ToArray();var ra=right.EnumerateArray().ToArray();return la.Length==ra.Length&&la.Zip(ra).All(p=>SameMetadata(p.First,p.Second));}
        return JsonElement.DeepEquals(left,right);
    }
    /// <summary>
    /// Accepts a restoration approval only if the target is currently suspended. The proposal's
    /// base revision must also be at or after the latest authority entry that suspended this
    /// identity. If no such entry exists, lastSuspended is 0 and the check fails. Example: a
    /// suspension at revision 12 with a proposal based on 10 gives stale_restoration_approval.
    /// </summary>
    private static void RequireRestorationApprovalContext(Store.Tx tx,string scope,JsonElement target,long proposalBase){
        string identity=Crypto.Text(target,"identityId");var member=tx.Get<Member>("member",scope+":"+identity);
        Require.That(member is{Suspended:true},"restoration_target_not_suspended",409);
        long lastSuspended=tx.List<AuthorityEntry>("authority-entry",scope).Where(entry=>{var o=Crypto.Peek(entry.Proof);if(Crypto.Text(o,"op")!="organization.member-security")return false;var d=o.GetProperty("data");return Crypto.Text(d,"identityId")==identity&&d.TryGetProperty("suspended",out var s)&&s.ValueKind==JsonValueKind.True;}).Select(entry=>entry.Revision).DefaultIfEmpty(0).Max();
        Require.That(lastSuspended>0 && proposalBase>=lastSuspended,"stale_restoration_approval",409);
    }
}
