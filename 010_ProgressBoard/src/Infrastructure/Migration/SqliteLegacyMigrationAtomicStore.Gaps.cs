using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Infrastructure.Migration;

/// <summary>
/// Members the other partials call and none of them holds: the Exec helper, the
/// hierarchy status read, the per-type canonical rows, and the tables the store reads that no
/// script creates, in their plainest form from the columns read and written.
/// </summary>
public sealed partial class SqliteLegacyMigrationAtomicStore
{
    private static Task<int> Exec(SqliteConnection c, SqliteTransaction tx, string sql, CancellationToken ct, params (string Name, object? Value)[] ps)
        => ExecuteAsync(c, tx, sql, ps!, ct);

    private static IEnumerable<LegacyHierarchyAtomicRow> CanonicalRows(LegacyHierarchyAtomicCommitPayload p, LegacyEntityType type)
        => p.Rows.Where(x => x.EntityType == type);

    private static async Task CreateTargetAndEntityTables(SqliteConnection c, CancellationToken ct)
    {
        await using var q = c.CreateCommand();
        q.CommandText =
            "CREATE TABLE IF NOT EXISTS migration_target(tenant TEXT,project TEXT,pver INTEGER,hver INTEGER,lver INTEGER,active_run TEXT,phv INTEGER,nhv INTEGER,plv INTEGER,nlv INTEGER,execution_operation TEXT,execution_fingerprint TEXT,recovery_started_at TEXT,recovery_expires_at TEXT,source_hash TEXT,manifest_hash TEXT,PRIMARY KEY(tenant,project));" +
            "CREATE TABLE IF NOT EXISTS entities(tenant TEXT,project TEXT,entity_type INTEGER,entity_id TEXT,entity_version INTEGER,parent_id TEXT,source_hash TEXT,storage_version INTEGER,entity_write_operation TEXT,materialization_order INTEGER,mapping_version INTEGER,value_version INTEGER,linked_task_entity TEXT,assigned_task_entity TEXT,PRIMARY KEY(tenant,project,entity_type,entity_id));";
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Same steps as the base status read, on the hierarchy receipt: no target is a conflict, a
    /// receipt counts as committed only when the stored rows match the token exactly, a claim
    /// without a receipt is in progress, and neither is confirmed as never run.
    /// </summary>
    public async Task<LegacyHierarchyCommitStatus> ReadAsync(LegacyHierarchyAtomicOutcomeUnknownToken token, CancellationToken cancellationToken)
    {
        await using var c = await OpenStatus(cancellationToken);
        try { await ValidateStatusSchema(c, cancellationToken); } catch (InvalidOperationException) { return HierarchyStatusUnavailable(token); }
        await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable, deferred: false);
        var receipt = await ReadHierarchyReceipt(c, token.TenantId, token.ProjectId, token.ExecutionOperationId, cancellationToken, tx);
        var target = await ReadTarget(c, token.TenantId, token.ProjectId, cancellationToken, tx);
        if (target is null) return HierarchyStatusConflict(token);
        if (receipt is not null)
            return await CommittedHierarchySnapshotExact(c, tx, token, receipt, target, cancellationToken) && await HierarchyTargetMatches(c, tx, token, target, receipt, cancellationToken)
                ? new(LegacyHierarchyCommitStatusKind.Committed, receipt.CommitVersion, false, Guid.Empty, 0, true, target.ProjectVersion, target.HierarchyVersion, target.MigrationLedgerVersion, null, null, receipt, null)
                : HierarchyStatusConflict(token, target);
        var claim = await HierarchyScalar(c, tx, "SELECT COUNT(*) FROM migration_claim WHERE tenant=$t AND project=$p AND op=$o", token, cancellationToken);
        return new(claim > 0 ? LegacyHierarchyCommitStatusKind.InProgress : LegacyHierarchyCommitStatusKind.NotCommittedConfirmed, new EntityVersion(1), claim > 0, Guid.Empty, 0, claim == 0, target.ProjectVersion, target.HierarchyVersion, target.MigrationLedgerVersion, null, null, null, null);
    }
}
