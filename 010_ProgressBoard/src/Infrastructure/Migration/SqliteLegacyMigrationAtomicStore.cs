/*
 * Stores legacy migration commit state in SQLite and reads it back for one tenant and project at a
 * time. Each public method opens its own connection through Open, runs the schema step, then reads
 * or writes inside that connection. InitializeTargetAsync seeds the target authority row once.
 * ReadAsync(token) classifies an operation as committed, in progress, not committed or conflicting
 * from the receipt, evidence, target and claim rows, all read in one transaction. The staging
 * schema is moved from version 2 to 3 and from 3 to 4 in single transactions, each rolled back
 * whole on any error.
 */
using System.Data;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using ProgressBoard.Application.Migration;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using Microsoft.Data.Sqlite;

namespace ProgressBoard.Infrastructure.Migration;

public sealed partial class SqliteLegacyMigrationAtomicStore : ILegacyMigrationAtomicCommitStore, ILegacyHierarchyAtomicCommitStore, ILegacyMigrationCommitStatusReader, ILegacyHierarchyCommitStatusReader, ILegacyMigrationTargetAuthorityReader
{
    /// <summary>
    /// The factory is called once per operation, so each call gets a fresh connection that the
    /// caller disposes. The fault point is compared by Fault so a chosen step can be made to throw.
    /// </summary>
    private readonly Func<SqliteConnection> _connections; private readonly SqliteMigrationFaultPoint _fault;
    /// <summary>
    /// The fault point defaults to None, which disables injected faults.
    /// </summary>
    public SqliteLegacyMigrationAtomicStore(Func<SqliteConnection> connectionFactory, SqliteMigrationFaultPoint fault=SqliteMigrationFaultPoint.None){_connections=connectionFactory??throw new ArgumentNullException(nameof(connectionFactory));_fault=fault;}
    /// <summary>
    /// The blank-string check sits inside the lambda, so a whitespace connection string is accepted
    /// here and only throws ArgumentException when Open first invokes the factory.
    /// </summary>
    public SqliteLegacyMigrationAtomicStore(string connectionString, SqliteMigrationFaultPoint fault=SqliteMigrationFaultPoint.None):this(()=>new SqliteConnection(string.IsNullOrWhiteSpace(connectionString)?throw new ArgumentException("explicit connection string required",nameof(connectionString)):connectionString),fault){}
    /// <summary>
    /// INSERT OR IGNORE leaves an existing row untouched, so the read-back comparison is what
    /// detects a clash: seeding twice with equal values succeeds, while different values throw. A
    /// null active run is stored as SQL NULL.
    /// </summary>
    public async Task InitializeTargetAsync(LegacyMigrationTargetAuthoritySnapshot target, CancellationToken cancellationToken=default){await using var c=await Open(cancellationToken);await Schema(c,cancellationToken);await using var q=c.CreateCommand();q.CommandText="INSERT OR IGNORE INTO migration_target(tenant,project,pver,hver,lver,active_run) VALUES($t,$p,$pv,$hv,$lv,$r)";P(q,"$t",target.TenantId.ToString());P(q,"$p",target.ProjectId.ToString());P(q,"$pv",target.ProjectVersion.Value);P(q,"$hv",target.HierarchyVersion.Value);P(q,"$lv",target.MigrationLedgerVersion.Value);P(q,"$r",target.ActiveMigrationRunId??(object)DBNull.Value);await q.ExecuteNonQueryAsync(cancellationToken);if(await ReadTarget(c,target.TenantId,target.ProjectId,cancellationToken)!=target)throw new InvalidOperationException("migration target already seeded with different authority");}

