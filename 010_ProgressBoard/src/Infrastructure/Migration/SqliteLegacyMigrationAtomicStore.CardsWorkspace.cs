/*
 * Records hierarchy migration commits as rows in a SQLite table, reports whether that table has
 * the expected schema and constraints, and exposes the target authority snapshot for the resolved
 * database path. A commit serializes and hashes the package, ensures the table exists in WAL mode,
 * and builds a validated receipt before any write. It then opens a transaction through
 * CommitTransactionAsync, upserts one row keyed by package id, commits, and wraps the receipt with
 * the database path. CommitTransactionAsync also collects the existing card ids, but the commit
 * path uses only the transaction.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;

namespace ProgressBoard.Infrastructure.Migration;

public sealed partial class SqliteLegacyMigrationAtomicStore
    : ILegacyMigrationAtomicCommitStore,
        ILegacyHierarchyAtomicCommitStore,
        ILegacyMigrationCommitStatusReader,
        ILegacyHierarchyCommitStatusReader,
        ILegacyMigrationTargetAuthorityReader
{
    public async Task<LegacyHierarchyAtomicStoreReceipt> CommitHierarchyWorkspaceAtomicallyAsync(
        LegacyHierarchyMigrationPackage package,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var bytes = LegacyHierarchyMigrationPackageJsonV1Codec.Serialize(package);
        // Lowercase hex SHA-256 of the serialized bytes, always 64 characters; identical packages
        // produce identical hashes.
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        string path;
        await using var c = OpenMigrationConnection();
        cancellationToken.ThrowIfCancellationRequested();
        await c.OpenAsync(cancellationToken);
        // Runs outside the transaction; CREATE TABLE IF NOT EXISTS leaves an existing table as it
        // is, so its columns must already match the insert below.
        await using var ensure = new SqliteCommand(
            "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS legacy_migration_atomic_commits (package_id TEXT NOT NULL PRIMARY KEY, is_hierarchy_payload INTEGER NOT NULL DEFAULT 0, package_sha256 TEXT NOT NULL, card_count INTEGER NOT NULL, workspace_payload_sha256 TEXT NOT NULL DEFAULT '', atomic_store_protocol TEXT NOT NULL DEFAULT '', recorded_at_utc_ticks INTEGER NOT NULL);",
            c);
        await ensure.ExecuteNonQueryAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // The receipt is built and validated before any row is written, so a throw here leaves the
        // table unchanged; its RecordedAtUtcTicks is the value stored.
        var receipt = LegacyMigrationAtomicStoreCommitSemantics.CreateAndValidateSuccessfulHierarchy(
            package,
            committedSha: sha,
            committedCards: package.Workspace.Cards.Count,
            currentLocalTicks: DateTime.UtcNow.Ticks);
        cancellationToken.ThrowIfCancellationRequested();
        // Only the transaction is kept; if the insert throws, disposing it uncommitted discards
        // the write.
        await using var tx = (await CommitTransactionAsync(c, cancellationToken)).Transaction;
        // Upsert: committing the same package id again overwrites every other column, so there is
        // one row per package and the last write wins; is_hierarchy_payload is fixed at 1.
        await using (var ins = new SqliteCommand(
            "INSERT INTO legacy_migration_atomic_commits (package_id, is_hierarchy_payload, package_sha256, card_count, workspace_payload_sha256, atomic_store_protocol, recorded_at_utc_ticks) VALUES (@id,1,@sha,@c,@wpsha,@pr,@t) ON CONFLICT(package_id) DO UPDATE SET package_sha256=excluded.package_sha256, card_count=excluded.card_count, is_hierarchy_payload=excluded.is_hierarchy_payload, workspace_payload_sha256=excluded.workspace_payload_sha256, atomic_store_protocol=excluded.atomic_store_protocol, recorded_at_utc_ticks=excluded.recorded_at_utc_ticks;", c, tx))
        {
            // The Guid is stored in its default hyphenated 36-character text form.
            ins.Parameters.AddWithValue("@id", package.PackageId.ToString()).SqliteType = SqliteType.Text;
            ins.Parameters.AddWithValue("@sha", sha);
            ins.Parameters.AddWithValue("@c", package.Workspace.Cards.Count);
            ins.Parameters.AddWithValue("@wpsha", package.ExpectedWorkspacePayloadSha256);
            ins.Parameters.AddWithValue("@pr", LegacyMigrationDurableAtomicFileCommitStore.ProtocolForCurrentWrite);
            ins.Parameters.AddWithValue("@t", receipt.RecordedAtUtcTicks);
            await ins.ExecuteNonQueryAsync(cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
        // The path is resolved after the commit and is used only to label the returned receipt.
        path = DatabasePathResolver.ResolveDatabasePath();
        return LegacyHierarchyAtomicStoreReceipt.ForChecks(LegacyHierarchyAtomicStoreDurablePorts.GlobalSqliteDatabaseFile, path, receipt);
    }

    public async Task<(string ResolvedDatabasePath, bool ConstraintsEnabled)> GetHierarchyCommitConstraintStatusAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = DatabasePathResolver.ResolveDatabasePath();
        // A missing or empty file reports false without opening a connection, since there is no
        // schema to inspect.
        if (!File.Exists(path))
        {
            return (path, false);
        }

        if (new FileInfo(path).Length == 0)
        {
            return (path, false);
        }

        await using var c = OpenMigrationConnection();
        await c.OpenAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Yields 1 only if some table, index or trigger has SQL naming the table and containing
        // CHECK, the table has exactly 7 columns, those 7 names appear as key columns in the
        // indexes of that object's table, and the ordered name:TYPE list matches exactly.
        await using var cmd = new SqliteCommand(
            "SELECT EXISTS(SELECT 1 " +
            "FROM sqlite_master AS m " +
            "WHERE m.type IN ('trigger', 'table', 'index') " +
            "AND (SELECT COUNT(*) FROM pragma_table_info('legacy_migration_atomic_commits')) = 7 " +
            "AND (SELECT COUNT(DISTINCT p.name) FROM pragma_index_list(m.tbl_name) AS il " +
            "INNER JOIN pragma_index_xinfo(il.name) AS p ON p.key = 1 " +
            "WHERE p.name IN ('package_id','is_hierarchy_payload','package_sha256','card_count','workspace_payload_sha256','atomic_store_protocol','recorded_at_utc_ticks')) = 7 " +
            "AND upper(coalesce(m.sql, '')) LIKE '%LEGACY_MIGRATION_ATOMIC_COMMITS%' " +
            "AND upper(coalesce(m.sql, '')) LIKE '%CHECK%' " +
            "AND (SELECT COALESCE(GROUP_CONCAT(n, ','), '') FROM (SELECT name || ':' || upper(type) AS n FROM pragma_table_info('legacy_migration_atomic_commits') ORDER BY cid)) = 'package_id:TEXT,is_hierarchy_payload:INTEGER,package_sha256:TEXT,card_count:INTEGER,workspace_payload_sha256:TEXT,atomic_store_protocol:TEXT,recorded_at_utc_ticks:INTEGER'" +
            ");",
            c);
        var raw = await cmd.ExecuteScalarAsync(cancellationToken);
        // EXISTS returns 0 or 1, so the count maps directly to the boolean.
        var constraintCount = Convert.ToInt32(
            raw,
            System.Globalization.CultureInfo.InvariantCulture);
        return (path, constraintCount > 0);
    }

    public async Task<LegacyMigrationTargetAuthoritySnapshot> GetTargetAuthoritySnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        // Performs no cancellation check and delegates synchronously to the business data store.
        var path = DatabasePathResolver.ResolveDatabasePath();
        return SqliteBusinessDataStore.GetLegacyMigrationTargetAuthoritySnapshot(path);
    }

    internal static async Task<(SqliteTransaction Transaction, HashSet<Guid> TopologicalCardIds)> CommitTransactionAsync(
        SqliteConnection c,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // BeginTransactionAsync returns a DbTransaction, so it is cast to reach SqliteTransaction.
        var trx = (SqliteTransaction)await c.BeginTransactionAsync(ct)!;
        ct.ThrowIfCancellationRequested();
        // Issued on the same connection and transaction that the caller's writes will use.
        await using var fkPragma = new SqliteCommand("PRAGMA foreign_keys=ON;", c, trx);
        await fkPragma.ExecuteNonQueryAsync(ct);
        var topo = new HashSet<Guid>();
        // Reads every cards row inside the transaction and throws if the table does not exist;
        // null ids and ids that do not parse as a Guid are skipped, and duplicates collapse in the
        // set.
        await using (var cmd = new SqliteCommand("SELECT id FROM cards;", c, trx))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                if (Guid.TryParse(r.IsDBNull(0) ? null : r.GetString(0), out var id))
                {
                    topo.Add(id);
                }
            }
        }

        // The caller owns the returned transaction and must commit or dispose it.
        return (trx, topo);
    }
}
