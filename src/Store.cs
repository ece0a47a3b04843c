/*
 * Stores JSON documents in a central SQLite database, server.db, and routes scope-bound documents
 * into one vault database file per organization or per personal owner. The constructor creates or
 * upgrades the schema, copies a legacy vault.db into place, refreshes the recorded vault sizes and
 * runs the migrations. After that, all work goes through Run, which serializes callers on one
 * lock, opens a fresh connection and transaction, hands a Tx to the callback, checks storage
 * capacity and then commits. Tx caches documents and lists for the length of the transaction,
 * records in Locations where each document lives, keeps DocumentIndex lookups current, and numbers
 * change events from one server-wide clock. Compaction, full and per-organization backups, and
 * reserved-scope archiving take the same lock and use the same routing.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PasswordVault.Server;

/// <summary>
/// Owns the data directory: server.db holds Documents, Locations, indexes and vault bookkeeping,
/// while the organizations/ and personal/ subdirectories hold vault files named from hashed routing
/// keys.
/// </summary>
public sealed class Store
{
    /// <summary>
    /// Absolute data directory; vault paths, backup-relative paths and report paths are all
    /// resolved against it.
    /// </summary>
    private readonly string root;
    private readonly string path;
    private readonly ServerOptions options;
    /// <summary>
    /// Shared by every serialize and deserialize call here, so stored JSON uses web (camelCase)
    /// member names. That is what the SQL json_extract paths such as '$.expires' and '$.scopeId'
    /// depend on. Deserialization enforces required constructor parameters and nullable
    /// annotations, and nesting is capped at depth 24.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { RespectRequiredConstructorParameters=true, RespectNullableAnnotations=true, MaxDepth=24 };
    /// <summary>
    /// Schema shared by the main database. Documents are keyed by (kind,id), and the expression
    /// indexes on '$.expires' and '$.created' serve the pruning queries. Changes rows are ordered
    /// by their integer sequence.
    /// </summary>
    private const string Tables = """
CREATE TABLE IF NOT EXISTS Documents(kind TEXT NOT NULL,id TEXT NOT NULL,scope TEXT NOT NULL,json TEXT NOT NULL,PRIMARY KEY(kind,id));
CREATE INDEX IF NOT EXISTS IX_Documents_Scope ON Documents(kind,scope);
CREATE INDEX IF NOT EXISTS IX_Documents_Expiration ON Documents(kind,json_extract(json,'$.expires'));
CREATE INDEX IF NOT EXISTS IX_Documents_Created ON Documents(kind,COALESCE(json_extract(json,'$.created'),0));
CREATE TABLE IF NOT EXISTS Changes(sequence INTEGER PRIMARY KEY,scopeId TEXT NOT NULL,kind TEXT NOT NULL,objectId TEXT NOT NULL,audience TEXT NOT NULL,payload TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS IX_Changes_Scope ON Changes(scopeId,sequence);
CREATE INDEX IF NOT EXISTS IX_Changes_Object ON Changes(scopeId,kind,objectId,audience);
""";
    /// <summary>
    /// Upserts one VaultUsage row per bucket with live bytes and file bytes. The positional VALUES
    /// list depends on the column order bucket, usedBytes, fileBytes.
    /// </summary>
    private const string RecordUsage = "INSERT INTO VaultUsage VALUES(@bucket,@used,@file) ON CONFLICT(bucket) DO UPDATE SET usedBytes=excluded.usedBytes,fileBytes=excluded.fileBytes";
    /// <summary>
    /// Accepts only a 43-character string that decodes to 32 bytes and re-encodes to exactly the
    /// same text, so padded or non-canonical spellings are rejected; a decode failure reported as
    /// ApiError counts as false.
    /// </summary>
    private static bool IsIdentitySuffix(string value)
    {
        try { return value.Length==43 && Crypto.Decode(value).Length==32 && Crypto.B64(Crypto.Decode(value))==value; } catch(ApiError) { return false; }
    }
    /// <summary>
    /// Candidates are scopes whose id is "personal-" followed by an identity suffix and that are
    /// either recorded as organizations or have rows routed to an "o:" bucket. With no applyScope
    /// the method returns a report and writes nothing; otherwise it archives exactly the named
    /// candidate. Both paths run inside one Run transaction.
    /// </summary>
    public object ReservedScopeMigration(string? applyScope=null) => Run<object>(tx=>
    {
        // Bucket values look like "o:personal-…"; the [2..] slice strips "o:" so the set holds
        // scope ids directly comparable to Scope.Id.
        var routed=tx.OrganizationRoutedScopes();
        // s.Id[9..] skips the nine characters of "personal-". Ordinal sorting keeps the report
        // order stable.
        var candidates=tx.List<Scope>("scope")
            .Where(s=>s.Id.StartsWith("personal-",StringComparison.Ordinal) && IsIdentitySuffix(s.Id[9..]) && (s.Kind=="organization" || routed.Contains(s.Id)))
            .OrderBy(s=>s.Id,StringComparer.Ordinal).ToArray();
        // Dry run: for each candidate it lists its vault path relative to root, how many Locations
        // rows point at its organization bucket, and which archive form applies. Computing the
        // path through VaultPath also creates the organizations directory if it is absent.
        if(applyScope is null)
            return new
            {
                dryRun=true,
                candidates=candidates.Select(s=>new
                {
                    id=s.Id,
                    recordedKind=s.Kind,
                    ownerId=s.OwnerId,
                    vaultPath=Path.GetRelativePath(root,VaultPath("o:"+s.Id)),
                    organizationRoutedRows=tx.OrganizationRoutedRows(s.Id),
                    proposedResolution=s.Kind=="organization"?"archive-preserving-original-signed-documents":"archive-organization-routing-preserving-original-signed-documents"
                }).ToArray()
            };
        // The requested id is validated first; an id that is valid but not among the current
        // candidates gets a 404 rather than being archived.
        Require.Id(applyScope);
        var selected=candidates.SingleOrDefault(s=>s.Id==applyScope) ?? throw new ApiError(404,"reserved_scope_conflict_not_found");
        tx.ArchiveReservedScope(selected);
        // The result reports whether the archived scope was recorded as an organization, the only
        // case in which ArchiveReservedScope also removes the scope record.
        return new { archivedScope=selected.Id, reservationAvailable=true, organizationReservationPermanent=selected.Kind=="organization" };
    });
    /// <summary>
    /// Serializes Run and Compact within this Store instance; each call then opens its own
    /// connection.
    /// </summary>
    private readonly object gate=new();
    /// <summary>
    /// With requireExisting the check runs before any directory is created, so a maintenance call
    /// on a wrong path leaves no new files or directories behind.
    /// </summary>
    public Store(ServerOptions options,bool requireExisting=false)
    {
        if(requireExisting && !File.Exists(Path.Combine(Path.GetFullPath(options.DataDirectory),"server.db")))
            throw new IOException("Maintenance requires an existing server.db; no new database was created.");
        this.options=options;
        root=Path.GetFullPath(options.DataDirectory);
        CreatePrivateDirectory(root);
        path=Path.Combine(root,"server.db");
        // A legacy vault.db is copied only when server.db is absent. The copy goes through a
        // uniquely named temp file and a move, so a half-written copy is never seen as server.db,
        // and the finally block removes the temp file if the move did not happen. vault.db itself
        // is left untouched.
        var legacy=Path.Combine(root,"vault.db");
        if(!File.Exists(path) && File.Exists(legacy))
        {
            var temp=path+".migration-"+Guid.NewGuid().ToString("N");
            try { Snapshot(legacy,temp); File.Move(temp,path); }
            finally { if(File.Exists(temp)) File.Delete(temp); }
        }
        using(var setup=Open(path))
        {
            // Rollback journal plus FULL sync; Attach later refuses vault files that are not in
            // the same modes.
            setup.Execute("PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL;");
            // Every statement is idempotent. A fresh database starts at schema version 3.
            // EventClock has a single row (CHECK id=1) that is raised to at least the highest
            // existing Changes sequence, so new events never reuse a number. Documents already in
            // main get Locations rows with bucket '' meaning main.
            setup.Execute(Tables+"""
CREATE TABLE IF NOT EXISTS SchemaVersion(version INTEGER NOT NULL);
INSERT INTO SchemaVersion SELECT 3 WHERE NOT EXISTS(SELECT 1 FROM SchemaVersion);
CREATE TABLE IF NOT EXISTS MigrationSkipped(kind TEXT NOT NULL,id TEXT NOT NULL,PRIMARY KEY(kind,id));
CREATE TABLE IF NOT EXISTS Locations(kind TEXT NOT NULL,id TEXT NOT NULL,scope TEXT NOT NULL,bucket TEXT NOT NULL,PRIMARY KEY(kind,id));
CREATE INDEX IF NOT EXISTS IX_Locations_Scope ON Locations(kind,scope);
CREATE TABLE IF NOT EXISTS DocumentIndex(name TEXT NOT NULL,value TEXT NOT NULL,kind TEXT NOT NULL,id TEXT NOT NULL,scope TEXT NOT NULL,PRIMARY KEY(name,value,id));
CREATE INDEX IF NOT EXISTS IX_DocumentIndex_KindId ON DocumentIndex(kind,id);
CREATE TABLE IF NOT EXISTS VaultFiles(bucket TEXT PRIMARY KEY,scopeId TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS VaultUsage(bucket TEXT PRIMARY KEY,usedBytes INTEGER NOT NULL,fileBytes INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS EventClock(id INTEGER PRIMARY KEY CHECK(id=1),value INTEGER NOT NULL);
INSERT OR IGNORE INTO EventClock VALUES(1,0);
UPDATE EventClock SET value=MAX(value,COALESCE((SELECT MAX(sequence) FROM Changes),0));
INSERT OR IGNORE INTO Locations SELECT kind,id,scope,'' FROM Documents;
""");
            var version=setup.ExecuteScalar<int>("SELECT version FROM SchemaVersion");
            // Only versions 1 to 3 are understood; anything else stops startup before any
            // migration writes.
            if(version is<1 or>3) throw new InvalidOperationException("Unsupported database schema.");
            // Version 1 to 2 drops short-lived session, challenge and pending documents together
            // with their location rows in one transaction; Migrate then takes version 2 to 3.
            if(version==1)
            {
                using var tx=setup.BeginTransaction();
                setup.Execute("DELETE FROM Documents WHERE kind IN ('session','challenge','pending'); DELETE FROM Locations WHERE kind IN ('session','challenge','pending'); UPDATE SchemaVersion SET version=2;",transaction:tx);
                tx.Commit();
            }
            // ToArray finishes the query before the upserts on the same connection. Vaults whose
            // file is missing are skipped here; Attach and Read raise an error for them later.
            foreach (var bucket in setup.Query<string>("SELECT bucket FROM VaultFiles").ToArray())
            {
                var file=VaultPath(bucket);
                if(!File.Exists(file)) continue;
                using var c=Open(file,true);
                // Sizes come from the actual file, so VaultUsage is corrected even if it drifted
                // or was never written.
                var usage=Measure(c);
                setup.Execute(RecordUsage,new{bucket,used=usage.User,file=usage.File});
            }
        }
        // Migration runs first; InitializeIndexes then builds lookup rows once.
        // AllowSchemaMigration exempts both from the capacity check.
        Migrate();
        Run(tx=>{ tx.AllowSchemaMigration(); tx.InitializeIndexes(); return 0; });
    }
    /// <summary>
    /// On Unix the directory is created with owner-only rwx (0700); on Windows it gets the default
    /// ACLs.
    /// </summary>
    internal static DirectoryInfo CreatePrivateDirectory(string path)
        => OperatingSystem.IsWindows() ? Directory.CreateDirectory(path) :
            Directory.CreateDirectory(path,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
    /// <summary>
    /// The contents are written first and then the mode is narrowed to owner read/write (0600) on
    /// non-Windows systems.
    /// </summary>
    internal static void WritePrivateFile(string path,string contents)
    {
        File.WriteAllText(path,contents);
        if(!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,UnixFileMode.UserRead|UnixFileMode.UserWrite);
    }
    /// <summary>
    /// Pooling is off so disposing a connection really closes the file, which Compact, backups and
    /// the vault readers rely on. DefaultTimeout is 30 seconds. With allowCreate false the mode is
    /// ReadWrite, so a missing file fails instead of being created empty.
    /// </summary>
    private static SqliteConnection Open(string file,bool readOnly=false,bool allowCreate=true)
    {
        var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=file,
            Mode=readOnly?SqliteOpenMode.ReadOnly:allowCreate?SqliteOpenMode.ReadWriteCreate:SqliteOpenMode.ReadWrite,
            DefaultTimeout=30,Pooling=false}.ToString());
        c.Open();
        c.Execute("PRAGMA foreign_keys=ON;");
        if(!readOnly) c.Execute("PRAGMA synchronous=FULL;");
        return c;
    }
    private string VaultPath(string bucket)
    {
        // A routing key is 'o:' or 'p:' followed by an id that must pass Require.Id, for example
        // "o:acme" or "p:abc".
        if(bucket.Length<3 || bucket[1]!=':' || bucket[0] is not('o'or'p')) throw new InvalidOperationException("Invalid vault routing key.");
        var id=Require.Id(bucket[2..]);
        var directory=Path.Combine(root,bucket[0]=='o'?"organizations":"personal");
        CreatePrivateDirectory(directory);
        // A link in place of the vault directory is refused so vault files cannot be redirected
        // outside root.
        if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Vault directory cannot be a link.");
        // The file name is the lowercase hex SHA-256 of the id's UTF-8 bytes plus ".db", always 64
        // hex characters, so no character of the id reaches the filesystem path.
        var name=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id))).ToLowerInvariant()+".db";
        var full=Path.GetFullPath(Path.Combine(directory,name));
        // Containment check against the vault directory, plus a refusal of an existing vault file
        // that is itself a link.
        if(!full.StartsWith(directory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||(File.Exists(full)&&(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0))
            throw new InvalidOperationException("Invalid vault path.");
        return full;
    }
    /// <summary>
    /// Used bytes exclude free pages, file bytes include them. Example: 100 pages of 4096 bytes
    /// with 10 on the freelist gives used 368,640 and file 409,600.
    /// </summary>
    private static (long User,long File) Measure(SqliteConnection database)
    {
        var pages=database.ExecuteScalar<long>("PRAGMA page_count");
        var size=database.ExecuteScalar<long>("PRAGMA page_size");
        var free=database.ExecuteScalar<long>("PRAGMA freelist_count");
        return ((pages-free)*size,pages*size);
    }
    /// <summary>
    /// Sums the live bytes of server.db and every registered vault, opening each read-only. It runs
    /// outside the gate lock and sees only committed data.
    /// </summary>
    public long SizeBytes
    {
        get
        {
            using var main=Open(path,true);
            return new[]{path}.Concat(main.Query<string>("SELECT bucket FROM VaultFiles").Select(VaultPath)).Sum(Used);

            long Used(string file) { using var c=Open(file,true); return Measure(c).User; }
        }
    }
    /// <summary>
    /// Counts vault files attached or opened read-only by Tx instances; useful to observe how many
    /// files a request touched.
    /// </summary>
    public long VaultFileOpens { get; private set; }
    /// <summary>
    /// The transaction is begun non-deferred, so SQLite takes the write lock at the start. If fn or
    /// the capacity check throws, disposal without Commit rolls everything back, including vault
    /// writes made through attached aliases.
    /// </summary>
    public T Run<T>(Func<Tx,T> fn)
    {
        lock(gate)
        {
            using var c=Open(path);
            using var tx=c.BeginTransaction(false);
            using var service=new Tx(this,c,tx);
            // The capacity check runs after the callback and before Commit, so a transaction that
            // would overfill storage leaves nothing behind.
            var value=fn(service); service.CheckCapacity(options.MaxDatabaseBytes);
            tx.Commit();
            return value;
        }
    }
    /// <summary>
    /// Each step runs in its own transaction and repeats until it reports no remaining work: move
    /// routable documents one at a time, make sure every scope has a vault, move events scope by
    /// scope, then set version 3. An interrupted run resumes because every step queries what
    /// remains.
    /// </summary>
    private void Migrate()
    {
        using(var check=Open(path,true)) if(check.ExecuteScalar<int>("SELECT version FROM SchemaVersion")==3) return;
        while(Run(tx=>{ tx.AllowSchemaMigration(); return tx.MigrateOne(); })) { }
        // The scope list is read in one transaction; each vault is then ensured in its own
        // transaction, which keeps the attach count of a single transaction low.
        foreach(var scope in Run(tx=>tx.List<Scope>("scope"))) Run(tx=>{ tx.AllowSchemaMigration(); tx.EnsureBucket(tx.ScopeBucket(scope.Id),scope.Id); return 0; });
        while(Run(tx=>{ tx.AllowSchemaMigration(); return tx.MigrateEvents(); })) { }
        Run(tx=>{ tx.AllowSchemaMigration(); tx.Execute("UPDATE SchemaVersion SET version=3"); return 0; });
    }
    /// <summary>
    /// Holds the lock for the whole compaction, so no transaction can run while files are
    /// rewritten.
    /// </summary>
    public void Compact()
    {
        lock(gate)
            using(var c=Open(path,false,false))
            {
                // VACUUM rewrites a database from the beginning and therefore briefly
                // requires free disk comparable to that database.  Process vault files
                // one at a time instead of attaching and compacting them simultaneously.
                string[] files=new[]{""}.Concat(c.Query<string>("SELECT bucket FROM VaultFiles")).ToArray();
                foreach(var bucket in files)
                using(var v=Open(bucket==""?path:VaultPath(bucket),false,false))
                {
                    v.Execute("VACUUM");
                    // Only vault sizes are stored in VaultUsage; the main database is measured
                    // live by UsedBytes, so it needs no row.
                    if(bucket!="")
                    {
                        var usage=Measure(v);
                        c.Execute(RecordUsage,new{bucket,used=usage.User,file=usage.File});
                    }
                }
            }
    }
 
    /// <summary>
    /// Uses SQLite's online backup to copy a consistent image of source into destination, creating
    /// destination if needed.
    /// </summary>
    private static void Snapshot(string source,string destination)
    {
        using var input=Open(source,true); using var output=Open(destination);
        input.BackupDatabase(output);
    }
    /// <summary>
    /// Snapshots server.db and every registered vault into a uniquely named sibling directory,
    /// hashing each copy into manifest.json. It then renames the directory onto destination.
    /// Running inside Run holds the lock, so all snapshots reflect one committed state.
    /// </summary>
    public void BackupTo(string destination)
    {
        destination=Path.GetFullPath(destination);
        if(File.Exists(destination) || Directory.Exists(destination)) throw new IOException("Backup destination exists.");
        var temporary=destination+".partial-"+Guid.NewGuid().ToString("N");
        CreatePrivateDirectory(temporary);
        Run(tx=>{
            Directory.CreateDirectory(temporary);
            var files=new List<object>();
            void Save(string from,string relative)
            {
                var target=Path.Combine(temporary,relative);
                CreatePrivateDirectory(Path.GetDirectoryName(target)!);
                Snapshot(from,target);
                // Manifest paths use forward slashes on every platform; the hash is of the
                // snapshot file as written, so a restore can verify each copy.
                files.Add(new{path=relative.Replace('\\','/'),sha256=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target))).ToLowerInvariant()});
            }
            Save(path,"server.db");
            foreach(var bucket in tx.Buckets())
            {
                var file=VaultPath(bucket);
                // A registered vault without its file aborts the whole backup instead of producing
                // an incomplete set.
                if(!File.Exists(file)) throw new IOException("Registered vault database is missing.");
                Save(file,Path.GetRelativePath(root,file));
            }
            // The format tag and UTC creation time identify the split layout; files carries each
            // path with its SHA-256.
            File.WriteAllText(Path.Combine(temporary,"manifest.json"),JsonSerializer.Serialize(
                new{format="passwordvault-split-v3",created=DateTimeOffset.UtcNow,files},Json));
            return 0;
        });
        // The rename publishes the backup in one step; a destination created after the earlier
        // existence check makes the move fail.
        Directory.Move(temporary,destination);
    }
    /// <summary>
    /// Snapshots a single organization's vault file to destination through a temp file, after
    /// confirming the scope exists (404 otherwise) and is of kind organization (400 otherwise).
    /// </summary>
    public void BackupOrganization(string organizationId,string destination)
    {
        Require.Id(organizationId); destination=Path.GetFullPath(destination);
        if(File.Exists(destination) || Directory.Exists(destination)) throw new IOException("Backup destination exists.");
        var temporary=destination+".partial-"+Guid.NewGuid().ToString("N");
        Run(tx=>{
            var scope=tx.Need<Scope>("scope",organizationId);
            Require.That(scope.Kind=="organization","invalid_scope",400);
            var file=VaultPath(tx.ScopeBucket(organizationId));
            if(!File.Exists(file)) throw new IOException("Registered vault database is missing.");
            Snapshot(file,temporary);
            return 0;
        });
        File.Move(temporary,destination);
    }
    /// <summary>
    /// Per-transaction facade over the main connection. Vaults being written are ATTACHed under
    /// aliases v0 to v9, vaults only being read go through separate read-only connections, results
    /// are cached, and capacity flags set by callers are enforced by Store.Run before commit.
    /// </summary>
    public sealed class Tx:IDisposable
    {
        private readonly Store store;
        private readonly SqliteConnection c;
        private readonly SqliteTransaction tx;
        /// <summary>
        /// attached maps a routing key to its alias. modified holds the keys whose VaultUsage row
        /// must be refreshed before commit.
        /// </summary>
        private readonly Dictionary<string,string> attached=new();
        private readonly HashSet<string> modified=new();
        /// <summary>
        /// Read-only connections for vaults read but not attached. They see only committed vault
        /// data and are disposed when the same vault is attached.
        /// </summary>
        private readonly Dictionary<string,SqliteConnection> readers=new();
        /// <summary>
        /// Usage measured at the first write of the transaction; null means nothing was written,
        /// and CheckCapacity then skips the limit checks.
        /// </summary>
        private long? bytesBeforeWrite;
        /// <summary>
        /// Caches keyed by kind, id or scope, and target type. An absent document is cached as null
        /// so repeated misses skip SQL.
        /// </summary>
        private readonly Dictionary<(string Kind,string Id,Type Type),object?> documents=new();
        private readonly Dictionary<(string Kind,string? Scope,Type Type),object?> lists=new();
        /// <summary>
        /// Per-transaction caches owned by authorization code elsewhere; Invalidate clears them
        /// whenever a relevant document is written.
        /// </summary>
        public readonly Dictionary<(string CertificateFingerprint,string OperationId),HashSet<string>> Permissions=new();
        internal readonly Dictionary<(string CertificateFingerprint,string OperationId),bool> CustodyExclusions=new();
        internal readonly Dictionary<string,(HashSet<string> Incoming,HashSet<string> Outgoing)> CustodyTransferAuthority=new();
        internal readonly HashSet<string> GovernanceSweptScopes=new();
        internal readonly Dictionary<string,AuthorityEntry> JournalStatements=new();
        internal readonly Dictionary<string,(HashSet<string> Lineages,HashSet<string> FrontierOnly,Dictionary<string,long> Identities)> AuthorityRefusals=new();
        internal readonly Dictionary<string,Dictionary<string,(int Epoch,long Revision)>> JournalEpochFloors=new();
        // One grant query per resource previously made group authorization O(n^2).
        // Tx is request/transaction scoped and commits any migration writes through
        // Put/Remove, which clears these local indexes.
        private readonly Dictionary<string,Dictionary<string,List<Grant>>> grantIndexes=new();
        /// <summary>
        /// Per scope, the ids of groups that are ancestors of a live resource through unrestricted
        /// parent links; built by TrimHistory and dropped when a resource's parent, restriction or
        /// deletion changes.
        /// </summary>
        private readonly Dictionary<string,HashSet<string>> retentionAncestors=new();
        /// <summary>
        /// Authorization usage baseline per scope, taken by BeginAuthorizationBudget and compared
        /// by CheckAuthorizationBudget.
        /// </summary>
        private readonly Dictionary<string,(long Bytes,long Count)> authorizationBefore=new(StringComparer.Ordinal);
        internal int AuthorityJournalScans { get; set; }
        internal int GovernanceSweepPasses { get; set; }
        internal int RetentionScopeScans { get; private set; }
        private bool securityCapacity;
        private bool ordinaryCapacityRequired;
        private bool schemaMigration;
        private string? reserveScope;
        private string? reserveActor;
        private string? reserveFounder;
        /// <summary>
        /// Reserve key used when no scope, actor or founder was bound, so unbound security writes
        /// still share one limited quota.
        /// </summary>
        internal const string UnboundReserve="unbound";
        internal const string SessionReserveFounder="auth";
        /// <summary>
        /// Scope ids whose documents are routed to an organization bucket even though the id has
        /// the personal prefix.
        /// </summary>
        internal HashSet<string> OrganizationRoutedScopes()
            => c.Query<string>("SELECT DISTINCT bucket FROM Locations WHERE bucket LIKE 'o:personal-%'",transaction:tx)
                .Select(bucket=>bucket[2..]).ToHashSet(StringComparer.Ordinal);
        internal long OrganizationRoutedRows(string scopeId)
            => c.ExecuteScalar<long>("SELECT COUNT(*) FROM Locations WHERE bucket=@bucket",new{bucket="o:"+scopeId},tx);
        /// <summary>
        /// The COUNT read first makes sure the vault file exists and carries the right identity
        /// before anything is changed. For an organization it collects rows in the scope or in the
        /// bucket; otherwise only rows routed to the bucket. Rows stored in main (bucket '') have
        /// their JSON copied into the archive record and are deleted. Vault rows keep their JSON in
        /// the vault file and lose only their Locations and DocumentIndex entries.
        /// </summary>
        internal void ArchiveReservedScope(Scope scope)
        {
            var bucket="o:"+scope.Id;
            Read<long>(bucket,"SELECT COUNT(*) FROM $db.Documents");
            var files=c.Query<(string Kind,string Id,string Scope,string Bucket)>(scope.Kind=="organization"
                    ? "SELECT kind,id,scope,bucket FROM Locations WHERE scope=@scope OR bucket=@bucket"
                    : "SELECT kind,id,scope,bucket FROM Locations WHERE bucket=@bucket",
                new{scope=scope.Id,bucket},tx).ToArray();
            var archivedFiles=files.Where(r=>r.Bucket=="").Select(r=>new
                {r.Kind,r.Id,r.Scope,json=c.ExecuteScalar<string>("SELECT json FROM Documents WHERE kind=@Kind AND id=@Id",new{r.Kind,r.Id},tx)!}).ToArray();
            // Kind reserved-scope-archive is not routed by Destination, so the archive record
            // lands in main under scope "server".
            Put("reserved-scope-archive",scope.Id,"server",new{scope,archivedAt=Crypto.Now,bucket,files=files.Select(r=>new{r.Kind,r.Id,r.Scope,r.Bucket}),archivedFiles});
            BeforeWrite();
            foreach(var file in files)
            {
                c.Execute("DELETE FROM Locations WHERE kind=@Kind AND id=@Id; DELETE FROM DocumentIndex WHERE kind=@Kind AND id=@Id",
                    new{file.Kind,file.Id},tx);
                if(file.Bucket=="") c.Execute("DELETE FROM Documents WHERE kind=@Kind AND id=@Id",new{file.Kind,file.Id},tx);
            }
            // Only an organization scope record is removed; a personal scope record stays.
            if(scope.Kind=="organization") Remove("scope",scope.Id);
            // The deletions above use raw SQL and bypass Put and Remove, so every cache is cleared
            // explicitly.
            Invalidate();
        }
        /// <summary>
        /// Names the scope, actor and founder whose reserve quotas CheckCapacity charges; the
        /// IfUnbound form keeps the first binding of the transaction.
        /// </summary>
        internal void BindSecurityReserve(string scope,string actor,string founder)
        {
            reserveScope=scope;reserveActor=actor;reserveFounder=founder;
        }
        internal void BindSecurityReserveIfUnbound(string scope,string actor,string founder)
        {
            if(reserveScope is null)BindSecurityReserve(scope,actor,founder);
        }
        /// <summary>
        /// RequireOrdinaryCapacity wins over ReserveSecurityCapacity: with both set, the ordinary
        /// limit applies and no reserve is charged.
        /// </summary>
        public void RequireOrdinaryCapacity()=>ordinaryCapacityRequired=true;
        public void ReserveSecurityCapacity()=>securityCapacity=true;
        internal void AllowSchemaMigration()=>schemaMigration=true;
        /// <summary>
        /// Same arithmetic as Measure but through Read, so for main and attached vaults it includes
        /// this transaction's uncommitted pages.
        /// </summary>
        private (long User,long File) Live(string bucket)
        {
            var pages=Read<long>(bucket,"PRAGMA $db.page_count").Single();
            var size=Read<long>(bucket,"PRAGMA $db.page_size").Single();
            return ((pages-Read<long>(bucket,"PRAGMA $db.freelist_count").Single())*size,pages*size);
        }
        /// <summary>
        /// Main is measured live and each registered vault contributes its recorded usage, with a
        /// missing usage row counting as zero. For attached vaults the recorded value is replaced
        /// by the live one; for example, recorded 1 MiB and live 1.2 MiB adds 0.2 MiB.
        /// </summary>
        private long UsedBytes()
        {
            var total=Live("").User+c.ExecuteScalar<long>(
                "SELECT COALESCE(SUM(u.usedBytes),0) FROM VaultFiles f LEFT JOIN VaultUsage u ON u.bucket=f.bucket",transaction:tx);
            foreach(var item in attached.Keys) total+=Live(item).User-c.ExecuteScalar<long>(
                "SELECT usedBytes FROM VaultUsage WHERE bucket=@bucket",new{bucket=item},tx);
            return total;
        }
        /// <summary>
        /// Writes the live size of each modified, attached vault into VaultUsage inside the
        /// transaction, so the sizes commit together with the data.
        /// </summary>
        private void RecordVaultSizes()
        {
            foreach(var bucket in modified)
            {
                if(!attached.ContainsKey(bucket)) continue;
                var usage=Live(bucket);
                c.Execute(RecordUsage,new{bucket,used=usage.User,file=usage.File},tx);
            }
        }
        /// <summary>
        /// ??= keeps the very first measurement, so later writes in the same transaction compare
        /// against the state before any of them.
        /// </summary>
        private void BeforeWrite()
        {
            bytesBeforeWrite??=UsedBytes();
        }
        /// <summary>
        /// The reserve is maximum/20 clamped to between 64 KiB and 8 MiB. Example: a 100 MiB
        /// maximum gives a 5 MiB reserve and a 95 MiB ordinary limit. Ordinary transactions must
        /// end at or below 95 MiB, while reserved security writes may go up to 100 MiB.
        /// </summary>
        internal void CheckCapacity(long maximum)
        {
            RecordVaultSizes();
            if(bytesBeforeWrite is not{}before || schemaMigration) return;
            var used=UsedBytes();
            var reserveBytes=Math.Clamp(maximum/20,64*1024,8L*1024*1024);
            var ordinaryMaximum=securityCapacity && !ordinaryCapacityRequired ? maximum : maximum-reserveBytes;
            // A transaction that does not grow usage beyond its starting point passes even when
            // storage is already over the limit, so deletes and cleanups are never blocked.
            Require.That(used<=ordinaryMaximum || used<=before,"storage_capacity",507);
            var ordinaryLimit=maximum-reserveBytes;
            // Only growth above the ordinary limit is counted. Example with limit 95: before 94
            // and used 96 gives max(0,1)-max(0,-1)=1; before 96 and used 97 gives 2-1=1.
            var introduced=Math.Max(0,Math.Max(0,used-ordinaryLimit)-Math.Max(0,before-ordinaryLimit));
            // Only capacity created by the caller's committed security mutation is
            // charged to its deterministic reserve.  Unrelated pre-existing server
            // occupancy remains available and must not silently grow attributable
            // security quotas; otherwise the next cleanup of recovery/enrolment debris
            // would free ordinary capacity while those attributable reserves remained
            // charged.  A per-actor or per-scope quota is therefore a real limiting
            // quota, not merely an engineering-only debris allowance.
            if(securityCapacity && !ordinaryCapacityRequired && introduced>0)
            {
                // When the transaction started at or below the ordinary limit, a new generation
                // begins. Earlier charges then stop counting, because prior is taken only from
                // records of the current generation.
                var generation=before<=ordinaryLimit?Get<long>("security-reserve-generation","current")+1:Get<long>("security-reserve-generation","current");
                if(before<=ordinaryLimit) Put("security-reserve-generation","current","server",generation);
                // Each bound key may absorb reserve/8 for its scope and reserve/4 each for its
                // actor and founder; with a 5 MiB reserve that is 640 KiB and 1.25 MiB.
                foreach(var (kind,id,limit) in
                    new[]{("scope",reserveScope??UnboundReserve,reserveBytes/8),("actor",reserveActor??UnboundReserve,reserveBytes/4),
                        ("founder",reserveFounder??UnboundReserve,reserveBytes/4)})
                {
                    var key=kind+":"+id;
                    var record=Get<SecurityReserveCharge>("security-reserve-use",key);
                    var prior=record?.Generation==generation?record.Bytes:0;
                    Require.That(prior+introduced<=limit,"security_reserve_capacity",507);
                    Put("security-reserve-use",key,"server",new SecurityReserveCharge(generation,prior+introduced));
                }
                // Checked again because writing the charge records themselves uses space.
                Require.That(UsedBytes()<=maximum,"storage_capacity",507);
            }
        }
 
        /// <summary>
        /// Only the read-only vault connections belong to Tx; the main connection and transaction
        /// are disposed by Run.
        /// </summary>
        public void Dispose()
        {
            foreach(var reader in readers.Values) reader.Dispose();
        }
        /// <summary>
        /// Writes of org-audit or org-activity drop only cache entries of that kind. Writes of
        /// resource, revision or authority kinds keep the grant lists and grant indexes. Any other
        /// kind clears all lists and grant indexes. All non-audit paths also clear the document
        /// cache and the authorization caches.
        /// </summary>
        private void Invalidate(string? kind=null)
        {
            if(kind is "org-audit" or "org-activity")
            {
                foreach(var key in documents.Keys.Where(k=>k.Kind==kind).ToArray()) documents.Remove(key);
                foreach(var key in lists.Keys.Where(k=>k.Kind==kind).ToArray()) lists.Remove(key);
                return;
            }
 
            documents.Clear();
            if(kind is "resource" or "revision" or "authority-entry" or "authority-head" or "authority-disclosure")
                foreach(var key in lists.Keys.Where(k=>k.Kind!="grant").ToArray()) lists.Remove(key);
            else { lists.Clear(); grantIndexes.Clear(); }
            Permissions.Clear();
            CustodyExclusions.Clear();CustodyTransferAuthority.Clear();AuthorityRefusals.Clear();
            JournalEpochFloors.Clear();
        }
        /// <summary>
        /// Builds a resource-to-grants map for the scope with a single List call, so later lookups
        /// are dictionary hits. Known resources get the cached list instance itself, while an
        /// unknown resource gets a new empty list.
        /// </summary>
        public List<Grant> ResourceGrants(string scope,string resource)
        {
            if(!grantIndexes.TryGetValue(scope,out var byResource))
            {
                byResource=List<Grant>("grant",scope).GroupBy(g=>g.ResourceId)
                    .ToDictionary(g=>g.Key,g=>g.ToList());
                grantIndexes[scope]=byResource;
            }
            return byResource.TryGetValue(resource,out var grants)?grants:new List<Grant>();
        }
 
        internal Tx(Store store,SqliteConnection c,SqliteTransaction tx)
        {
            this.store=store;
            this.c=c;
            this.tx=tx;
        }
        internal void Execute(string sql) => c.Execute(sql,transaction:tx);
        internal List<string> Buckets()=>c.Query<string>("SELECT bucket FROM VaultFiles",transaction:tx).ToList();
        /// <summary>
        /// An organization routes by its own id and a personal scope by its owner id, so all
        /// personal scopes of one owner share a "p:" vault. Need throws 404 when the scope is
        /// missing.
        /// </summary>
        internal string ScopeBucket(string scopeId)=>Need<Scope>("scope",scopeId).Kind switch
        {
            "organization"=>"o:"+Require.Id(Need<Scope>("scope",scopeId).Id),
            "personal"=>"p:"+Require.Id(Need<Scope>("scope",scopeId).OwnerId),
            _=>throw new InvalidOperationException("Unknown scope kind.")
        };
        /// <summary>
        /// A bucket already in VaultFiles must have its file. A new bucket is attached with create,
        /// which makes the file and tables, registered, and marked modified so its first usage row
        /// is written this transaction.
        /// </summary>
        internal void EnsureBucket(string bucket,string scopeId)
        {
            var known=c.ExecuteScalar<long>("SELECT COUNT(*) FROM VaultFiles WHERE bucket=@bucket",new{bucket},tx)>0;
            var file=store.VaultPath(bucket);
            if(known && !File.Exists(file)) throw new IOException("Registered vault database is missing: "+scopeId);
            if(!known) { Attach(bucket,true);
            c.Execute("INSERT INTO VaultFiles VALUES(@bucket,@scopeId)",new{bucket,scopeId},tx);modified.Add(bucket); }
        }
        /// <summary>
        /// Returns the existing alias when the bucket is already attached. More than 10 vaults in
        /// one transaction fails with 409. A read-only reader for the same bucket is closed first
        /// so only one view of the file remains.
        /// </summary>
        private string Attach(string bucket,bool create=false)
        {
            if(attached.TryGetValue(bucket,out var existing)) return existing;
            if(attached.Count>=10) throw new ApiError(409,"too_many_vaults_in_transaction");
            var file=store.VaultPath(bucket);
            if(!create && !File.Exists(file)) throw new IOException("Registered vault database is missing.");
            if(readers.Remove(bucket,out var reader)) reader.Dispose();
            // Aliases are v0 to v9 in attach order, which is why the attach limit and alias
            // numbering agree.
            var alias="v"+attached.Count;
            c.Execute("ATTACH DATABASE @file AS "+alias,new{file},tx);
            store.VaultFileOpens++;
            if(c.ExecuteScalar<string>("PRAGMA "+alias+".journal_mode",transaction:tx)!="delete"
                || c.ExecuteScalar<int>("PRAGMA "+alias+".synchronous",transaction:tx)<2)
                throw new InvalidOperationException("Vault databases require DELETE journal and FULL synchronous mode.");
            attached[bucket]=alias;
            // A new vault gets the same Documents and Changes layout as main, plus a VaultFormat
            // row stamped with version 3 and its own routing key.
            if(create) c.Execute($"""
CREATE TABLE IF NOT EXISTS {alias}.Documents(kind TEXT NOT NULL,id TEXT NOT NULL,scope TEXT NOT NULL,json TEXT NOT NULL,PRIMARY KEY(kind,id));
CREATE INDEX IF NOT EXISTS {alias}.IX_Documents_Scope ON Documents(kind,scope);
CREATE TABLE IF NOT EXISTS {alias}.Changes(sequence INTEGER PRIMARY KEY,scopeId TEXT NOT NULL,kind TEXT NOT NULL,objectId TEXT NOT NULL,audience TEXT NOT NULL,payload TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS {alias}.IX_Changes_Scope ON Changes(scopeId,sequence);
CREATE TABLE IF NOT EXISTS {alias}.VaultFormat(version INTEGER NOT NULL,bucket TEXT NOT NULL);
INSERT INTO {alias}.VaultFormat SELECT 3,@bucket WHERE NOT EXISTS(SELECT 1 FROM {alias}.VaultFormat);
""",new{bucket},tx);
            // The stamp catches a file that belongs to a different bucket or format, for example a
            // vault file copied or renamed onto another hash.
            var fingerprint=c.QuerySingle<(int Version,string Bucket)>("SELECT version,bucket FROM "+alias+".VaultFormat",transaction:tx);
            if(fingerprint.Version!=3||fingerprint.Bucket!=bucket) throw new InvalidOperationException("Vault database identity mismatch.");
            return alias;
        }
        /// <summary>
        /// "$db" in the SQL becomes "main" for the main database, the alias for an attached vault,
        /// or "main" on a cached read-only connection to the vault file. Example: "SELECT json FROM
        /// $db.Documents" runs as "FROM v0.Documents" when the vault is attached as v0.
        /// </summary>
        private List<T> Read<T>(string bucket,string sql,object? parameters=null)
        {
            if(bucket=="") return c.Query<T>(sql.Replace("$db","main"),parameters,tx).ToList();
            if(attached.TryGetValue(bucket,out var alias))
                return c.Query<T>(sql.Replace("$db",alias),parameters,tx).ToList();
            var file=store.VaultPath(bucket);
            if(!File.Exists(file)) throw new IOException("Registered vault database is missing.");
            if(!readers.TryGetValue(bucket,out var reader)) { reader=Open(file,true); readers[bucket]=reader; store.VaultFileOpens++; }
            // The identity stamp is checked on every read through a reader, not only when it is
            // opened.
            var fingerprint=reader.QuerySingle<(int Version,string Bucket)>("SELECT version,bucket FROM VaultFormat");
            if(fingerprint.Version!=3||fingerprint.Bucket!=bucket) throw new InvalidOperationException("Vault database identity mismatch.");
            return reader.Query<T>(sql.Replace("$db","main"),parameters).ToList();
        }
        /// <summary>
        /// Null means the document was never stored; an empty string means it lives in main.
        /// </summary>
        private string? Location(string kind,string id)=>c.QuerySingleOrDefault<string>(
            "SELECT bucket FROM Locations WHERE kind=@kind AND id=@id",new{kind,id},tx);
        /// <summary>
        /// Answers from the cache first, including cached misses. A Locations row with no matching
        /// document throws, because the routing index disagrees with the data. Reading the same
        /// document as a different type deserializes it again under its own cache key.
        /// </summary>
        public T? Get<T>(string kind,string id)
        {
            var key=(kind,id,typeof(T));
            if(documents.TryGetValue(key,out var cached)) return cached is null?default:(T)cached;
            var bucket=Location(kind,id); if(bucket is null) { documents[key]=null; return default; }
            var json=Read<string>(bucket,"SELECT json FROM $db.Documents WHERE kind=@kind AND id=@id",new{kind,id}).SingleOrDefault()
                ?? throw new InvalidOperationException("Vault routing index is inconsistent.");
            var value=JsonSerializer.Deserialize<T>(json,Json);
            documents[key]=value;
            return value;
        }
        public T Need<T>(string kind,string id) => Get<T>(kind,id) ?? throw new ApiError(404,"not_found");
        /// <summary>
        /// A null scope means every scope. Only buckets that Locations says hold the kind are read.
        /// The cached list is copied on return, so callers may reorder or modify the list but share
        /// its element objects. No ORDER BY is applied, so the order follows bucket and row order.
        /// </summary>
        public List<T> List<T>(string kind,string? scope=null)
        {
            var key=(kind,scope,typeof(T));
            if(lists.TryGetValue(key,out var cached)) return new List<T>((List<T>)cached!);
            var buckets=c.Query<string>("SELECT DISTINCT bucket FROM Locations WHERE kind=@kind AND (@scope IS NULL OR scope=@scope)",
                new{kind,scope},tx).ToList();
            var values=buckets.SelectMany(bucket=>Read<string>(bucket,
                "SELECT json FROM $db.Documents WHERE kind=@kind AND (@scope IS NULL OR scope=@scope)",new{kind,scope}))
                .Select(j=>JsonSerializer.Deserialize<T>(j,Json)!).ToList();
            lists[key]=values;
            return new List<T>(values);
        }
        /// <summary>
        /// Org-prefixed kinds and the listed scoped kinds go to the vault of their JSON scopeId,
        /// and backups go to the personal vault of identityId. Everything else stays in main. A
        /// missing scopeId or identityId property makes GetProperty throw.
        /// </summary>
        private string Destination(string kind,string id,string json)
        {
            using var d=JsonDocument.Parse(json);var root=d.RootElement;
            if(kind.StartsWith("org-",StringComparison.Ordinal)) return ScopeBucket(root.GetProperty("scopeId").GetString()!);
            if(kind is "resource" or "revision" or "grant" or "member" or "invite" or "authority" or "revocation"
                or "sharing-preparation" or "authority-legacy" or "authority-entry" or "authority-head" or "sharing-policy" or "authority-disclosure")
                return ScopeBucket(root.GetProperty("scopeId").GetString()!);
            if(kind=="backup") return"p:"+Require.Id(root.GetProperty("identityId").GetString()!);
            return kind is "operation"? "":"";
        }
        /// <summary>
        /// The baseline is taken before anything changes. A resource write whose parent,
        /// restriction or deletion changed drops the retention cache for its scope. An
        /// authority-entry id may never be reused: it is refused with 409 here, and its INSERT has
        /// no upsert.
        /// </summary>
        public void Put<T>(string kind,string id,string scope,T value)
        {
            BeforeWrite();
            if(kind=="resource" && value is Resource resource)
            {
                var old=Get<Resource>(kind,id);
                if(old==null||old.ParentId!=resource.ParentId||old.Restricted!=resource.Restricted||old.Deleted!=resource.Deleted)
                    retentionAncestors.Remove(resource.ScopeId);
            }
            Invalidate(kind);
            var json=JsonSerializer.Serialize(value,Json);
            var destination=Destination(kind,id,json);
            var existing=Location(kind,id);
            Require.That(kind!="authority-entry" || existing is null,"operation_id_reused",409);
            // Vault-routed documents stay in their vault; only a document currently in main may
            // move, into a vault.
            if(existing!=null && existing!=destination && existing!="")
                throw new InvalidOperationException("Cannot move a routed document between vaults.");
            // The scope id is recovered from the key: "o:X" gives X and "p:X" gives "personal-X".
            if(destination!="") EnsureBucket(destination,destination[0]=='o'?destination[2..]:"personal-"+destination[2..]);
            var alias=destination==""?"main":Attach(destination);
            var update=kind=="authority-entry" ? "" : " ON CONFLICT(kind,id) DO UPDATE SET scope=excluded.scope,json=excluded.json";
            c.Execute("INSERT INTO "+alias+".Documents VALUES(@kind,@id,@scope,@json)"+update,
                new{kind,id,scope,json},tx);
            c.Execute("INSERT INTO Locations VALUES(@kind,@id,@scope,@bucket) "+
                "ON CONFLICT(kind,id) DO UPDATE SET scope=excluded.scope,bucket=excluded.bucket",
                new{kind,id,scope,bucket=destination},tx);
            // A document moved out of main loses its old row so it is not stored twice.
            if(existing==""&&destination!="") c.Execute("DELETE FROM main.Documents WHERE kind=@kind AND id=@id",new{kind,id},tx);
            IndexDocument(kind,id,scope,json);
            if(destination!="") modified.Add(destination);
            // Writing a scope ensures its vault exists even before any document is routed to it.
            if(kind=="scope") { var installed=JsonSerializer.Deserialize<Scope>(json,Json)!;
                EnsureBucket(installed.Kind=="organization"?"o:"+Require.Id(installed.Id):"p:"+Require.Id(installed.OwnerId),installed.Id); }
        }
        /// <summary>
        /// The baseline and invalidation happen before the lookup, so removing an absent document
        /// is a no-op that still marks the transaction as writing.
        /// </summary>
        public void Remove(string kind,string id)
        {
            BeforeWrite();
            Invalidate(kind);
            var bucket=Location(kind,id);
            if(bucket is null)
            {
                return;
            }

            var alias=bucket==""?"main":Attach(bucket);
            c.Execute("DELETE FROM "+alias+".Documents WHERE kind=@kind AND id=@id",new{kind,id},tx);
            c.Execute("DELETE FROM Locations WHERE kind=@kind AND id=@id",new{kind,id},tx);
            c.Execute("DELETE FROM DocumentIndex WHERE kind=@kind AND id=@id",new{kind,id},tx);
            if(bucket!="") modified.Add(bucket);
        }
        /// <summary>
        /// Sequence numbers come from the single EventClock row via UPDATE … RETURNING, so they
        /// increase across all vaults; with the clock at 41 this event gets 42. For resource
        /// events, older rows for the same object are deleted first, so only the latest change
        /// remains.
        /// </summary>
        public long Emit(string scopeId,string kind,string objectId,string audience,object value)
        {
            BeforeWrite();
            var bucket=ScopeBucket(scopeId);
            EnsureBucket(bucket,scopeId);
            var alias=Attach(bucket);
            if(kind=="resource")
                c.Execute("DELETE FROM "+alias+".Changes WHERE scopeId=@scopeId AND kind='resource' AND objectId=@objectId",
                    new{scopeId,objectId},tx);
            var sequence=c.ExecuteScalar<long>("UPDATE EventClock SET value=value+1 WHERE id=1 RETURNING value",transaction:tx);
            c.Execute("INSERT INTO "+alias+".Changes VALUES(@sequence,@scopeId,@kind,@objectId,@audience,@payload)",
                new{sequence,scopeId,kind,objectId,audience,payload=JsonSerializer.Serialize(value,Json)},tx);
            modified.Add(bucket);
            return sequence;
        }
        /// <summary>
        /// Pages through a scope's events after a known sequence in ascending order, up to limit
        /// rows.
        /// </summary>
        public List<Event> Changes(string scopeId,long after,int limit)=>Read<Event>(ScopeBucket(scopeId),
            "SELECT sequence,scopeId,kind,objectId,audience,payload FROM $db.Changes WHERE scopeId=@scopeId AND sequence>@after ORDER BY sequence LIMIT @limit",
            new{scopeId,after,limit});
        /// <summary>
        /// Picks one routable document still stored in main and not yet skipped, taking operations
        /// last. Documents whose destination is still main are recorded in MigrationSkipped so they
        /// are not picked again. The others are rewritten through Put, which moves them into their
        /// vault. Returns false once none remain.
        /// </summary>
        internal bool MigrateOne()
        {
            var row=c.QueryFirstOrDefault<Row>(
                "SELECT kind,id,scope,json FROM Documents WHERE kind IN ('member','invite','grant','resource','revision','backup','operation') AND EXISTS(SELECT 1 FROM Locations l WHERE l.kind=Documents.kind AND l.id=Documents.id AND l.bucket='') AND NOT EXISTS(SELECT 1 FROM MigrationSkipped m WHERE m.kind=Documents.kind AND m.id=Documents.id) ORDER BY CASE WHEN kind='operation' THEN 1 ELSE 0 END LIMIT 1",
                transaction:tx);
            if(row is null) return false;
            var destination=Destination(row.Kind,row.Id,row.Json);
            if(destination=="") { c.Execute("INSERT OR IGNORE INTO MigrationSkipped VALUES(@kind,@id)",
                new{row.Kind,row.Id},tx); return true; }
            // Passing a JsonElement keeps the stored JSON as it is instead of going through a
            // typed model.
            Put(row.Kind,row.Id,row.Scope,JsonSerializer.Deserialize<JsonElement>(row.Json));
            return true;
        }
        /// <summary>
        /// Moves all main events of one scope per call, keeping their sequence numbers, and returns
        /// false when main.Changes is empty.
        /// </summary>
        internal bool MigrateEvents()
        {
            var scope=c.QueryFirstOrDefault<string>("SELECT scopeId FROM main.Changes LIMIT 1",transaction:tx);
            if(scope is null) return false;
            var bucket=ScopeBucket(scope);
            EnsureBucket(bucket,scope);
            var alias=Attach(bucket);
            c.Execute("INSERT INTO "+alias+".Changes SELECT * FROM main.Changes WHERE scopeId=@scope; DELETE FROM main.Changes WHERE scopeId=@scope",
                new{scope},tx);
            modified.Add(bucket);return true;
        }
        /// <summary>
        /// Queries only main's Documents and deletes through Remove, so Locations and caches are
        /// updated too.
        /// </summary>
        public void PruneChallenges()
        {
            foreach(var key in c.Query<(string Kind,string Id)>("SELECT kind,id FROM Documents WHERE kind IN ('challenge','challenge-used') AND json_extract(json,'$.expires')<@now",
                new{now=Crypto.Now},tx).ToArray())
                    Remove(key.Kind,key.Id);
        }
        /// <summary>
        /// Counts challenges whose scope names no user document in main.
        /// </summary>
        public int UnknownChallengeCount()=>c.ExecuteScalar<int>("SELECT COUNT(*) FROM Documents ch LEFT JOIN Documents u ON u.kind='user' AND u.id=ch.scope WHERE ch.kind='challenge' AND u.id IS NULL",transaction:tx);
        /// <summary>
        /// Removes observed audit entries whose later timestamp, time or lastObservedAt, is older
        /// than before; a missing lastObservedAt counts as 0.
        /// </summary>
        public void PruneOrganizationObservations(string scope,string actor,long before)
        {
            var observed=Read<string>(ScopeBucket(scope),
                "SELECT id FROM $db.Documents WHERE kind='org-audit' AND scope=@scope AND json_extract(json,'$.observed')=1 AND MAX(json_extract(json,'$.time'),COALESCE(json_extract(json,'$.lastObservedAt'),0))<@before",
                new{scope,before});
            foreach(var id in observed) Remove("org-audit",id);
        }
        /// <summary>
        /// True while usage stays under maximum minus reserve minus 64 KiB; for a 100 MiB maximum
        /// that is below 94.9375 MiB.
        /// </summary>
        internal bool ObservationStorageAvailable()
        {
            var reserve=Math.Clamp(store.options.MaxDatabaseBytes/20,64*1024,8L*1024*1024);
            return UsedBytes()<store.options.MaxDatabaseBytes-reserve-64*1024;
        }
        /// <summary>
        /// Allows another observation only while the scope has fewer than 5000 observed entries,
        /// not counting observation.coverage, the actor has fewer than 999 of them, and storage is
        /// available.
        /// </summary>
        internal bool ObservationCapacity(string scope,string actor)
        {
            var (count,mine)=Read<(long Count,long Mine)>(ScopeBucket(scope),
                "SELECT COUNT(*),COALESCE(SUM(CASE WHEN json_extract(json,'$.actor')=@actor THEN 1 ELSE 0 END),0) FROM $db.Documents WHERE scope=@scope AND kind='org-audit' AND json_extract(json,'$.observed')=1 AND json_extract(json,'$.action')!='observation.coverage'",
                new{scope,actor}).Single();
            return count<5000 && mine<999 && ObservationStorageAvailable();
        }
        /// <summary>
        /// Builds a SQL term that adds, for each optional member absent from the JSON, the length
        /// of its last path segment plus 16. Example: an absent "grant.expiresAt" adds 9+16=25. A
        /// member present with a JSON null value adds nothing.
        /// </summary>
        private static string AbsentMemberAllowance(string column,params string[] members)
            => string.Concat(members.Select(m=>$" + (CASE WHEN json_type({column},'$.{m}') IS NULL THEN {m.Split('.').Last().Length+16} ELSE 0 END)"));
        private static readonly string[] GrantOptionalMembers=["state","acceptedEnvelope","acceptanceProof",
            "epoch","rotationProof","revocationProof","revocationCertificate","expiresAt","teamId","justification","teamRevision","authorizationUpgradeRequired","rotationProofRef","revocationProofRef"];
        /// <summary>
        /// Sizes each authorization-related document as if its optional members were present.
        /// Legacy statements from authority-legacy are used when any exist; whole authority
        /// documents are counted only when there are no statements and legacyHistory is set.
        /// </summary>
        internal List<long> AuthorizationEntrySizes(string scope,bool legacyHistory)
        {
            var bucket=ScopeBucket(scope);
            var values=Read<long>(bucket,"SELECT length(CAST(json AS BLOB))"+AbsentMemberAllowance("json","authorityLink")+" FROM $db.Documents WHERE scope=@scope AND kind='authority-entry'",new{scope}).ToList();
            values.AddRange(Read<long>(bucket,"SELECT length(CAST(json AS BLOB))"+AbsentMemberAllowance("json",GrantOptionalMembers)+" FROM $db.Documents WHERE scope=@scope AND kind='grant'",new{scope}));
            values.AddRange(Read<long>(bucket,"SELECT length(CAST(json AS BLOB))"+AbsentMemberAllowance("json",GrantOptionalMembers.Select(m=>"grant."+m).ToArray())+" FROM $db.Documents WHERE scope=@scope AND kind='org-recovery-custody'",new{scope}));
            values.AddRange(Read<long>(bucket,"SELECT length(CAST(json AS BLOB)) FROM $db.Documents WHERE scope=@scope AND kind IN ('revocation','org-custody-transfer')",new{scope}));
            // A resource is sized by a synthetic object of its id plus its creation proof and
            // certificate, taken from the resource itself or from its first revision "id:1".
            values.AddRange(Read<long>(bucket,"SELECT length(CAST(json_object('id',d.id,'proof',COALESCE(json_extract(d.json,'$.creationProof'),json_extract(r.json,'$.proof')),'certificate',COALESCE(json_extract(d.json,'$.creationCertificate'),json_extract(r.json,'$.certificate'))) AS BLOB)) FROM $db.Documents d LEFT JOIN $db.Documents r ON r.kind='revision' AND r.id=d.id||':1' WHERE d.scope=@scope AND d.kind='resource'",new{scope}));
            var statements=Read<long>(bucket,"SELECT length(CAST(j.value AS BLOB)) FROM $db.Documents d,json_each(d.json,'$.statements') j WHERE d.scope=@scope AND d.kind='authority-legacy'",new{scope});
            if(statements.Count>0) values.AddRange(statements);
            else if(legacyHistory)
                values.AddRange(Read<long>(bucket,"SELECT length(CAST(json AS BLOB)) FROM $db.Documents WHERE scope=@scope AND kind='authority'",new{scope}));
            return values;
        }
        /// <summary>
        /// Root groups (kind group with no parent) are counted at their id length plus 180 bytes
        /// each.
        /// </summary>
        internal (long Bytes,long Count) AuthorizationRootMetadataBytes(string scope)
            => Read<(long,long)>(ScopeBucket(scope),
                    "SELECT COALESCE(SUM(length(json_extract(json,'$.id'))+180),0),COUNT(*) FROM $db.Documents WHERE scope=@scope AND kind='resource' AND json_extract(json,'$.kind')='group' AND json_extract(json,'$.parentId') IS NULL",
                    new{scope}).Single();
        /// <summary>
        /// Only the first call per scope records a baseline, so the budget covers the whole
        /// transaction.
        /// </summary>
        internal void BeginAuthorizationBudget(string scope)
        {if(!authorizationBefore.ContainsKey(scope))authorizationBefore[scope]=VaultService.AuthorizationDocumentUsage(this,scope);}
        /// <summary>
        /// Reserved security writes may reach 256 MiB and 100,000 entries; others stop at 240 MiB
        /// and 95,904. Either limit may still be exceeded if the value did not grow past the
        /// baseline, which defaults to (0,0) when none was taken. Failure is 413.
        /// </summary>
        internal void CheckAuthorizationBudget(string scope)
        {
            var after=VaultService.AuthorizationDocumentUsage(this,scope);var before=authorizationBefore.GetValueOrDefault(scope);
            var reserved=securityCapacity && !ordinaryCapacityRequired;
            var limit=(256L-(reserved?0:16))*1024*1024;var count=100000-(reserved?0:4096);
            Require.That((after.Bytes<=limit||after.Bytes<=before.Bytes)&&(after.Count<=count||after.Count<=before.Count),"authorization_capacity",413);
        }
 
        /// <summary>
        /// Deletes operation receipts in main created more than 600 before Crypto.Now; a receipt
        /// with no created value counts as 0 and is pruned.
        /// </summary>
        public void PruneReceipts()
        {
            foreach(var id in c.Query<string>(
                "SELECT id FROM main.Documents WHERE kind='operation' AND COALESCE(json_extract(json,'$.created'),0)<@before",
                new{before=Crypto.Now-600},tx).ToArray())
                    Remove("operation",id);
        }
        /// <summary>
        /// The newest 20 revisions, revision 1, pinned revisions and revisions whose proof iat lies
        /// within 600 of now are all kept. A group that is an ancestor of a live resource pins, per
        /// epoch, the Last element of the descending order, i.e. the lowest revision; for revisions
        /// 9, 8 and 7 in one epoch, 7 is pinned.
        /// </summary>
        public void TrimHistory(string resource,long? now=null)
        {
            var current=Need<Resource>("resource",resource);var all=List<Resource>("revision",resource).OrderByDescending(r=>r.Revision).ToArray();var pinned=new HashSet<long>();
            if(current.Kind=="group")
            {
                // A retention switch entitles this group and every current descendant
                // identically.  Scan a freshly live resource set once when the
                // in-transaction ancestor cache is absent; do not key the memoization by
                // resource id and recursively enumerate organization-wide resources for
                // every resource with a complete bounded history.
                if(!retentionAncestors.TryGetValue(current.ScopeId,out var ancestors))
                {
                    ancestors=new();
                    var resources=List<Resource>("resource",current.ScopeId).ToDictionary(r=>r.Id);
                    foreach(var node in resources.Values.Where(r=>!r.Deleted))
                    {
                        // Climbs from each live resource through unrestricted parents, adding each
                        // parent id. It stops at a restricted node, a root, a parent not in the
                        // scope, or a revisit, so a parent cycle cannot loop.
                        var h=node;var visited=new HashSet<string>();
                        while(!h.Restricted&&h.ParentId is not null&&visited.Add(h.Id))
                        {ancestors.Add(h.ParentId);if(!resources.TryGetValue(h.ParentId,out h))break;}
                    }
                    retentionAncestors[current.ScopeId]=ancestors;RetentionScopeScans++;
                }
                if(ancestors.Contains(current.Id))pinned.UnionWith(all.GroupBy(r=>r.Epoch).Select(g=>g.Last().Revision));
            }
            // Skip(20) after the descending sort leaves only older revisions; with 25 revisions,
            // revisions 5 to 2 are candidates.
            foreach(var revision in all.Skip(20).Where(r=>r.Revision!=1&&!pinned.Contains(r.Revision)&&Crypto.Number(Crypto.Peek(r.Proof),"iat")<(now??Crypto.Now)-600))
                Remove("revision",revision.Id+":"+revision.Revision);
        }
        /// <summary>
        /// Only session, invite, grant and member are indexed, and only string-valued fields. Old
        /// entries are replaced on every write. A grant is indexed under grant-identity for both
        /// recipient and sender; INSERT OR IGNORE collapses the duplicate when both are the same
        /// identity.
        /// </summary>
        internal void IndexDocument(string kind,string id,string scope,string json)
        {
            if(kind is not("session" or "invite" or "grant" or "member")) return;
            c.Execute("DELETE FROM DocumentIndex WHERE kind=@kind AND id=@id",new{kind,id},tx);
            using var document=JsonDocument.Parse(json);var v=document.RootElement;
            void Add(string name,string field)
            {
                if(!v.TryGetProperty(field,out var property)||property.ValueKind!=JsonValueKind.String)return;
                c.Execute("INSERT OR IGNORE INTO DocumentIndex VALUES(@name,@value,@kind,@id,@scope)",
                    new{name,value=property.GetString()!,kind,id,scope},tx);
            }
            if(kind=="session")Add("refresh","refreshHash");
            if(kind=="invite")
            {
                Add("invite-token","tokenHash");
                Add("invite-recipient","recipientId");
            }
            if(kind=="member")Add("member-identity","identityId");
            if(kind=="grant")
            {
                Add("grant-identity","recipientId");
                Add("grant-identity","senderId");
            }
        }
        /// <summary>
        /// Runs once, guarded by the migration/lookup-v1 marker. It rebuilds the index by reading
        /// each document from the bucket recorded in Locations.
        /// </summary>
        internal void InitializeIndexes()
        {
            if(Get<bool>("migration","lookup-v1")) return;
            foreach(var kind in new[]{"session","invite","grant","member"})
                foreach(var row in c.Query<(string Id,string Scope,string Bucket)>(
                    "SELECT id,scope,bucket FROM Locations WHERE kind=@kind",new{kind},tx).ToArray())
                {
                    var json=Read<string>(row.Bucket,"SELECT json FROM $db.Documents WHERE kind=@kind AND id=@id",
                        new{kind,id=row.Id}).Single();
                    IndexDocument(kind,row.Id,row.Scope,json);
                }
            Put("migration","lookup-v1","server",true);
        }
        /// <summary>
        /// Returns the first indexed match without any ordering, or default when none exists.
        /// </summary>
        public T? Lookup<T>(string name,string value)
        {
            var entries=c.Query<(string Kind,string Id)>(
                "SELECT kind,id FROM DocumentIndex WHERE name=@name AND value=@value LIMIT 1",
                new{name,value},tx).ToArray();
            return entries.Length==0?default:Get<T>(entries[0].Kind,entries[0].Id);
        }
        /// <summary>
        /// Every indexed entry must resolve; an index row pointing at a missing document throws 404
        /// through Need.
        /// </summary>
        public List<T> LookupAll<T>(string name,string value)
        {
            var entries=c.Query<(string Kind,string Id)>(
                "SELECT kind,id FROM DocumentIndex WHERE name=@name AND value=@value",
                new{name,value},tx).ToArray();
            return entries.Select(x=>Need<T>(x.Kind,x.Id)).ToList();
        }
        /// <summary>
        /// Scopes that have at least one indexed entry with this name and value, without
        /// duplicates.
        /// </summary>
        public List<string> IndexedScopes(string name,string value)=>c.Query<string>(
            "SELECT DISTINCT scope FROM DocumentIndex WHERE name=@name AND value=@value",
            new{name,value},tx).ToList();
        /// <summary>
        /// Row shape for the MigrateOne query; Dapper maps the kind, id, scope and json columns
        /// onto it.
        /// </summary>
        private sealed record Row(string Kind,string Id,string Scope,string Json);
    }
}