    /// <summary>
    /// The first overload returns the seeded target snapshot. The second resolves what became of an
    /// operation whose outcome the caller could not observe.
    /// </summary>
    public async Task<LegacyMigrationTargetAuthoritySnapshot> ReadAsync(TenantId tenantId, ResourceId projectId, CancellationToken cancellationToken){await using var c=await Open(cancellationToken);await Schema(c,cancellationToken);return await ReadTarget(c,tenantId,projectId,cancellationToken);}    public async Task<LegacyMigrationCommitStatus> ReadAsync(LegacyMigrationOutcomeUnknownToken token, CancellationToken cancellationToken)
    {
        await using var c=await Open(cancellationToken);await Schema(c,cancellationToken);
        // deferred:false starts an immediate transaction, taking the write lock up front so the
        // receipt, target and claim reads see one consistent state.
        await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable,deferred:false);
        // Without a target row nothing can be judged, so the result is a conflict with no target.
        // The transaction is still committed to end it cleanly.
        var receipt=await ReadReceipt(c,token.TenantId,token.ProjectId,token.ExecutionOperationId,cancellationToken,tx);var target=await ReadTarget(c,token.TenantId,token.ProjectId,cancellationToken,tx);if(target is null){await tx.CommitAsync(cancellationToken);return StatusConflict(token,null);}
        // A receipt alone is not enough: evidence must exist and the stored snapshot must match
        // exactly, otherwise a conflict is reported. A committed status takes its version from the
        // receipt's commit version.
        if(receipt is not null){var evidence=await ReadEvidence(c,token.TenantId,token.ProjectId,token.ExecutionOperationId,cancellationToken,tx);if(evidence is null||!await CommittedSnapshotExact(c,tx,token,receipt,target,cancellationToken)){await tx.CommitAsync(cancellationToken);return StatusConflict(token,target);}await tx.CommitAsync(cancellationToken);return new(LegacyMigrationCommitStatusKind.Committed,new EntityVersion(receipt.CommitVersion.Value),false,Guid.Empty,0,true,target.ProjectVersion,target.HierarchyVersion,target.MigrationLedgerVersion,null,null,receipt,evidence);}
        // With no receipt, a claim row for the same operation means a run holds it.
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT claim_id,lease_epoch,state FROM migration_claim WHERE tenant=$t AND project=$p AND op=$o";
        P(q,"$t",token.TenantId.ToString());P(q,"$p",token.ProjectId.ToString());P(q,"$o",token.ExecutionOperationId.Value);await using var r=await q.ExecuteReaderAsync(cancellationToken);
        // The reader is disposed before the commit so no statement is still open on the
        // connection. The lease epoch serves both as the status version and as the epoch field.
        if(await r.ReadAsync(cancellationToken)){var id=Guid.Parse(r.GetString(0));var epoch=r.GetInt64(1);await r.DisposeAsync();await tx.CommitAsync(cancellationToken);return new(LegacyMigrationCommitStatusKind.InProgress,new EntityVersion(epoch),true,id,epoch,false,target.ProjectVersion,target.HierarchyVersion,target.MigrationLedgerVersion,"sqlite",null,null,null);} 
        await r.DisposeAsync();await tx.CommitAsync(cancellationToken);
        // No receipt and no claim means the operation is confirmed as not committed, reported with
        // version 1 and the current target versions.
        return new(LegacyMigrationCommitStatusKind.NotCommittedConfirmed,new EntityVersion(1),false,Guid.Empty,0,true,target.ProjectVersion,target.HierarchyVersion,target.MigrationLedgerVersion,null,null,null,null);
    }

    /// <summary>
    /// Reads the payload's non-public MaterializedValues property by reflection and copies it into
    /// an array. If the property is absent, GetProperty returns null and the call throws.
    /// </summary>
    private static IReadOnlyList<object> Materialized(LegacyMigrationAtomicCommitPayload p)=>((IEnumerable)typeof(LegacyMigrationAtomicCommitPayload).GetProperty("MaterializedValues",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.GetValue(p)!).Cast<object>().ToArray();
    private async Task<SqliteConnection> Open(CancellationToken ct){var c=_connections() ?? throw new InvalidOperationException("connection factory returned null");await c.OpenAsync(ct);await using var q=c.CreateCommand();q.CommandText="PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000; PRAGMA journal_mode=WAL;";await q.ExecuteNonQueryAsync(ct);return c;}
    /// <summary>
    /// The whole upgrade is one batch in one immediate transaction, so a failing statement leaves
    /// the database at version 2.
    /// </summary>
    private static async Task UpgradeV2ToV3(SqliteConnection c,CancellationToken ct){
        await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable,deferred:false);
        try{await using var q=c.CreateCommand();
            q.Transaction=tx;
            // The base tables use IF NOT EXISTS, but the ALTER statements, the hierarchy table and
            // its index do not, so running this on a database that already has them fails and
            // rolls back. The deferred foreign keys let child rows be inserted before their
            // migration_commit row within a transaction; they are checked at commit. The final
            // UPDATE only changes a row still at version 2.
            q.CommandText=
                "CREATE TABLE IF NOT EXISTS migration_target(tenant TEXT,project TEXT,pver INTEGER,hver INTEGER,lver INTEGER,active_run TEXT,PRIMARY KEY(tenant,project));"+
                "CREATE TABLE IF NOT EXISTS migration_claim(tenant TEXT,project TEXT,op TEXT,claim_id TEXT,lease_epoch INTEGER,state TEXT,PRIMARY KEY(tenant,project,op));"+
                "CREATE TABLE IF NOT EXISTS migration_commit(tenant TEXT,project TEXT,op TEXT,commit_id TEXT,commit_version INTEGER,fingerprint TEXT,executor TEXT,evidence_id TEXT,evidence_version INTEGER,migration_run TEXT,source_count INTEGER,mapped_count INTEGER,entity_count INTEGER,mapping_count INTEGER,value_count INTEGER,ppv INTEGER,npv INTEGER,phv INTEGER,nhv INTEGER,plv INTEGER,nlv INTEGER,PRIMARY KEY(tenant,project,op));"+
                "CREATE TABLE IF NOT EXISTS migration_entity(tenant TEXT,project TEXT,op TEXT,idx INTEGER,entity_type INTEGER,legacy_key TEXT,entity_version INTEGER,row_hash TEXT,PRIMARY KEY(tenant,project,op,idx),FOREIGN KEY(tenant,project,op) REFERENCES migration_commit(tenant,project,op) DEFERRABLE INITIALLY DEFERRED);"+
                "CREATE TABLE IF NOT EXISTS migration_mapping(tenant TEXT,project TEXT,op TEXT,idx INTEGER,stable_id TEXT,entity_version INTEGER,row_hash TEXT,PRIMARY KEY(tenant,project,op,idx),FOREIGN KEY(tenant,project,op) REFERENCES migration_commit(tenant,project,op) DEFERRABLE INITIALLY DEFERRED);"+
                "CREATE TABLE IF NOT EXISTS migration_value(tenant TEXT,project TEXT,op TEXT,idx INTEGER,pointer TEXT,value_kind INTEGER,value_hash TEXT,value_blob BLOB,PRIMARY KEY(tenant,project,op,idx),FOREIGN KEY(tenant,project,op) REFERENCES migration_commit(tenant,project,op) DEFERRABLE INITIALLY DEFERRED);"+
                "CREATE TABLE IF NOT EXISTS migration_ledger(tenant TEXT,project TEXT,op TEXT,event_hash TEXT,PRIMARY KEY(tenant,project,op));"+
                "CREATE TABLE IF NOT EXISTS migration_audit(tenant TEXT,project TEXT,op TEXT,event_hash TEXT,PRIMARY KEY(tenant,project,op));"+
                "CREATE TABLE IF NOT EXISTS migration_outbox(tenant TEXT,project TEXT,op TEXT,event_hash TEXT,PRIMARY KEY(tenant,project,op));"+
                "ALTER TABLE migration_commit ADD COLUMN commit_kind TEXT NOT NULL DEFAULT 'base';"+
                "ALTER TABLE migration_commit ADD COLUMN base_authority_fingerprint TEXT;"+
                "ALTER TABLE migration_commit ADD COLUMN combined_binding_fingerprint TEXT;"+
                "ALTER TABLE migration_commit ADD COLUMN policy_version TEXT;"+
                "ALTER TABLE migration_commit ADD COLUMN policy_hash TEXT;"+
                "ALTER TABLE migration_commit ADD COLUMN graph_fingerprint TEXT;"+
                "ALTER TABLE migration_commit ADD COLUMN project_row_count INTEGER NOT NULL DEFAULT 0;"+
                "ALTER TABLE migration_commit ADD COLUMN major_row_count INTEGER NOT NULL DEFAULT 0;"+
                "ALTER TABLE migration_commit ADD COLUMN middle_row_count INTEGER NOT NULL DEFAULT 0;"+
                "ALTER TABLE migration_commit ADD COLUMN task_row_count INTEGER NOT NULL DEFAULT 0;"+
                "CREATE TABLE migration_hierarchy_row(tenant TEXT NOT NULL,project TEXT NOT NULL,op TEXT NOT NULL,idx INTEGER NOT NULL,entity_type INTEGER NOT NULL,legacy_key TEXT NOT NULL,target_id TEXT NOT NULL,parent_id TEXT,entity_version INTEGER NOT NULL,row_hash TEXT NOT NULL,PRIMARY KEY(tenant,project,op,idx),UNIQUE(tenant,project,op,target_id),FOREIGN KEY(tenant,project,op) REFERENCES migration_commit(tenant,project,op) DEFERRABLE INITIALLY DEFERRED);"+
                "CREATE INDEX migration_hierarchy_parent_idx ON migration_hierarchy_row(tenant,project,op,parent_id);"+
                "UPDATE migration_schema_meta SET schema_version=3 WHERE schema_name='nws/migration-staging' AND schema_version=2";
            // A failing rollback is swallowed so the original exception is the one rethrown.
            await q.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);}catch{try{await tx.RollbackAsync();}catch{}throw;}}

    private static async Task UpgradeV3ToV4(SqliteConnection c,CancellationToken ct){
        // The v3 shape is validated before the transaction opens, so a partial v3 schema is
        // rejected before any change is made.
        await ValidateV3(c,ct);await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable,deferred:false);
        try{
            await Exec(c,tx,"ALTER TABLE migration_commit ADD COLUMN hierarchy_storage_fingerprint TEXT",ct);
            var keys=new List<(TenantId tenant,ResourceId project,OperationId op)>();
            // Keys are gathered into a list and the reader closes at the end of this block, before
            // any UPDATE runs on the same connection. A non-GUID tenant or project, or a blank op,
            // aborts the whole upgrade.
            await using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT tenant,project,op FROM migration_commit WHERE commit_kind='hierarchy' ORDER BY tenant,project,op";await using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){if(!Guid.TryParse(r.GetString(0),out var t)||!Guid.TryParse(r.GetString(1),out var p)||string.IsNullOrWhiteSpace(r.GetString(2)))throw new InvalidOperationException("invalid v3 hierarchy authority");keys.Add((new TenantId(t),new ResourceId(p),new OperationId(r.GetString(2))));}}
            // Each hierarchy commit gets its fingerprint backfilled, and any value failing
            // CanonicalHash aborts the upgrade. Base commits keep NULL in the new column.
            foreach(var key in keys){var fp=await HierarchyStorageFingerprint(c,tx,key.tenant,key.project,key.op,ct);if(!CanonicalHash(fp))throw new InvalidOperationException("cannot backfill hierarchy storage fingerprint");await Exec(c,tx,"UPDATE migration_commit SET hierarchy_storage_fingerprint=$f WHERE tenant=$t AND project=$p AND op=$o AND commit_kind='hierarchy'",ct,("$f",fp),("$t",key.tenant.ToString()),("$p",key.project.ToString()),("$o",key.op.Value));}
            await Exec(c,tx,"UPDATE migration_schema_meta SET schema_version=4 WHERE schema_name='nws/migration-staging' AND schema_version=3",ct);
            await tx.CommitAsync(ct);
        }catch{try{await tx.RollbackAsync();}catch{}throw;}}

    /// <summary>
    /// A missing meta row makes ExecuteScalarAsync return null, which Convert.ToInt64 turns into 0,
    /// so it fails the version check just like a wrong version.
    /// </summary>
    private static async Task ValidateV3(SqliteConnection c,CancellationToken ct){
        await using(var q=c.CreateCommand()){q.CommandText="SELECT schema_version FROM migration_schema_meta WHERE schema_name='nws/migration-staging'";
            if(Convert.ToInt64(await q.ExecuteScalarAsync(ct))!=3)throw new InvalidOperationException("unsupported migration staging schema");}
        foreach(var (table,columns) in new[] {("migration_commit",new[]{"commit_kind","base_authority_fingerprint","combined_binding_fingerprint","policy_version","policy_hash","graph_fingerprint","project_row_count","major_row_count","middle_row_count","task_row_count"}),("migration_hierarchy_row",new[]{"tenant","project","op","idx","entity_type","legacy_key","target_id","parent_id","entity_version","row_hash"})})
        {var found=new HashSet<string>(StringComparer.Ordinal);await using var q=c.CreateCommand();q.CommandText="PRAGMA table_info("+table+")";await using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))found.Add(r.GetString(1));if(columns.Any(x=>!found.Contains(x)))throw new InvalidOperationException("partial migration staging v3 schema");}
    }
    /// <summary>
    /// Checks that the version is 4, that the fingerprint column exists, and that no base commit
    /// carries a fingerprint and no commit has a kind other than base or hierarchy.
    /// </summary>
    private static async Task ValidateV4(SqliteConnection c,CancellationToken ct){
        await using(var q=c.CreateCommand()){q.CommandText="SELECT schema_version FROM migration_schema_meta WHERE schema_name='nws/migration-staging'";if(Convert.ToInt64(await q.ExecuteScalarAsync(ct))!=4)throw new InvalidOperationException("unsupported migration staging schema");}
        await using(var q=c.CreateCommand()){q.CommandText="PRAGMA table_info(migration_commit)";await using var r=await q.ExecuteReaderAsync(ct);var found=false;while(await r.ReadAsync(ct))if(r.GetString(1)=="hierarchy_storage_fingerprint")found=true;if(!found)throw new InvalidOperationException("partial migration staging v4 schema");}
        await using(var q=c.CreateCommand()){q.CommandText="SELECT COUNT(*) FROM migration_commit WHERE (commit_kind='base' AND hierarchy_storage_fingerprint IS NOT NULL) OR commit_kind NOT IN('base','hierarchy')";if(Convert.ToInt64(await q.ExecuteScalarAsync(ct))!=0)throw new InvalidOperationException("invalid migration staging v4 authority");}
    }
    /// <summary>
    /// A null value is bound as DBNull, because a plain null would leave the parameter without a
    /// value.
    /// </summary>
    private static void P(SqliteCommand q,string n,object? v)=>q.Parameters.AddWithValue(n,v??DBNull.Value);
    /// <summary>
    /// Fault throws only when the configured point equals the one passed in. Hash returns SHA-256
    /// over the UTF-8 bytes as 64 uppercase hex characters.
    /// </summary>
    private void Fault(SqliteMigrationFaultPoint p){if(_fault==p)throw new InvalidOperationException("injected sqlite migration fault");} private static string Hash(string s)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    /// <summary>
    /// A conflict receipt carries an empty commit id, version 0 and zero counts. Its previous and
    /// next versions are both the expected ones, so it shows that nothing advanced.
    /// </summary>
    private static LegacyMigrationAtomicCommitStoreReceipt Conflict(LegacyMigrationAtomicCommitPayload p)=>new(LegacyMigrationAtomicCommitStoreOutcome.Conflict,Guid.Empty,new EntityVersion(0),p.TenantId,p.ProjectId,p.ExecutionOperationId,p.CommitFingerprint,0,0,0,0,0,0,p.ExpectedProjectVersion,p.ExpectedProjectVersion,p.ExpectedHierarchyVersion,p.ExpectedHierarchyVersion,p.ExpectedMigrationLedgerVersion,p.ExpectedMigrationLedgerVersion,0);
    /// <summary>
    /// This receipt is the conflict receipt with only its outcome changed by a with-expression.
    /// </summary>
    private static LegacyMigrationAtomicCommitStoreReceipt ValidationFailed(LegacyMigrationAtomicCommitPayload p)=>Conflict(p) with {Outcome=LegacyMigrationAtomicCommitStoreOutcome.ValidationFailed};
}
