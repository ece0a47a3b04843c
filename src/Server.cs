/*
 * Holds the server-wide policy and the administration API built on one shared store, where every
 * step runs inside a store transaction. ServerPolicy seeds the configuration once at startup,
 * either by migrating existing data or by issuing a setup token. It also answers account,
 * suspension and organization-creation checks from stored records. ServerAdministration exposes
 * status and an unlock step that trades a signed proof plus an MFA code for a short admin token.
 * Each privileged read or change needs that token, and each change consumes its proof id and
 * writes an audit entry.
 */
using System.Text.Json;
namespace PasswordVault.Server;
public static class ServerPolicy
{
    /// <summary>
    /// A mode of "Public" gives open registration and lets anyone create organizations; any other
    /// mode gives invitation-only registration and admin-only creation. Limits come from the
    /// options, and the revision starts at 1.
    /// </summary>
    public static ServerConfiguration Defaults(ServerOptions o) => new("Secretinio Server",o.Mode=="Public"?"open":"invitation",o.Mode=="Public"?"any":"admins",o.MaxUsers,o.MaxOrganizationsPerIdentity,o.MaxResourcesPerScope,1);
    public static ServerConfiguration? Configuration(Store.Tx tx)=>tx.Get<ServerConfiguration>("server_config","current");
    /// <summary>
    /// When no record is stored, the identity is treated as a plain, unsuspended user who cannot
    /// create organizations.
    /// </summary>
    public static ServerAccount Account(Store.Tx tx,string id)=>tx.Get<ServerAccount>("server_account",id)??new(id,"user",false,false);
    public static void Active(Store.Tx tx,string id){Require.That(!Account(tx,id).Suspended,"account_suspended",403);}
    /// <summary>
    /// An organization with no stored state counts as active; only an explicit Suspended value of
    /// true blocks it.
    /// </summary>
    public static void OrganizationActive(Store.Tx tx,string id){Require.That(tx.Get<ServerOrganizationState>("server_organization",id)?.Suspended!=true,"organization_suspended",403);}
    public static void Validate(ServerConfiguration c,ServerOptions o){Require.That(!string.IsNullOrWhiteSpace(c.Name)&&c.Name.Length<=100,"invalid_server_name");
        Require.That(c.Registration is "open" or "invitation" or "disabled","invalid_registration_policy");Require.That(c.OrganizationCreation is "any" or "approved" or "admins" or "disabled","invalid_creation_policy");
        // Each limit must lie between 1 and its option ceiling, so MaxUsers 50 in the options
        // allows 1 through 50.
        Require.That(c.MaxUsers>=1&&c.MaxUsers<=o.MaxUsers&&c.MaxOrganizationsPerIdentity>=1&&c.MaxOrganizationsPerIdentity<=o.MaxOrganizationsPerIdentity&&c.MaxResourcesPerScope>=1&&c.MaxResourcesPerScope<=o.MaxResourcesPerScope,"invalid_limits");
    }
    public static void Audit(Store.Tx tx,string actor,string action,string target){var id=Guid.NewGuid().ToString("N");tx.Put<ServerAudit>("server_audit",id,"server",new(id,Crypto.Now,actor,action,target));}
    /// <summary>
    /// With maintenance set, nothing is seeded; otherwise seeding happens only while no
    /// configuration is stored.
    /// </summary>
    public static void Initialize(Store store,ServerOptions o,bool maintenance=false){if(maintenance)return;store.Run(tx=>{
        if(Configuration(tx)is not null)return 0;
        // Users or scopes with no configuration mean the data predates server policy: defaults are
        // stored, each administrator record becomes a superadmin account, and the migration is
        // audited.
        if(tx.List<User>("user").Count>0||tx.List<Scope>("scope").Count>0){tx.Put("server_config","current","server",Defaults(o));foreach(var a in tx.List<JsonElement>("administrator")){var id=a.GetProperty("identityId").GetString()!;tx.Put("server_account",id,"server",new ServerAccount(id,"superadmin",false,false));}Audit(tx,"local","legacy_migration","server");}
        else if(o.SetupMode=="Token"&&tx.Get<string>("setup_token","hash")is null){var token=o.BootstrapToken??Crypto.Random();Store.WritePrivateFile(Path.Combine(o.DataDirectory,"setup-token.txt"),token);tx.Put("setup_token","hash","server",Crypto.Hash(token));}
        return 0;});}
    public static void CanCreate(Store.Tx tx,string identity)
    {
        // An unconfigured server fails with 409 before any account is checked.
        var cfg=Configuration(tx)??throw new ApiError(409,"server_setup_required");Active(tx,identity);var account=Account(tx,identity);
        // "approved" admits flagged accounts and admins; "disabled" or any unknown value denies.
        var allowed=cfg.OrganizationCreation switch{"any"=>true,"approved"=>account.CanCreateOrganizations||account.Role is "admin" or "superadmin","admins"=>account.Role is "admin" or "superadmin",_=>false};
        Require.That(allowed,"organization_creation_forbidden",403);
    }
}
public sealed class ServerAdministration(Store store,Auth auth,ServerOptions options,VaultService vault)
{
    /// <summary>
    /// missingOwner is true only when a configuration exists and no active superadmin does; without
    /// a configuration, both policies report "disabled".
    /// </summary>
    public object Status()=>store.Run(tx=>{var cfg=ServerPolicy.Configuration(tx);return new{needsSetup=cfg is null,setup=options.SetupMode,name=cfg?.Name,missingOwner=cfg is not null&&!tx.List<ServerAccount>("server_account").Any(a=>a.Role=="superadmin"&&!a.Suspended),registration=cfg?.Registration??"disabled",organizationCreation=cfg?.OrganizationCreation??"disabled",maxUsers=options.MaxUsers,maxOrganizations=options.MaxOrganizationsPerIdentity,maxResources=options.MaxResourcesPerScope};});
    public object Me(Session s)=>store.Run(tx=>{Auth.Control(s);return ServerPolicy.Account(tx,s.IdentityId);});
    public object Unlock(Session s,AdminUnlockRequest r)=>store.Run(tx=>{Auth.Control(s);var account=ServerPolicy.Account(tx,s.IdentityId);Require.That(account.Role is "admin" or "superadmin"&&!account.Suspended,"server_admin_required",403);
        var proof=auth.Action(tx,s,new(r.Signed),"server.admin.unlock");Require.That(tx.Get<Operation>("operation",proof.Id)is null,"operation_already_used",409);
        // Earlier unlocks for this session and every expired unlock are removed, so a session
        // holds one live unlock.
        auth.AdministrativeMfa(tx,s.IdentityId,r.Code);foreach(var old in tx.List<AdminSession>("admin_session").Where(x=>x.SessionId==s.Id||x.Expires<=Crypto.Now))tx.Remove("admin_session",old.Id);
        // The plain token is returned once and only its hash is stored. Expiry is the earlier of
        // five minutes and session end, so a session ending in 120 seconds gets 120.
        var token=Crypto.Random();var expires=Math.Min(Crypto.Now+300,s.Expires);tx.Put("admin_session",Crypto.Hash(token),s.IdentityId,new AdminSession(Crypto.Hash(token),s.Id,s.IdentityId,expires));
        tx.Put("operation",proof.Id,s.IdentityId,new Operation(proof.Id,proof.Digest,"{}",Crypto.Now));ServerPolicy.Audit(tx,s.IdentityId,"admin_unlock","server");return new{token,expires};});
    private ServerAccount RequireAdmin(Store.Tx tx,Session s,string token,bool owner=false)
    {
        // The stored session is looked up again, since suspension removes sessions while a caller
        // may still hold the object.
        Auth.Control(s);ServerPolicy.Active(tx,s.IdentityId);Require.That(tx.Get<Session>("session",s.Id)is not null&&s.Expires>Crypto.Now,"session_expired",401);
        var unlock=tx.Get<AdminSession>("admin_session",Crypto.Hash(token));Require.That(unlock is not null&&unlock.SessionId==s.Id&&unlock.IdentityId==s.IdentityId&&unlock.Expires>Crypto.Now,"admin_unlock_required",403);
        var a=ServerPolicy.Account(tx,s.IdentityId);Require.That(owner?a.Role=="superadmin":a.Role is "superadmin" or "admin","server_admin_required",403);return a;
    }
    public object Overview(Session s,string token)=>store.Run(tx=>{RequireAdmin(tx,s,token);return new{configuration=ServerPolicy.Configuration(tx),accounts=tx.List<User>("user").Select(u=>ServerPolicy.Account(tx,u.Id)).ToArray(),organizations=tx.List<Scope>("scope").Where(x=>x.Kind=="organization").Select(x=>new{x.Id,x.OwnerId,x.Deleted,suspended=tx.Get<ServerOrganizationState>("server_organization",x.Id)?.Suspended??false}).ToArray(),audit=tx.List<ServerAudit>("server_audit").OrderByDescending(a=>a.Time).Take(100).ToArray()};});
    /// <summary>
    /// Only server.config demands a superadmin; the other operations accept an admin.
    /// </summary>
    public object Change(Session s,string token,SignedRequest r,string operation)=>store.Run(tx=>{var actor=RequireAdmin(tx,s,token,operation=="server.config");var proof=auth.Action(tx,s,r,operation);
        Require.That(tx.Get<Operation>("operation",proof.Id)is null,"operation_already_used",409);string target;
        // The client must send the current revision, and the stored copy gets it plus one (3
        // becomes 4) with a trimmed name.
        if(operation=="server.config"){var next=VaultService.Data<ServerConfiguration>(proof);ServerPolicy.Validate(next,options);var cur=ServerPolicy.Configuration(tx)!;Require.That(next.Revision==cur.Revision,"revision_conflict",409);tx.Put("server_config","current","server",next with{Name=next.Name.Trim(),Revision=cur.Revision+1});target="server";}
        else if(operation=="server.account"){var d=VaultService.Data<AdminAccountData>(proof);tx.Need<User>("user",d.IdentityId);Require.That(d.Role is "superadmin" or "admin" or "user","invalid_server_role");var old=ServerPolicy.Account(tx,d.IdentityId);Require.That(actor.Role=="superadmin"||old.Role=="user"&&d.Role=="user","server_superadmin_required",403);
            // Demoting or suspending an active superadmin succeeds only while another active
            // superadmin remains.
            if(old.Role=="superadmin"&&!old.Suspended&&(d.Role!="superadmin"||d.Suspended))Require.That(tx.List<ServerAccount>("server_account").Any(x=>x.IdentityId!=d.IdentityId&&x.Role=="superadmin"&&!x.Suspended),"last_superadmin",409);
            // A newly applied suspension contains the identity in each scope where it is an active
            // member.
            if(d.Suspended&&!old.Suspended)foreach(var m in tx.LookupAll<Member>("member-identity",d.IdentityId).Where(m=>m.Active))vault.ContainIdentity(tx,m.ScopeId,d.IdentityId,Guid.NewGuid().ToString("N"),"Server administrator suspended this account","compromise","server",proof);
            // A suspension or role change drops the identity's admin unlocks; a suspension also
            // removes all its sessions.
            tx.Put("server_account",d.IdentityId,"server",new ServerAccount(d.IdentityId,d.Role,d.Suspended,d.CanCreateOrganizations));if(d.Suspended||d.Role!=old.Role){foreach(var u in tx.List<AdminSession>("admin_session",d.IdentityId))tx.Remove("admin_session",u.Id);if(d.Suspended)foreach(var u in tx.List<Session>("session",d.IdentityId))tx.Remove("session",u.Id);}target=d.IdentityId;}
        else if(operation=="server.organization"){var d=VaultService.Data<AdminOrganizationData>(proof);var scope=tx.Need<Scope>("scope",d.Id);Require.That(scope.Kind=="organization","invalid_scope");tx.Put("server_organization",d.Id,"server",new ServerOrganizationState(d.Id,d.Suspended));if(d.Suspended)foreach(var x in tx.List<Session>("session").Where(x=>x.OrganizationId==d.Id))tx.Remove("session",x.Id);target=d.Id;}
        else throw new ApiError(400,"invalid_operation");
        // Storing the proof id makes a replayed request fail with operation_already_used.
        tx.Put("operation",proof.Id,s.IdentityId,new Operation(proof.Id,proof.Digest,"{}",Crypto.Now));ServerPolicy.Audit(tx,s.IdentityId,operation,target);return new{ok=true};});
}
/// <summary>
/// Positional record pairing a generation with a byte count; equality compares both values.
/// </summary>
record SecurityReserveCharge(long Generation,long Bytes);
