/*
 * Turns an evidence-gate result into a recorded execution authorization. ExecuteAsync runs the
 * gate and maps each non-ready gate outcome to a cancelled, conflict, unavailable or blocked
 * result. It then requires a fully mapped inventory binding receipt. Next it builds an idempotency
 * key and an audit event carrying a SHA-256 fingerprint of the candidate, and appends them through
 * the audit writer. A ready receipt comes back only when the writer's reply matches the executor
 * and fingerprint it was sent, and every failure is returned as a result record holding a code and
 * a fixed message.
 */
using ProgressBoard.Domain.Common;
using System.Security.Cryptography;
using System.Text.Json;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Result for a request cancelled before or during authorization; ExecuteAsync builds it only
/// through Cancel.
/// </summary>
public sealed record LegacyMigrationExecutionAuthorizationCancelled(
    string Code,
    string SafeMessage) : LegacyMigrationExecutionAuthorizationResult;

public sealed class LegacyMigrationExecutionAuthorizationService
{
    /// <summary>
    /// Goes into both the audit event and the fingerprint payload, so changing it changes every
    /// fingerprint Fingerprint produces.
    /// </summary>
    private const string Schema = "brilevio/migration-execution-authorization/v1";
    /// <summary>
    /// Part of the idempotency key, scoping it to this command alongside tenant, executor and
    /// execution operation id.
    /// </summary>
    private const string Command = "Migration.AuthorizeExecution";
    private readonly LegacyMigrationExecutionEvidenceGateService _gate;
    private readonly ILegacyMigrationExecutionAuthorizationAuditWriter _writer;

    public LegacyMigrationExecutionAuthorizationService(
        LegacyMigrationExecutionEvidenceGateService gate,
        ILegacyMigrationExecutionAuthorizationAuditWriter writer)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    public async Task<LegacyMigrationExecutionAuthorizationResult> ExecuteAsync(
        LegacyMigrationExecutionEvidenceGateRequest request,
        CancellationToken cancellationToken)
    {
        // Returns before the gate is called, so a cancelled request does no gate work.
        if (cancellationToken.IsCancellationRequested)
        {
            return Cancel();
        }

        LegacyMigrationExecutionEvidenceGateResult gate = await _gate
            .ExecuteAsync(request, cancellationToken)
            .ConfigureAwait(false);

        if (gate is LegacyMigrationExecutionEvidenceGateCancelled)
        {
            return Cancel();
        }
        if (gate is LegacyMigrationExecutionEvidenceGateConflict conflict)
        {
            return Conflict(conflict.Code);
        }
        if (gate is LegacyMigrationExecutionEvidenceGateUnavailable)
        {
            return Unavailable();
        }
        if (gate is LegacyMigrationExecutionEvidenceGateBlocked blocked)
        {
            return Block(blocked.Code);
        }
        // Any gate result that is not one of the handled types and is not Ready is blocked rather
        // than treated as ready.
        if (gate is not LegacyMigrationExecutionEvidenceGateReady ready)
        {
            return Block("MIGRATION_EXECUTION_GATE_NOT_READY");
        }

        LegacyMigrationExecutionAuthorizedCandidate snapshot = ready.Candidate;
        LegacyMigrationInventoryBoundReceipt? receipt = snapshot.BindingReceipt;
        // Must be checked here because Fingerprint dereferences the receipt with the
        // null-forgiving operator.
        if (receipt is null)
        {
            return Block("MIGRATION_EXECUTION_AUTHORIZATION_INCOMPLETE");
        }
        // Example: Total 10, Mapped 10, Excluded 0, Quarantined 0 passes, while Mapped 9 blocks.
        // UnknownCount is not checked, only recorded in the event.
        if (receipt.ExplicitlyExcludedCount != 0 ||
            receipt.QuarantinedCount != 0 ||
            receipt.MappedCount != receipt.TotalCount)
        {
            return Block("MIGRATION_EXECUTION_AUTHORIZATION_INCOMPLETE");
        }

        // A retry with the same tenant, executor and execution operation id produces the same key.
        LegacyMigrationExecutionAuthorizationIdempotencyKey key = new(
            snapshot.TenantId,
            snapshot.ExecutorUserId,
            Command,
            snapshot.ExecutionOperationId);
        string fingerprint = Fingerprint(snapshot);
        LegacyMigrationExecutionAuthorizationAuditEvent evidence = new(
            Schema,
            snapshot.TenantId,
            snapshot.ProjectId,
            snapshot.PreparedByUserId,
            snapshot.ExecutorUserId,
            snapshot.EvidenceId,
            snapshot.EvidenceVersion,
            snapshot.MigrationRunId,
            snapshot.PlanOperationId,
            snapshot.PreparationOperationId,
            snapshot.ExecutionOperationId,
            snapshot.SourceProjectFingerprint,
            snapshot.InventoryManifestHash,
            snapshot.EvidenceFingerprint,
            snapshot.MappingPolicyVersion,
            receipt.BindingFingerprint,
            receipt.TotalCount,
            receipt.MappedCount,
            receipt.ExplicitlyExcludedCount,
            receipt.QuarantinedCount,
            receipt.UnknownCount,
            true,
            fingerprint);

        try
        {
            // Sits inside the try so that writer exceptions become Cancelled or Unavailable
            // results instead of propagating.
            LegacyMigrationExecutionAuthorizationAuditReceipt audit = await _writer
                .AppendAsync(key, evidence, cancellationToken)
                .ConfigureAwait(false);

            // Checked first, so an Unavailable outcome wins over the field checks below.
            if (audit.Outcome == LegacyMigrationExecutionAuthorizationAuditOutcome.Unavailable)
            {
                return Unavailable();
            }
            // A Committed or Replayed outcome still counts as a conflict when the receipt has an
            // empty id, a non-positive version, or an executor or fingerprint different from what
            // was sent.
            if (audit.Outcome == LegacyMigrationExecutionAuthorizationAuditOutcome.Conflict ||
                audit.EventId == Guid.Empty ||
                audit.EventVersion.Value <= 0 ||
                audit.ExecutorUserId != snapshot.ExecutorUserId ||
                audit.EventFingerprint != fingerprint)
            {
                return Conflict("MIGRATION_EXECUTION_AUTHORIZATION_AUDIT_CONFLICT");
            }
            // Only Committed and Replayed pass; any other outcome value is treated as unavailable.
            if (audit.Outcome is not (
                LegacyMigrationExecutionAuthorizationAuditOutcome.Committed or
                LegacyMigrationExecutionAuthorizationAuditOutcome.Replayed))
            {
                return Unavailable();
            }

            return new LegacyMigrationExecutionAuthorizationReady(new LegacyMigrationExecutionAuthorizationReceipt(
                audit.EventId,
                audit.EventVersion.Value,
                audit.ExecutorUserId,
                audit.EventFingerprint,
                snapshot.MigrationRunId,
                snapshot.EvidenceId.ToString(),
                snapshot.EvidenceVersion.Value,
                snapshot.ExecutionOperationId));
        }
        catch (OperationCanceledException)
        {
            // This clause precedes the general catch, so cancellation maps to Cancelled and every
            // other exception to Unavailable.
            return Cancel();
        }
        catch (Exception)
        {
            return Unavailable();
        }
    }

