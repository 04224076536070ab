/*
 * Checks whether a migration commit described by a receipt is fully present in the SQLite tables,
 * and runs parameterized write statements. Tables compares the target snapshot's versions with the
 * receipt, then counts claim, entity, mapping and value rows, rehashes each stored value, and
 * checks the ledger, audit and outbox event rows. Every query runs on the caller's connection and
 * transaction.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;

namespace ProgressBoard.Infrastructure.Migration;

public sealed partial class SqliteLegacyMigrationAtomicStore : ILegacyMigrationAtomicCommitStore, ILegacyHierarchyAtomicCommitStore, ILegacyMigrationCommitStatusReader, ILegacyHierarchyCommitStatusReader, ILegacyMigrationTargetAuthorityReader
{
    /// <summary>
    /// Returns false at the first mismatch and true only when every check passes, so a partially
    /// written commit is not reported as committed.
    /// </summary>
    private static async Task<bool> Tables(LegacyMigrationTargetAuthoritySnapshot target, LegacyMigrationAtomicCommitStoreReceipt r, SqliteConnection c, SqliteTransaction tx, LegacyMigrationOutcomeUnknownToken t, CancellationToken ct)
    {
        // The version comparison needs no query, so a stale snapshot is rejected before any
        // database round trip.
        if (target.ProjectVersion != r.NewProjectVersion || target.HierarchyVersion != r.NewHierarchyVersion || target.MigrationLedgerVersion != r.NewMigrationLedgerVersion) return false;
        // Exactly one committed claim row must exist; zero or duplicates both fail.
        if (await Scalar(c, tx, "SELECT COUNT(*) FROM migration_claim WHERE tenant=$t AND project=$p AND op=$o AND state='Committed'", t, ct) != 1L) return false;
        if (await Scalar(c, tx, "SELECT COUNT(*) FROM migration_entity WHERE tenant=$t AND project=$p AND op=$o", t, ct) != r.EntityCount
            || await Scalar(c, tx, "SELECT COUNT(*) FROM migration_mapping WHERE tenant=$t AND project=$p AND op=$o", t, ct) != r.MappingCount
            || await Scalar(c, tx, "SELECT COUNT(*) FROM migration_value WHERE tenant=$t AND project=$p AND op=$o", t, ct) != r.MaterializedValueCount) return false;
        await using (var values = c.CreateCommand())
        {
            values.Transaction = tx;
            values.CommandText = "SELECT value_hash,value_blob FROM migration_value WHERE tenant=$t AND project=$p AND op=$o";
            Bind(values, t);
            await using var valueReader = await values.ExecuteReaderAsync(ct);
            while (await valueReader.ReadAsync(ct))
            {
                var blob = (byte[])valueReader[1];
                // Convert.ToHexString produces uppercase hex and the comparison is ordinal, so a
                // stored lowercase hash fails even when the bytes match.
                if (!StringComparer.Ordinal.Equals(valueReader.GetString(0), Convert.ToHexString(SHA256.HashData(blob)))) return false;
            }
        }
        var s = new[] { "migration_ledger", "migration_audit", "migration_outbox" };
        for (var i = 0; i < s.Length;i++)
        {
            var sql = $"SELECT COUNT(*),MIN(event_hash),MAX(event_hash) FROM {s[i]} WHERE tenant=$t AND project=$p AND op=$o";
            await using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            Bind(cmd, t);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // With no rows COUNT is 0, so the check stops before GetString reads a NULL MIN. With
            // one row, MIN and MAX both equal that row's event_hash, which must match the
            // fingerprint.
            if (!await reader.ReadAsync(ct) || reader.GetInt64(0) != 1 || !StringComparer.Ordinal.Equals(reader.GetString(1), r.CommitFingerprint) || !StringComparer.Ordinal.Equals(reader.GetString(2), r.CommitFingerprint)) return false;
        }
        return true;
    }

    private static async Task<int> ExecuteAsync(SqliteConnection c, DbTransaction tx, string sql, (string Name, object Value)[] ps, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        // Throws InvalidCastException if the transaction is not a SqliteTransaction.
        cmd.Transaction = (SqliteTransaction)tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in ps) P(cmd, name, value);
        return await cmd.ExecuteNonQueryAsync(ct);
    }
}
