/*
 * Turns a migration execution request into one atomic, idempotent store commit and checks the
 * store's answer against what was sent. ExecuteAsync first asks the envelope preparer for a ready
 * envelope and maps its other results straight to cancelled, conflict, unavailable or blocked
 * outcomes. A ready envelope is hashed into a fingerprint, wrapped in a payload and committed
 * under a key built from tenant, project, command name and execution operation ID. A receipt
 * becomes a ready result only when the outcome is Committed or Replayed and the receipt matches
 * the payload field by field. Anything doubtful after the store call becomes an outcome-unknown
 * token for later reconciliation.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Application.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>Fail-closed service that CAS-binds compatibility execution and plan-authorised IdMaps under
/// idempotency. No content authority or conversion registry is executed here.</summary>
public sealed class LegacyMigrationAtomicCommitService
{
    /// <summary>
    /// Forms part of every commit key, so changing it gives existing operations different keys.
    /// </summary>
    private const string Command = "Migration.Commit";
    private readonly LegacyMigrationCommitEnvelopeService _preparer;
    private readonly ILegacyMigrationAtomicCommitStore _store;

    public LegacyMigrationAtomicCommitService(
        LegacyMigrationCommitEnvelopeService preparer,
        ILegacyMigrationAtomicCommitStore store)
    {
        _preparer = preparer ?? throw new ArgumentNullException(nameof(preparer));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<LegacyMigrationAtomicCommitResult> ExecuteAsync(LegacyMigrationExecutionEvidenceGateRequest request, CancellationToken cancellationToken)
    {
        // Cancellation maps to a plain Cancel result only before the store call; once CommitAsync
        // may have run, cancellation is reported as unknown instead.
        if (cancellationToken.IsCancellationRequested) return Cancel();
        var prepared = await _preparer.PrepareAsync(request, cancellationToken).ConfigureAwait(false);
        if (prepared is LegacyMigrationCommitEnvelopeCancelled) return Cancel();
        if (prepared is LegacyMigrationCommitEnvelopeConflict c) return Conflict(c.Code);
        if (prepared is LegacyMigrationCommitEnvelopeUnavailable) return Unavailable();
        if (prepared is LegacyMigrationCommitEnvelopeBlocked b) return Block(b.Code);
        // Any envelope result type not handled above is treated as not ready, so unexpected kinds
        // fail closed.
        if (prepared is not LegacyMigrationCommitEnvelopeReady ready) return Block("MIGRATION_COMMIT_ENVELOPE_NOT_READY");
        var envelope = ready.Envelope;
        // The fingerprint is computed once and carried in the payload, so the store and
        // ReceiptExact compare against the same value.
        var fp = Fingerprint(envelope);
        var payload = new LegacyMigrationAtomicCommitPayload(envelope, fp);
        // The execution operation ID identifies the attempt, so resubmitting with the same ID can
        // be answered as Replayed instead of producing a second commit.
        var key = new LegacyMigrationAtomicCommitKey(envelope.TenantId, envelope.ProjectId, Command, envelope.ExecutionOperationId);
        // This is the last exit before the store may write.
        if (cancellationToken.IsCancellationRequested) return Cancel();
        try
        {
            var receipt = await _store.CommitAsync(key, payload, cancellationToken).ConfigureAwait(false);
            if (receipt.Outcome == LegacyMigrationAtomicCommitStoreOutcome.ValidationFailed) return Block("MIGRATION_COMMIT_VALIDATION_FAILED");
            if (receipt.Outcome == LegacyMigrationAtomicCommitStoreOutcome.Conflict) return Conflict("MIGRATION_COMMIT_CAS_CONFLICT");
            if (receipt.Outcome == LegacyMigrationAtomicCommitStoreOutcome.Unavailable) return Unavailable();
            if (receipt.Outcome is not LegacyMigrationAtomicCommitStoreOutcome.Committed and not LegacyMigrationAtomicCommitStoreOutcome.Replayed) return Unknown(payload);
            // Even a success outcome counts only if every echoed field matches; otherwise the
            // stored state cannot be confirmed, so the caller gets an unknown token rather than a
            // receipt.
            if (!ReceiptExact(receipt, payload)) return Unknown(payload);
            // ReceiptExact has already read these nullable versions, and the run ID comes from the
            // envelope, not from the store.
            return new LegacyMigrationAtomicCommitReady(new LegacyMigrationAtomicCommitReceipt(
                receipt.CommitId, receipt.CommitVersion!.Value, receipt.CommitFingerprint, envelope.VerifiedPlan.MigrationRunId,
                envelope.ExecutionOperationId, receipt.NewProjectVersion!.Value, receipt.NewHierarchyVersion!.Value,
                receipt.NewMigrationLedgerVersion!.Value, receipt.SourceCount, receipt.MappedCount, receipt.EntityCount,
                receipt.MappingCount, receipt.MaterializedValueCount));
        }
        catch (OperationCanceledException) { return Unknown(payload); }
        catch (Exception) { return Unknown(payload); }
    }

    /// <summary>
    /// Checks that the store echoed exactly this payload. Identity and fingerprint must match, and
    /// the counts must equal those of the verified report, the plan and the value list. There must
    /// be exactly one audit event and one outbox event. Previous versions must equal the expected
    /// ones, and each new version must be one higher: an expected project version of 7 needs
    /// previous 7 and new 8. When called from ExecuteAsync, a null version throws inside the try
    /// and so yields an unknown outcome.
    /// </summary>
    internal static bool ReceiptExact(LegacyMigrationAtomicCommitStoreReceipt r, LegacyMigrationAtomicCommitPayload p)
        => r.CommitId != Guid.Empty && r.CommitVersion!.Value > 0
            && r.TenantId == p.TenantId && r.ProjectId == p.ProjectId && r.ExecutionOperationId == p.ExecutionOperationId
            && r.CommitFingerprint == p.CommitFingerprint && r.SourceCount == p.VerifiedReport.SourceEntryCount
            && r.MaterializedValueCount == p.MaterializedValues.Count
            && r.MappedCount == p.VerifiedReport.MappedCount && r.EntityCount == p.VerifiedPlan.Identities.Count
            && r.MappingCount == p.VerifiedPlan.IdMappings.Count && r.AuditEventCount == 1 && r.OutboxEventCount == 1
            && r.PreviousProjectVersion == p.ExpectedProjectVersion && r.PreviousHierarchyVersion == p.ExpectedHierarchyVersion
            && r.PreviousMigrationLedgerVersion == p.ExpectedMigrationLedgerVersion
            && r.NewProjectVersion!.Value == p.ExpectedProjectVersion.Value + 1
            && r.NewHierarchyVersion!.Value == p.ExpectedHierarchyVersion.Value + 1
            && r.NewMigrationLedgerVersion!.Value == p.ExpectedMigrationLedgerVersion.Value + 1;

    /// <summary>
    /// Hashes a JSON form of the envelope with SHA-256 and returns 64 uppercase hex characters.
    /// Property names, their order and the schema string all feed the bytes, so renaming or
    /// reordering changes every fingerprint. Enums are cast to int so the hash does not depend on
    /// enum converter settings. Values enter only through their canonical hash, not their raw
    /// bytes.
    /// </summary>
    private static string Fingerprint(LegacyMigrationCommitEnvelope e) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
    {
        Schema = "brilevio/migration-atomic-commit/v2", TenantId = e.TenantId.ToString(), ProjectId = e.ProjectId.ToString(),
        PreparedByUserId = e.PreparedByUserId.ToString(), ExecutorUserId = e.ExecutorUserId.ToString(),
        EvidenceId = e.EvidenceId.ToString(), EvidenceVersion = e.EvidenceVersion.Value, e.EvidenceFingerprint,
        e.SourceProjectFingerprint, e.MappingPolicyVersion, e.AuthorizationEventId, AuthorizationEventVersion = e.AuthorizationEventVersion.Value, e.AuthorizationFingerprint,
        TargetProjectVersion = e.TargetProjectVersion.Value, TargetHierarchyVersion = e.TargetHierarchyVersion.Value,
        TargetMigrationLedgerVersion = e.TargetMigrationLedgerVersion.Value,
        PreparationOperationId = e.PreparationOperationId.Value, ExecutionOperationId = e.ExecutionOperationId.Value,
        e.VerifiedPlan, e.VerifiedReport, e.BindingReceipt,
        e.ValueSetFingerprint, MaterializedValues = e.MaterializedValues.Select(x => new
        {
            RootKind = (int)x.RootKind, x.Pointer, ValueKind = (int)x.ValueKind, CanonicalValueHash = x.CanonicalValueHash, Classification = (int)x.Classification,
            x.RegistryVersion, x.PlanReference, x.ConversionWitnessVersion
        }).ToArray()
    })));

    /// <summary>
    /// Codes carry the machine-readable reason; the messages are fixed user-facing text.
    /// </summary>
    private static LegacyMigrationAtomicCommitBlocked Block(string c) => new(c, "移行をcommitできません。");
    private static LegacyMigrationAtomicCommitConflict Conflict(string c) => new(c, "移行commitのauthorityが競合しました。");
    private static LegacyMigrationAtomicCommitUnavailable Unavailable() => new("MIGRATION_COMMIT_STORE_UNAVAILABLE", "移行commit storeを利用できません。");
    /// <summary>
    /// The token copies the identifiers, expected versions and counts a later reconciliation needs
    /// to check the store's state for this operation.
    /// </summary>
    private static LegacyMigrationAtomicCommitOutcomeUnknown Unknown(LegacyMigrationAtomicCommitPayload p)
        => new("MIGRATION_COMMIT_OUTCOME_UNKNOWN", "commit結果を照合できません。同じ操作IDで管理照合が必要です。", new LegacyMigrationOutcomeUnknownToken(
            p.TenantId, p.ProjectId, p.ExecutorUserId, p.ExecutionOperationId, p.EvidenceId, p.EvidenceVersion,
            p.MigrationRunId, p.CommitFingerprint, p.ExpectedProjectVersion, p.ExpectedHierarchyVersion,
            p.ExpectedMigrationLedgerVersion, p.VerifiedReport.SourceEntryCount, p.VerifiedReport.MappedCount,
            p.VerifiedPlan.Identities.Count, p.VerifiedPlan.IdMappings.Count));
    /// <summary>
    /// Returned only from the checks before the store call.
    /// </summary>
    private static LegacyMigrationAtomicCommitCancelled Cancel() => new("MIGRATION_COMMIT_CANCELLED", "移行commitを取り消しました。");
}
