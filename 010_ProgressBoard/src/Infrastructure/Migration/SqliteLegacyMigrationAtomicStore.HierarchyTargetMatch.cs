/*
 * Decides, inside the caller's SQLite transaction, whether a hierarchy migration whose outcome was
 * unknown really committed the state its token describes. HierarchyTargetMatches first compares
 * the version snapshot and receipt with the token's expected versions, then reads the single
 * migration_commit row for the tenant, project and operation and compares each column with the
 * token or receipt. Next it recomputes the hierarchy storage fingerprint, counts rows per
 * authority table and requires one committed claim. Finally it walks entity, mapping, hierarchy
 * and value rows in idx order, checking contiguity, shape and hashes, and checks each event table.
 * The first mismatch returns false.
 */
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;
using System.Security.Cryptography;

namespace ProgressBoard.Infrastructure.Migration;

public sealed partial class SqliteLegacyMigrationAtomicStore : ILegacyMigrationAtomicCommitStore, ILegacyHierarchyAtomicCommitStore, ILegacyMigrationCommitStatusReader, ILegacyHierarchyCommitStatusReader, ILegacyMigrationTargetAuthorityReader
{
    /// <summary>
    /// Returns true only when every stored artefact of the operation agrees with the token, the
    /// target snapshot and the receipt, and false otherwise.
    /// </summary>
    private static async Task<bool> HierarchyTargetMatches(SqliteConnection c, SqliteTransaction tx, LegacyHierarchyAtomicOutcomeUnknownToken t,
        LegacyMigrationTargetAuthoritySnapshot target, LegacyHierarchyAtomicStoreReceipt receipt, CancellationToken ct)
    {
        // Each of the three versions must have moved up by exactly one, and the receipt must
        // report the same new versions; for example, an expected project version of 4 requires
        // target and receipt project versions of 5. These checks need no query.
        if (target.ProjectVersion.Value != t.ExpectedProjectVersion.Value + 1
            || target.HierarchyVersion.Value != t.ExpectedHierarchyVersion.Value + 1
            || target.MigrationLedgerVersion.Value != t.ExpectedMigrationLedgerVersion.Value + 1
            || receipt.NewProjectVersion != target.ProjectVersion
            || receipt.NewHierarchyVersion != target.HierarchyVersion
            || receipt.NewMigrationLedgerVersion != target.MigrationLedgerVersion)
            return false;
        // The reader below takes these columns by ordinal, so their order here fixes the indexes 0
        // to 26.
        const string sql = "SELECT commit_id,commit_version,fingerprint,executor,evidence_id,evidence_version,migration_run,entity_count,mapping_count,value_count,ppv,npv,phv,nhv,plv,nlv,commit_kind,base_authority_fingerprint,combined_binding_fingerprint,policy_version,policy_hash,graph_fingerprint,project_row_count,major_row_count,middle_row_count,task_row_count,hierarchy_storage_fingerprint FROM migration_commit WHERE tenant=$t AND project=$p AND op=$o";
        int entityCount, mappingCount;
        string storedHierarchyFingerprint;
        await using (SqliteCommand cmd = c.CreateCommand())
        {
            // Bind attaches the token's values for the $t, $p and $o parameters that every query
            // in this method uses.
            cmd.Transaction = tx; cmd.CommandText = sql; Bind(cmd, t);
            await using SqliteDataReader r = await cmd.ExecuteReaderAsync(ct);
            // The stored pre and post versions must equal the expected value and that value plus
            // one, and commit_kind must be "hierarchy". entityCount and mappingCount are assigned
            // inside the condition and are only used after the whole condition has passed. A
            // second row for the same operation also fails the match.
            if (!await r.ReadAsync(ct) || !Guid.TryParse(r.GetString(0), out var storedCommitId)
                || storedCommitId != receipt.CommitId || r.GetInt64(1) != receipt.CommitVersion.Value
                || r.GetString(2) != t.CommitFingerprint || !Guid.TryParse(r.GetString(3), out var storedUser)
                || storedUser != t.OriginalExecutorUserId.Value || !Guid.TryParse(r.GetString(4), out var storedEvidenceId)
                || storedEvidenceId != t.EvidenceId.Value || r.GetInt64(5) != t.EvidenceVersion.Value
                || r.GetString(6) != t.MigrationRunId
                || (entityCount = r.GetInt32(7)) < 0 || (mappingCount = r.GetInt32(8)) < 0
                || r.GetInt32(9) != t.MaterializedValueCount
                || r.GetInt64(10) != t.ExpectedProjectVersion.Value || r.GetInt64(11) != t.ExpectedProjectVersion.Value + 1
                || r.GetInt64(12) != t.ExpectedHierarchyVersion.Value || r.GetInt64(13) != t.ExpectedHierarchyVersion.Value + 1
                || r.GetInt64(14) != t.ExpectedMigrationLedgerVersion.Value || r.GetInt64(15) != t.ExpectedMigrationLedgerVersion.Value + 1
                || r.GetString(16) != "hierarchy" || r.GetString(17) != t.BaseAuthorityFingerprint
                || r.GetString(18) != t.CombinedBindingFingerprint || r.GetString(19) != t.PolicyVersion
                || r.GetString(20) != t.PolicyHash || r.GetString(21) != t.GraphFingerprint
                || r.GetInt32(22) != t.ProjectRowCount || r.GetInt32(23) != t.MajorRowCount
                || r.GetInt32(24) != t.MiddleRowCount || r.GetInt32(25) != t.TaskRowCount
                || r.IsDBNull(26) || !CanonicalHash(storedHierarchyFingerprint = r.GetString(26))
                || await r.ReadAsync(ct))
                return false;
        }
        // Recomputing the fingerprint from the current storage and comparing it with the stored
        // one detects rows that differ from what was committed.
        if (storedHierarchyFingerprint != await HierarchyStorageFingerprint(c, tx, t.TenantId, t.ProjectId, t.ExecutionOperationId, ct))
            return false;
        (string Table, int Count)[] authorityCounts =
        [("migration_entity", entityCount), ("migration_mapping", mappingCount), ("migration_value", t.MaterializedValueCount),
            ("migration_hierarchy_row", t.ProjectRowCount + t.MajorRowCount + t.MiddleRowCount + t.TaskRowCount),
            ("migration_ledger", 1), ("migration_audit", 1), ("migration_outbox", 1)];
        // Each table must hold exactly the expected number of rows for this operation. For
        // example, 1 project, 3 major, 10 middle and 40 task rows require 54 hierarchy rows, and
        // ledger, audit and outbox each need exactly one. Table names come only from the fixed
        // list above.
        for (int at = 0; at < authorityCounts.Length; at++)
        {
            (string table, int expected) = authorityCounts[at];
            if (await HierarchyScalar(c, tx,
                $"SELECT COUNT(*) FROM {table} WHERE tenant=$t AND project=$p AND op=$o", t, ct) != expected)
                return false;
        }
        // Exactly one claim must be in the Committed state with a positive lease epoch and a
        // non-empty claim id. Zero or several such claims both fail.
        long viableClaims = await HierarchyScalar(c, tx,
            "SELECT COUNT(*) FROM migration_claim WHERE tenant=$t AND project=$p AND op=$o AND state='Committed' AND lease_epoch>0 AND length(claim_id)>0", t, ct);
        if (viableClaims != 1L) return false;
        await using (SqliteCommand e = c.CreateCommand())
        {
            e.Transaction = tx; e.CommandText = "SELECT idx,entity_type,legacy_key,entity_version,row_hash FROM migration_entity WHERE tenant=$t AND project=$p AND op=$o ORDER BY idx"; Bind(e, t);
            // index is the expected idx of the next row, so idx values must run 0, 1, 2 with no
            // gap or repeat.
            await using SqliteDataReader entities = await e.ExecuteReaderAsync(ct); int index = 0;
            while (await entities.ReadAsync(ct))
            {
                if (entities.GetInt32(0) != index++ || !Enum.IsDefined(typeof(LegacyEntityType), entities.GetInt32(1))
                    || string.IsNullOrEmpty(entities.GetString(2)) || entities.GetInt64(3) < 0
                    || !CanonicalHash(entities.GetString(4)))
                    return false;
            }
            // The number of rows walked must equal the entity count stored on the commit row.
            if (index != entityCount) return false;
        }
        await using (SqliteCommand m = c.CreateCommand())
        {
            m.Transaction = tx; m.CommandText = "SELECT idx,stable_id,entity_version,row_hash FROM migration_mapping WHERE tenant=$t AND project=$p AND op=$o ORDER BY idx"; Bind(m, t);
            await using SqliteDataReader mappings = await m.ExecuteReaderAsync(ct); int index = 0;
            while (await mappings.ReadAsync(ct))
            {
                // A stable id must parse as a non-empty GUID. The version must not be negative,
                // and the hash must pass CanonicalHash.
                if (mappings.GetInt32(0) != index++ || !Guid.TryParse(mappings.GetString(1), out var stableId)
                    || stableId == Guid.Empty || mappings.GetInt64(2) < 0 || !CanonicalHash(mappings.GetString(3)))
                    return false;
            }
            if (index != mappingCount) return false;
        }
        // counts is indexed by entity type 0 to 3, matching the order of project, major, middle
        // and task counts compared after the loop. seen collects target ids so that a duplicate
        // fails the match.
        int[] counts = new int[4]; var seen = new HashSet<Guid>();
        await using (SqliteCommand h = c.CreateCommand())
        {
            h.Transaction = tx; h.CommandText = "SELECT idx,entity_type,legacy_key,target_id,parent_id,entity_version,row_hash FROM migration_hierarchy_row WHERE tenant=$t AND project=$p AND op=$o ORDER BY idx"; Bind(h, t);
            await using SqliteDataReader rows = await h.ExecuteReaderAsync(ct); int index = 0;
            while (await rows.ReadAsync(ct))
            {
                int type = rows.GetInt32(1);
                // parent_id may be NULL, but a non-NULL value must parse as a GUID.
                if (rows.GetInt32(0) != index++ || type < 0 || type > 3
                    || string.IsNullOrEmpty(rows.GetString(2)) || !Guid.TryParse(rows.GetString(3), out var targetId) || targetId == Guid.Empty || !seen.Add(targetId)
                    || (!rows.IsDBNull(4) && !Guid.TryParse(rows.GetString(4), out _)) || rows.GetInt64(5) < 0)
                    return false;
                // The row is rebuilt from its columns so that its hash can be recomputed. The
                // stored row_hash must equal HierarchyRowHash of that snapshot.
                LegacyHierarchyAtomicRow snapshot = new((LegacyEntityType)type, rows.GetString(2), targetId,
                    rows.IsDBNull(4) ? null : Guid.Parse(rows.GetString(4)), new EntityVersion(rows.GetInt64(5)));
                if (rows.GetString(6) != HierarchyRowHash(snapshot)) return false;
                counts[type]++;
            }
            // Every accepted row increments exactly one counter, so this compares the rows walked
            // with the per-type total.
            if (index != counts.Sum()) return false;
        }
        bool countsOk = counts.SequenceEqual([t.ProjectRowCount, t.MajorRowCount, t.MiddleRowCount, t.TaskRowCount]);
        if (!countsOk) return false;
        await using (SqliteCommand v = c.CreateCommand())
        {
            v.Transaction = tx; v.CommandText = "SELECT idx,value_kind,value_hash,value_blob FROM migration_value WHERE tenant=$t AND project=$p AND op=$o ORDER BY idx"; Bind(v, t);
            await using SqliteDataReader values = await v.ExecuteReaderAsync(ct); int index = 0;
            while (await values.ReadAsync(ct))
            {
                // value_hash must be the uppercase hex of the SHA-256 digest of the blob, because
                // Convert.ToHexString emits uppercase. value_kind must be between 0 and 7.
                byte[] blob = (byte[])values[3]; int kind = values.GetInt32(1);
                if (values.GetInt32(0) != index++ || kind is < 0 or > 7
                    || values.GetString(2) != Convert.ToHexString(SHA256.HashData(blob))) return false;
            }
            if (index != t.MaterializedValueCount) return false;
        }
        string[] eventTables = ["migration_ledger", "migration_audit", "migration_outbox"];
        for (int at = 0; at < eventTables.Length; at++)
        {
            await using SqliteCommand ev = c.CreateCommand();
            // With one row, MIN and MAX both equal that row's event_hash, so this requires a
            // single event whose hash equals the commit fingerprint.
            ev.Transaction = tx; ev.CommandText = $"SELECT COUNT(*),MIN(event_hash),MAX(event_hash) FROM {eventTables[at]} WHERE tenant=$t AND project=$p AND op=$o"; Bind(ev, t);
            await using SqliteDataReader events = await ev.ExecuteReaderAsync(ct);
            if (!await events.ReadAsync(ct) || events.GetInt64(0) != 1L
                || events.GetString(1) != t.CommitFingerprint || events.GetString(2) != t.CommitFingerprint)
                return false;
        }
        // This point is reached only after every version, count, order and hash check has passed.
        return true;
    }
}