    /// <summary>
    /// Serializes an anonymous object with System.Text.Json and hashes the UTF-8 bytes. Its
    /// property order and names fix the JSON, so reordering or renaming a property changes every
    /// fingerprint. Callers must ensure BindingReceipt is non-null.
    /// </summary>
    internal static string Fingerprint(LegacyMigrationExecutionAuthorizedCandidate c)
    {
        LegacyMigrationInventoryBoundReceipt? r = c.BindingReceipt;
        var canon = new
        {
            Schema,
            TenantId = c.TenantId.ToString(),
            ProjectId = c.ProjectId.ToString(),
            PreparedByUserId = c.PreparedByUserId.ToString(),
            ExecutorUserId = c.ExecutorUserId.ToString(),
            EvidenceId = c.EvidenceId.ToString(),
            EvidenceVersion = c.EvidenceVersion.Value,
            c.MigrationRunId,
            PlanOperationId = c.PlanOperationId.Value,
            PreparationOperationId = c.PreparationOperationId.Value,
            ExecutionOperationId = c.ExecutionOperationId.Value,
            SourceProjectFingerprint = c.SourceProjectFingerprint,
            InventoryManifestHash = c.InventoryManifestHash,
            EvidenceFingerprint = c.EvidenceFingerprint,
            c.MappingPolicyVersion,
            BindingFingerprint = r!.BindingFingerprint,
            r.TotalCount,
            r.MappedCount,
            r.ExplicitlyExcludedCount,
            r.QuarantinedCount,
            r.UnknownCount,
            HashOnly = true
        };

        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(canon);
        byte[] hash = SHA256.HashData(bytes);
        // The 32-byte SHA-256 digest becomes 64 uppercase hex characters, and ExecuteAsync
        // compares this string exactly with the writer's EventFingerprint.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// The message is fixed, and only the code varies, taken from the gate or from the checks
    /// above.
    /// </summary>
    private static LegacyMigrationExecutionAuthorizationBlocked Block(string c)
        => new(c, "移行実行を承認できません。");

    private static LegacyMigrationExecutionAuthorizationConflict Conflict(string c)
        => new(c, "移行実行の承認記録が一致しません。");

    private static LegacyMigrationExecutionAuthorizationUnavailable Unavailable()
        => new(
            "MIGRATION_EXECUTION_AUTHORIZATION_UNAVAILABLE",
            "移行実行の承認記録を確定できません。");

    private static LegacyMigrationExecutionAuthorizationCancelled Cancel()
        => new(
            "MIGRATION_EXECUTION_AUTHORIZATION_CANCELLED",
            "移行実行の承認を取り消しました。");
}
