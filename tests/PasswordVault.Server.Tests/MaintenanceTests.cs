/*
 * Exercises the server's command-line maintenance flags against a data directory left behind by a
 * stopped server. Prepare runs a server in-process to create an owner, a member and an
 * organization with two items, and returns the directory with the item listing as a baseline
 * string. Main calls Program.Main with the flags and captures what it prints, and Sql inspects the
 * SQLite files directly. Served starts a new server on the result and lists the items again, so
 * each test can compare that listing with the baseline. Main swaps the process-wide Console.Out,
 * so the class sits in the "Program.Main" collection, and xUnit does not run it in parallel with
 * other tests in that collection.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace PasswordVault.Server.Tests;

/// <summary>The maintenance flags, run through Program.Main on a data directory that a stopped server filled.</summary>
[Collection("Program.Main")]
public class MaintenanceTests
{
    /// <summary>
    /// Data is the data directory, Owner is the client whose keys Served reuses, Org is the
    /// organization id, and Items is the baseline listing built by Items.
    /// </summary>
    record Prepared(string Data, Client Owner, string Org, string Items);

    /// <summary>A server fills a data directory (owner, member, an organization with two items) and stops.</summary>
    static async Task<Prepared> Prepare(string? reservedScope = null, string mode = "Organization")
    {
        // The vault is disposed when Prepare returns; that is the stop the summary describes,
        // before any flag touches the directory.
        using var vault = new Vault(("Vault:Mode", mode));
        // The member's client is not kept; it only adds a second identity to the directory.
        var owner = await vault.Owner(); await vault.Member();
        var org = await owner.CreateOrganization();
        var device = await owner.Unlock(org);
        // The item ids g1 and g2 are the ones the organization backup test later reads back from
        // the snapshot.
        await Client.Ok(device.Write(org, "g1")); await Client.Ok(device.Write(org, "g2"));
        // The listing is taken while this first server still runs; each test compares its later
        // listing with this string.
        var items = Items(await device.Get($"/v1/scopes/{org}/resources"));
        // The API refuses such ids, so an older server's organization under a reserved personal id is written through the store.
        if (reservedScope != null) vault.Store.Run(tx =>
        {
            // A copy of the organization's scope row is stored under the reserved id, with only
            // its Id changed, so the store holds two scopes with the same content.
            tx.Put("scope", reservedScope, owner.Id, tx.Need<Scope>("scope", org) with { Id = reservedScope });
            // The owner's membership is copied with the same "scope:identity" key shape and
            // ScopeId set to the reserved id, so a membership is routed to the reserved scope.
            tx.Put("member", reservedScope + ":" + owner.Id, reservedScope, tx.Need<Member>("member", org + ":" + owner.Id) with { Id = reservedScope + ":" + owner.Id, ScopeId = reservedScope });
            return 0;
        });
        return new(vault.Data, owner, org, items);
    }
    /// <summary>
    /// Each entry becomes "id=ciphertext" and the entries are joined by commas in server order,
    /// e.g. "g1=&lt;c1&gt;,g2=&lt;c2&gt;"; any change of id, ciphertext or order breaks the
    /// equality checks.
    /// </summary>
    static string Items(JsonNode page) => string.Join(",", page["resources"]!.AsArray().Select(e => e!["resource"]!["id"] + "=" + e["resource"]!["ciphertext"]));
    /// <summary>Starts a server on the data directory and reads the organization's items as its owner.</summary>
    static async Task<string> Served(string data, Prepared prepared)
    {
        // The new vault points at the existing directory instead of a fresh one, so it serves
        // whatever the maintenance run left.
        using var vault = new Vault(("Vault:DataDirectory", data));
        // Reflection reads Client's non-public instance field "root", and Activator passes the new
        // vault and that value to a non-public constructor, giving a client bound to the new
        // server.
        var root = typeof(Client).GetField("root", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(prepared.Owner)!;
        var owner = (Client)Activator.CreateInstance(typeof(Client), BindingFlags.NonPublic | BindingFlags.Instance, null, [vault, root], null)!;
        (owner.AuthKey, owner.ContentKey, owner.DeviceId, owner.Certificate, owner.TotpSecret) = (prepared.Owner.AuthKey, prepared.Owner.ContentKey, prepared.Owner.DeviceId, prepared.Owner.Certificate, prepared.Owner.TotpSecret);
        await owner.Login();
        // The organization is unlocked on the new server and its listing is returned in the same
        // form as Prepared.Items.
        return Items(await (await owner.Unlock(prepared.Org)).Get($"/v1/scopes/{prepared.Org}/resources"));
    }
    /// <summary>Runs the program as an operator would, and returns what it printed.</summary>
    static string Main(string data, params string[] flags)
    {
        // The original writer is kept and restored in finally, even when Program.Main throws; the
        // tests that expect ApiError or IOException depend on that.
        var console = Console.Out; var output = new StringWriter(); Console.SetOut(output);
        // The fixed settings point the program at the directory and allow a plain-http loopback
        // origin; the test's flags come after them.
        try { Program.Main(["--Vault:DataDirectory=" + data, "--Vault:PublicOrigin=http://localhost", "--Vault:AllowInsecureLoopback=true", .. flags]); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }
    static object? Sql(string file, string sql)
    {
        // Pooling is off, so disposing the connection releases the file and no pooled handle stays
        // open while the program vacuums, copies or hashes it.
        using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        // ExecuteScalar returns the first column of the first row, or null when there is none; the
        // filler script passes several statements in one command text.
        c.Open(); using var command = c.CreateCommand(); command.CommandText = sql; return command.ExecuteScalar();
    }
    /// <summary>
    /// The search includes subdirectories, so the organization vaults under organizations/ are
    /// counted along with the top-level files.
    /// </summary>
    static string[] Databases(string data) => Directory.GetFiles(data, "*.db", SearchOption.AllDirectories);
    /// <summary>
    /// An organization's vault file is named by the lowercase hex SHA-256 of its UTF-8 id: 64 hex
    /// characters under organizations/, ending in ".db".
    /// </summary>
    static string VaultFile(string org) => "organizations/" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(org))).ToLowerInvariant() + ".db";

    [Fact]
    public async Task Compact_vaults_vacuums_every_database_and_keeps_the_data()
    {
        var prepared = await Prepare();
        // Space that deletions freed: a filler table written and dropped in every database.
        foreach (var file in Databases(prepared.Data)) Sql(file, "CREATE TABLE Filler(x); INSERT INTO Filler SELECT randomblob(4096) FROM json_each('[1,2,3,4,5,6,7,8]'); DROP TABLE Filler;");
        // Eight 4096-byte blobs fill several pages, so after the drop every file must report free
        // pages; this shows that the later zero comes from compaction.
        Assert.All(Databases(prepared.Data), file => Assert.True((long)Sql(file, "PRAGMA freelist_count")! > 0));
        Main(prepared.Data, "--compact-vaults");
        // Compaction must not add or remove files: the test expects exactly two, the server
        // database and the one organization vault.
        Assert.Equal(2, Databases(prepared.Data).Length);
        // Every file must show a free-list count of zero, not just the first one.
        Assert.All(Databases(prepared.Data), file => Assert.Equal(0L, Sql(file, "PRAGMA freelist_count")));
        // The rewritten files must still decrypt and list the same ids and ciphertexts.
        Assert.Equal(prepared.Items, await Served(prepared.Data, prepared));
    }

    [Fact]
    public async Task Backup_writes_every_database_with_a_manifest_and_restores()
    {
        var prepared = await Prepare();
        // The "backup" path inside the fresh temp directory does not exist yet; an existing
        // destination is refused.
        var backup = Path.Combine(Directory.CreateTempSubdirectory("pv-backup-").FullName, "backup");
        Main(prepared.Data, "--backup", backup);
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(backup, "manifest.json")))!;
        Assert.Equal("passwordvault-split-v3", manifest["format"]!.GetValue<string>());
        // Each manifest entry's relative path maps to its hex digest; a duplicate path would throw
        // here.
        var files = manifest["files"]!.AsArray().ToDictionary(f => f!["path"]!.GetValue<string>(), f => f!["sha256"]!.GetValue<string>());
        Assert.Contains("server.db", files.Keys); Assert.Contains(VaultFile(prepared.Org), files.Keys);
        // Relative paths are normalised to forward slashes before the comparison, so the manifest
        // must list exactly the .db files of the source, no more and no fewer.
        Assert.Equal(Databases(prepared.Data).Select(f => Path.GetRelativePath(prepared.Data, f).Replace('\\', '/')).Order(), files.Keys.Order());
        // Each copied file is hashed again and must match the digest in its manifest entry.
        foreach (var (path, sha256) in files) Assert.Equal(sha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(backup, path)))).ToLowerInvariant());

        // The backup holds no key ring: the restored server keeps the operator's protection-keys (TOTP secrets are protected with them).
        var copy = Directory.CreateTempSubdirectory("pv-restore-").FullName;
        // Files named in the manifest come from the backup, and files under protection-keys come
        // from the source directory, all into a fresh directory.
        foreach (var path in files.Keys.Concat(Directory.GetFiles(Path.Combine(prepared.Data, "protection-keys")).Select(f => Path.GetRelativePath(prepared.Data, f))))
        { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, path))!); File.Copy(Path.Combine(files.ContainsKey(path) ? backup : prepared.Data, path), Path.Combine(copy, path)); }
        Assert.Equal(prepared.Items, await Served(copy, prepared));
    }

    [Fact]
    public async Task Backup_organization_writes_that_organizations_vault_file()
    {
        var prepared = await Prepare();
        // The snapshot path does not exist yet; An_existing_destination_is_refused covers the case
        // where it does.
        var file = Path.Combine(Directory.CreateTempSubdirectory("pv-org-").FullName, "org.db");
        Main(prepared.Data, "--backup-organization", prepared.Org, file);
        // The snapshot's VaultFormat bucket is "o:" plus the organization id, and its resource
        // documents, ordered by id, are g1 and g2.
        Assert.Equal("o:" + prepared.Org + " g1,g2", Sql(file, "SELECT bucket || ' ' || (SELECT group_concat(id) FROM (SELECT id FROM Documents WHERE kind='resource' ORDER BY id)) FROM VaultFormat"));
    }

    [Theory]
    [InlineData("personal", "invalid_scope")]
    [InlineData("unknown", "not_found")]
    public async Task Backup_organization_refuses_a_personal_or_unknown_scope(string which, string error)
    {
        // Public mode gives every user a personal scope.
        var prepared = await Prepare(mode: "Public");
        // A personal scope id is "personal-" plus the identity id; this one exists because the
        // server ran in Public mode.
        var personal = "personal-" + prepared.Owner.Id;
        var file = Path.Combine(Directory.CreateTempSubdirectory("pv-org-").FullName, "org.db");
        // The refusal reaches the caller as an ApiError: invalid_scope for the personal scope, and
        // not_found for an id that has no scope.
        Assert.Equal(error, Assert.Throws<ApiError>(() => Main(prepared.Data, "--backup-organization", which == "personal" ? personal : "nosuchorg", file)).Code);
        // A refused run leaves no file at the destination.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Reserved_scope_migration_lists_and_archives_exactly_the_candidate()
    {
        // The id carries the reserved "personal-" prefix, with a random suffix in place of an
        // identity id.
        var reserved = "personal-" + Crypto.Random();
        var prepared = await Prepare(reserved);
        // Without an apply flag the run only reports; Single fails unless exactly one printed line
        // contains "dryRun", and that line is parsed as JSON.
        var dryRun = JsonNode.Parse(Main(prepared.Data, "--migrate-reserved-scopes").Split('\n').Single(line => line.Contains("dryRun")))!;
        Assert.True(dryRun["dryRun"]!.GetValue<bool>());
        // Exactly one candidate, the copied scope, is expected; the real organization id is not
        // listed.
        var candidate = dryRun["candidates"]!.AsArray().Single()!;
        Assert.Equal(reserved, candidate["id"]!.GetValue<string>());
        Assert.Equal("organization", candidate["recordedKind"]!.GetValue<string>());
        Assert.Equal(1, candidate["organizationRoutedRows"]!.GetValue<long>());

        // Apply accepts only an id that the dry run lists; the real organization id is refused
        // with reserved_scope_conflict_not_found.
        Assert.Equal("reserved_scope_conflict_not_found", Assert.Throws<ApiError>(() => Main(prepared.Data, "--apply-reserved-scope", prepared.Org)).Code);
        var applied = JsonNode.Parse(Main(prepared.Data, "--apply-reserved-scope", reserved).Split('\n').Single(line => line.Contains("archivedScope")))!;
        Assert.Equal(reserved, applied["archivedScope"]!.GetValue<string>());
        // A second dry run after the archive finds no candidates left.
        Assert.Empty(JsonNode.Parse(Main(prepared.Data, "--migrate-reserved-scopes").Split('\n').Single(line => line.Contains("dryRun")))!["candidates"]!.AsArray());
        // The real organization still serves the same items after the archive.
        Assert.Equal(prepared.Items, await Served(prepared.Data, prepared));
    }

    [Theory]
    [InlineData("--backup")]
    [InlineData("--backup-organization")]
    public async Task An_existing_destination_is_refused(string flag)
    {
        var prepared = await Prepare();
        // "taken" is made to exist before the run: as a directory for --backup, and as a file
        // holding "keep" for --backup-organization.
        var existing = Path.Combine(Directory.CreateTempSubdirectory("pv-exists-").FullName, "taken");
        if (flag == "--backup") Directory.CreateDirectory(existing); else File.WriteAllText(existing, "keep");
        // The organization flag takes the id before the path, so the argument list differs by
        // flag.
        var error = Assert.Throws<IOException>(() => Main(prepared.Data, flag == "--backup" ? [flag, existing] : [flag, prepared.Org, existing]));
        Assert.Equal("Backup destination exists.", error.Message);
        // The temp directory still holds only the entry made beforehand, so the refused run wrote
        // nothing beside it.
        Assert.Single(Directory.GetFileSystemEntries(Path.GetDirectoryName(existing)!));
    }

    [Theory]
    [InlineData("Specify a new backup directory path.", "--backup")]
    [InlineData("Specify organization ID and new snapshot file path.", "--backup-organization", "someorg")]
    [InlineData("Specify the exact reserved organization scope ID from --migrate-reserved-scopes.", "--apply-reserved-scope")]
    public async Task A_missing_argument_is_refused_with_its_message(string message, params string[] flags)
    {
        // Each case leaves out the last argument its flag needs, e.g. --backup-organization gets
        // an id but no path.
        var prepared = await Prepare();
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => Main(prepared.Data, flags)).Message);
    }
}
