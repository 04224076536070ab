/*
 * Persists legacy task-migration commits into SQLite and answers status and authority queries
 * about them. Two commit paths, one for migration payloads and one reached only through the
 * hierarchy store interface, each write a journal row keyed by commit id and then its row,
 * resource-link, diagnostic-link and receipt-link records inside a single transaction, ending with
 * a journal update that records the staged counts. A commit id already in the journal is not
 * written again: the incoming identity and hashes are compared with the stored entry and the call
 * reports either a replay or a conflict. Lookups open their own connections and read the journal
 * or the target authority table.
 */
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;

namespace ProgressBoard.Infrastructure.Migration;

public sealed partial class SqliteLegacyMigrationAtomicStore : ILegacyMigrationAtomicCommitStore, ILegacyHierarchyAtomicCommitStore, ILegacyMigrationCommitStatusReader, ILegacyHierarchyCommitStatusReader, ILegacyMigrationTargetAuthorityReader
{
    /// <summary>
    /// Validates the key and payload revisions before touching the database, then stages everything
    /// under one transaction. The journal row goes in first as recovering and the child records
    /// follow. The transaction commits only after the journal is switched to committed and a replay
    /// read confirms it. A fresh commit's receipt echoes the key and reports the four payload array
    /// lengths as staged counts.
    /// </summary>
    public async Task<LegacyMigrationAtomicCommitStoreReceipt> CommitAsync(LegacyMigrationAtomicCommitKey key, LegacyMigrationAtomicCommitPayload payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);
        // A missing payload and a blank source revision are both reported as an unavailable source
        // revision through JournalAsync rather than thrown; only a null key throws.
        if (payload is null) return await JournalAsync(key, LegacyMigrationAtomicStoreStatus.SourceRevisionUnavailable, cancellationToken);
        if (string.IsNullOrWhiteSpace(payload.SourceRevision)) return await JournalAsync(key, LegacyMigrationAtomicStoreStatus.SourceRevisionUnavailable, cancellationToken);
        // The payload must carry exactly the key's source revision, compared ordinally so case
        // counts, and the key must have a non-blank workspace revision; for example payload
        // revision "r7" against key revision "R7" is a workspace revision conflict.
        if (!string.Equals(payload.SourceRevision, key.SourceRevision, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(key.WorkspaceRevision)) return await JournalAsync(key, LegacyMigrationAtomicStoreStatus.WorkspaceRevisionConflict, cancellationToken);

        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        // Any exception in this block, a cancellation included, is caught below: the transaction
        // is rolled back and the caller receives an interrupted, recovering receipt instead of the
        // exception.
        try
        {
            // An existing journal entry for this key means the commit id was seen before, so
            // nothing is inserted on this branch; its early returns leave the transaction
            // uncommitted and await using disposes it.
            var existing = await ReadJournalAsync(connection, transaction, key, cancellationToken);
            if (existing is not null)
            {
                // The stored entry must match the incoming identity and payload hash exactly; any
                // difference is a duplicate commit id conflict, reported with the stored entry's
                // status so the caller sees what the id already holds.
                if (!SameIdentity(existing.Value, key, payload) || !string.Equals(existing.Value.PayloadHash, payload.PayloadHash, StringComparison.Ordinal)) return ReceiptOnly(key, LegacyMigrationAtomicStoreStatus.DuplicateCommitIdConflict, Status(existing.Value.Status));
                // For a matching resubmission the replay read decides the answer: any status other
                // than a same-commit replay is passed back unchanged, otherwise the call reports
                // the replay as committed.
                var replay = await ReadReplayAsync(connection, transaction, key, cancellationToken);
                if (replay.Status != LegacyMigrationAtomicStoreStatus.SameCommitReplay) return ReceiptOnly(key, replay.Status);
                return ReceiptOnly(key, LegacyMigrationAtomicStoreStatus.SameCommitReplay, LegacyMigrationCommitStatus.Committed);
            }
            // The journal row is written before the child records and starts as recovering; the
            // final UPDATE below is what marks it committed, and none of it becomes visible to
            // other connections until the transaction commits.
            await InsertAsync(connection, transaction, key, payload, LegacyMigrationCommitStatus.Recovering, cancellationToken);
            // Every staged row, resource, diagnostic and receipt record carries the commit id and
            // stamps both its created and updated source revision with the key's source revision.
            foreach (var r in payload.Rows)
            {
                await using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO task_persistence_migration_commit_row (commit_id, target_table_name, target_primary_key, target_payload_hash, payload_json, row_kind, created_source_revision, updated_source_revision) VALUES ($commit_id,$target,$pk,$hash,$json,$kind,$created,$updated);";
                B(insert, "$commit_id", key.CommitId); B(insert, "$target", r.TargetTable); B(insert, "$pk", r.PrimaryKey); B(insert, "$hash", r.PayloadHash); B(insert, "$json", r.PayloadJson); B(insert, "$kind", r.RowKind); B(insert, "$created", key.SourceRevision); B(insert, "$updated", key.SourceRevision); await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            foreach (var r in payload.Resources)
            {
                await using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO task_persistence_migration_commit_resource_link (commit_id, target_table_name, target_row_primary_key, resource_type, resource_key, payload_hash, relationship_json, created_source_revision, updated_source_revision) VALUES ($commit_id,$target,$pk,$type,$resourceKey,$hash,$rel,$created,$updated);";
                B(insert, "$commit_id", key.CommitId); B(insert, "$target", r.TargetTable); B(insert, "$pk", r.TargetPrimaryKey); B(insert, "$type", r.ResourceType); B(insert, "$resourceKey", r.ResourceKey); B(insert, "$hash", r.PayloadHash); B(insert, "$rel", r.RelationshipJson); B(insert, "$created", key.SourceRevision); B(insert, "$updated", key.SourceRevision); await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            foreach (var d in payload.Diagnostics)
            {
                await using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO task_persistence_migration_commit_diagnostic_link (commit_id, target_table_name, target_row_primary_key, diagnostic_code, diagnostic_severity, diagnostic_payload_json, created_source_revision, updated_source_revision) VALUES ($commit_id,$target,$pk,$code,$severity,$json,$created,$updated);";
                B(insert, "$commit_id", key.CommitId); B(insert, "$target", d.TargetTable); B(insert, "$pk", d.TargetPrimaryKey); B(insert, "$code", d.Code); B(insert, "$severity", d.Severity); B(insert, "$json", d.PayloadJson); B(insert, "$created", key.SourceRevision); B(insert, "$updated", key.SourceRevision); await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            foreach (var r in payload.Receipts)
            {
                await using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO task_persistence_migration_commit_receipt_link (commit_id, receipt_id, provenance_id, receipt_payload_json, created_source_revision, updated_source_revision) VALUES ($commit_id,$receiptId,$provenanceId,$json,$created,$updated);";
                B(insert, "$commit_id", key.CommitId); B(insert, "$receiptId", r.ReceiptId); B(insert, "$provenanceId", r.ProvenanceId); B(insert, "$json", r.PayloadJson); B(insert, "$created", key.SourceRevision); B(insert, "$updated", key.SourceRevision); await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            await using (var status = connection.CreateCommand())
            {
                // Staged counts come from the payload array lengths, not from counting the
                // inserted rows back; a payload with 3 rows, 2 resources, 0 diagnostics and 1
                // receipt records 3, 2, 0 and 1.
                status.CommandText = "UPDATE task_persistence_migration_commit_journal SET status='committed', staged_row_count=$rows, staged_resource_link_count=$resources, staged_diagnostic_link_count=$diagnostics, staged_receipt_link_count=$receipts, staged_at=$at, updated_source_revision=$revision WHERE commit_id=$commit_id;";
                B(status, "$commit_id", key.CommitId); B(status, "$rows", payload.Rows.Length); B(status, "$resources", payload.Resources.Length); B(status, "$diagnostics", payload.Diagnostics.Length); B(status, "$receipts", payload.Receipts.Length); B(status, "$at", key.StagedAt); B(status, "$revision", key.SourceRevision); await status.ExecuteNonQueryAsync(cancellationToken);
            }
            // The replay read runs inside the same transaction, so it sees the uncommitted writes;
            // if it does not report committed, the whole batch is rolled back and the caller gets
            // an interrupted, recovering receipt.
            var replayResult = await ReadReplayAsync(connection, transaction, key, cancellationToken);
            if (replayResult.Status != LegacyMigrationAtomicStoreStatus.Committed) { transaction.Rollback(); return ReceiptOnly(key, LegacyMigrationAtomicStoreStatus.InterruptedAfterStagingBeforeCommit, LegacyMigrationCommitStatus.Recovering); }
            transaction.Commit();
            // The key's StagedAt is passed for both timestamp positions of the receipt.
            return new LegacyMigrationAtomicCommitStoreReceipt(key.CommitId, key.PayloadHash, key.OperationHash, key.SourceRevision, key.WorkspaceRevision, key.RunCorrelationId, key.StagedAt, key.StagedAt, LegacyMigrationAtomicStoreStatus.Committed, LegacyMigrationCommitStatus.Committed, payload.Rows.Length, payload.Resources.Length, payload.Diagnostics.Length, payload.Receipts.Length, null, []);
        }
        catch { transaction.Rollback(); return ReceiptOnly(key, LegacyMigrationAtomicStoreStatus.InterruptedAfterStagingBeforeCommit, LegacyMigrationCommitStatus.Recovering); }
    }

    /// <summary>
    /// Finds the latest journal entry for a target project and source identity and hands its commit
    /// id to the commit-id overload of FindCommitStatusAsync for the full status; with no matching
    /// row the result is null.
    /// </summary>
    public async Task<LegacyHierarchyCommitStatusReceipt?> FindCommitStatusAsync(string targetProjectRoutingId, string sourceIdentityHash, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Ordering by staged_at descending with LIMIT 1 picks the most recent staging; which of
        // two entries with equal staged_at wins is not fixed by the query.
        command.CommandText = "SELECT commit_id FROM task_persistence_migration_commit_journal WHERE target_project_routing_id=$target AND source_identity_hash=$source ORDER BY staged_at DESC LIMIT 1;";
        command.Parameters.AddWithValue("$target", targetProjectRoutingId); command.Parameters.AddWithValue("$source", sourceIdentityHash);
        // The as string cast turns a missing row, and any non-text value, into null, so such a
        // lookup ends as null.
        var id = await command.ExecuteScalarAsync(cancellationToken) as string;
        return id is null ? null : await FindCommitStatusAsync(id, cancellationToken);
    }

    /// <summary>
    /// Reports whether the target table has been selected as the authority for a project.
    /// </summary>
    public async Task<LegacyMigrationTargetAuthorityStatus> GetAuthorityStatusAsync(string targetProjectRoutingId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT selected_authority FROM task_persistence_migration_target_authority WHERE target_project_routing_id=$target LIMIT 1;";
        command.Parameters.AddWithValue("$target", targetProjectRoutingId);
        // The constant pattern matches only the exact text "target"; no row, NULL, or any other
        // value such as "Target" or "source" yields NoTargetRows.
        return await command.ExecuteScalarAsync(cancellationToken) is "target" ? LegacyMigrationTargetAuthorityStatus.TargetSelected : LegacyMigrationTargetAuthorityStatus.NoTargetRows;
    }

    /// <summary>
    /// Stages a hierarchy commit keyed by OperationId, reachable only through
    /// ILegacyHierarchyAtomicCommitStore because it is an explicit implementation. Unlike the
    /// migration path it opens a write connection, runs the schema check inside the transaction,
    /// inserts the journal directly as committed and stores exactly one receipt link.
    /// </summary>
    async Task<LegacyHierarchyAtomicStoreReceipt> ILegacyHierarchyAtomicCommitStore.CommitAsync(LegacyHierarchyAtomicCommitKey key, LegacyHierarchyAtomicCommitPayload payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key); ArgumentNullException.ThrowIfNull(payload);
        await using var connection = await OpenWriteAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        try
        {
            await EnsureSchemaAsync(connection, transaction, cancellationToken);
            var existing = await ReadHierarchyJournalAsync(connection, transaction, key.OperationId, cancellationToken);
            if (existing is not null)
            {
                // A reused OperationId must agree on payload hash, operation hash, source identity
                // hash and target project routing id; if any one differs, the call reports a
                // duplicate commit id conflict carrying the stored status.
                if (existing.PayloadHash != key.PayloadHash || existing.OperationHash != key.OperationHash || existing.SourceIdentityHash != key.SourceIdentityHash || existing.TargetProjectRoutingId != key.TargetProjectRoutingId) return HierarchyReceipt(HierarchyAtomicStoreStatus.DuplicateCommitIdConflict, existing.Status, key.OperationId, key.SourceRevision);
                // An identical resubmission writes nothing and reports already migrated and
                // already staged, with the stored status and every count set to zero.
                return new(LegacyMigrationItemStatus.AlreadyMigrated, HierarchyAtomicStoreStatus.AlreadyStaged, existing.Status, key.OperationId, NormalizeWorkspaceRevision(key.WorkspaceRevision), key.SourceRevision, key.PayloadHash, key.OperationHash, key.SourceIdentityHash, key.TargetProjectRoutingId, key.TargetAuthorityAfter, false, 0, 0, 0, 0, 0, 0);
            }
            await using (var insert = connection.CreateCommand())
            {
                // The journal row is inserted already committed, with EvidenceReference stored as
                // the run correlation id and RecordedAt as staged_at.
                insert.CommandText = "INSERT INTO task_persistence_migration_commit_journal (commit_id, payload_hash, operation_hash, source_identity_hash, target_project_routing_id, target_authority_after, source_revision, workspace_revision, run_correlation_id, staged_at, status) VALUES ($id,$payload,$operation,$source,$target,$authority,$revision,$workspaceRevision,$correlation,$at,'committed');";
                B(insert, "$id", key.OperationId); B(insert, "$payload", key.PayloadHash); B(insert, "$operation", key.OperationHash); B(insert, "$source", key.SourceIdentityHash); B(insert, "$target", key.TargetProjectRoutingId); B(insert, "$authority", key.TargetAuthorityAfter); B(insert, "$revision", key.SourceRevision); B(insert, "$workspaceRevision", NormalizeWorkspaceRevision(key.WorkspaceRevision)); B(insert, "$correlation", key.EvidenceReference); B(insert, "$at", key.RecordedAt); await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            foreach (var r in payload.ClosedRows)
            {
                await using var insert = connection.CreateCommand();
                // The stored payload hash is built in SQL from 16 random bytes as hex behind a
                // 'sha256:' prefix, so it is not computed from payload_json and differs on every
                // insert; the row kind also fills target_table_name.
                insert.CommandText = "INSERT INTO task_persistence_migration_commit_row (commit_id, target_table_name, target_primary_key, target_payload_hash, payload_json, row_kind, created_source_revision, updated_source_revision) VALUES ($id,$table,$primary,'sha256:' || hex(randomblob(16)),$json,$kind,$revision,$revision);";
                B(insert, "$id", key.OperationId); B(insert, "$table", r.RowKind); B(insert, "$primary", r.PrimaryKey); B(insert, "$json", r.PayloadJson); B(insert, "$kind", r.RowKind); B(insert, "$revision", key.SourceRevision); await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            foreach (var r in payload.ResourceLinks)
            {
                await using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO task_persistence_migration_commit_resource_link (commit_id, target_table_name, target_row_primary_key, resource_type, resource_key, payload_hash, relationship_json, created_source_revision, updated_source_revision) VALUES ($id,$table,$primary,$type,$key,'sha256:' || hex(randomblob(16)),$json,$revision,$revision);";
                // The resource key is the first non-null of ResourceId, CommandResultId,
                // AiGenerationId and ExportBundleId, falling back to TargetRowId; with only
                // CommandResultId "cr-1" set, the key is "cr-1". RelationshipKind fills both the
                // table and the resource type, and the hash is random as for rows.
                B(insert, "$id", key.OperationId); B(insert, "$table", r.RelationshipKind); B(insert, "$primary", r.TargetRowId); B(insert, "$type", r.RelationshipKind); B(insert, "$key", r.ResourceId ?? r.CommandResultId ?? r.AiGenerationId ?? r.ExportBundleId ?? r.TargetRowId); B(insert, "$json", r.PayloadJson); B(insert, "$revision", key.SourceRevision); await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            foreach (var r in payload.DiagnosticLinks)
            {
                await using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO task_persistence_migration_commit_diagnostic_link (commit_id, target_table_name, target_row_primary_key, diagnostic_code, diagnostic_severity, diagnostic_payload_json, created_source_revision, updated_source_revision) VALUES ($id,$table,$primary,$code,$severity,$json,$revision,$revision);";
                // The provenance projection kind is written as the table name, and Result fills
                // both the diagnostic code and the severity columns.
                B(insert, "$id", key.OperationId); B(insert, "$table", r.ProvenanceProjectionKind); B(insert, "$primary", r.TargetRowId); B(insert, "$code", r.Result); B(insert, "$severity", r.Result); B(insert, "$json", r.PayloadJson); B(insert, "$revision", key.SourceRevision); await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            // A hierarchy commit stages exactly one receipt link, taken from payload.Receipt,
            // matching the receipt count of 1 written by the update below and returned in the
            // receipt.
            await using (var receipt = connection.CreateCommand()) { receipt.CommandText = "INSERT INTO task_persistence_migration_commit_receipt_link (commit_id, receipt_id, provenance_id, receipt_payload_json, created_source_revision, updated_source_revision) VALUES ($id,$receipt,$provenance,$json,$revision,$revision);"; B(receipt, "$id", key.OperationId); B(receipt, "$receipt", payload.Receipt.ReceiptLinkId); B(receipt, "$provenance", payload.Receipt.ProvenanceId); B(receipt, "$json", payload.Receipt.PayloadJson); B(receipt, "$revision", key.SourceRevision); await receipt.ExecuteNonQueryAsync(cancellationToken); }
            // The journal row was inserted as committed, so this update mainly fills in the staged
            // counts from the payload collections and rewrites staged_at and the updated source
            // revision.
            await using (var status = connection.CreateCommand()) { status.CommandText = "UPDATE task_persistence_migration_commit_journal SET status='committed', staged_row_count=$rows, staged_resource_link_count=$resources, staged_diagnostic_link_count=$diagnostics, staged_receipt_link_count=1, staged_at=$at, updated_source_revision=$revision WHERE commit_id=$id;"; B(status, "$id", key.OperationId); B(status, "$rows", payload.ClosedRows.Count); B(status, "$resources", payload.ResourceLinks.Count); B(status, "$diagnostics", payload.DiagnosticLinks.Count); B(status, "$at", key.RecordedAt); B(status, "$revision", key.SourceRevision); await status.ExecuteNonQueryAsync(cancellationToken); }
            transaction.Commit();
            return new(LegacyMigrationItemStatus.Migrated, HierarchyAtomicStoreStatus.Staged, LegacyMigrationCommitStatus.Committed, key.OperationId, NormalizeWorkspaceRevision(key.WorkspaceRevision), key.SourceRevision, key.PayloadHash, key.OperationHash, key.SourceIdentityHash, key.TargetProjectRoutingId, key.TargetAuthorityAfter, false, payload.ClosedRows.Count, payload.ResourceLinks.Count, payload.DiagnosticLinks.Count, 1, 1, 0);
        }
        catch (SqliteException)
        {
            // Only SqliteException becomes an interrupted, recovering receipt after rollback;
            // other exceptions, cancellation included, propagate, and await using disposes the
            // uncommitted transaction.
            transaction.Rollback();
            return HierarchyReceipt(HierarchyAtomicStoreStatus.InterruptedAfterStagingBeforeCommit, LegacyMigrationCommitStatus.Recovering, key.OperationId, key.SourceRevision);
        }
    }

    /// <summary>
    /// Forwards the hierarchy reader's lookup to the public target-and-source method above, so both
    /// interfaces run the same journal query.
    /// </summary>
    Task<LegacyHierarchyCommitStatusReceipt?> ILegacyHierarchyCommitStatusReader.FindCommitStatusAsync(string targetProjectRoutingId, string sourceIdentityHash, CancellationToken cancellationToken)
        => FindCommitStatusAsync(targetProjectRoutingId, sourceIdentityHash, cancellationToken);

}
