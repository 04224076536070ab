/*
 * Prepares a legacy migration run for execution by validating the request, building token
 * dispositions, then running a preflight check, and turns each outcome into one of four result
 * records. Checks run in a fixed order: cancellation, required inputs, agreement between source
 * envelope, audit event and plan, then the scope of the plan's identities. The dispositions and
 * binding receipt from the builder are passed into the preflight, and a cancelled, blocked or
 * conflicting step ends preparation at once.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Success result; holds the same dispositions and binding receipt the preflight was evaluated
/// against.
/// </summary>
public sealed record LegacyMigrationExecutionPreparationReady(
    string MappingPolicyVersion,
    LegacyMigrationExecutionCandidateReady Candidate,
    IReadOnlyList<LegacySourceTokenDisposition> Dispositions,
    LegacyMigrationInventoryBoundReceipt BindingReceipt) : LegacyMigrationExecutionPreparationResult;

public sealed record LegacyMigrationExecutionPreparationBlocked(string Code, string SafeMessage) : LegacyMigrationExecutionPreparationResult;

public sealed record LegacyMigrationExecutionPreparationConflict(string Code, string SafeMessage) : LegacyMigrationExecutionPreparationResult;

public sealed record LegacyMigrationExecutionPreparationCancelled(string Code, string SafeMessage) : LegacyMigrationExecutionPreparationResult;

public sealed class LegacyMigrationExecutionPreparationService
{
    /// <summary>
    /// Each failure returns a result record with a code rather than throwing, so callers branch on
    /// the returned type.
    /// </summary>
    public LegacyMigrationExecutionPreparationResult Prepare(LegacyMigrationExecutionPreparationRequest request, CancellationToken cancellationToken)
    {
        // Checked first, so a cancelled token returns Cancelled even when the request is null.
        if (cancellationToken.IsCancellationRequested)
        {
            return Cancel();
        }

        // Plan.Identities is not required here; a null list is treated as empty below.
        if (request is null || request.SourceEnvelope is null || request.Plan is null || request.VerifiedReport is null || request.AuditEvent is null || request.AuditReceipt is null || request.Witnesses is null)
        {
            return Block("MIGRATION_PREPARATION_INPUT_REQUIRED");
        }

        // A mismatch means the inputs belong to different tenants, projects, manifests or runs, so
        // it is reported as Conflict rather than Block.
        if (request.SourceEnvelope.TenantId != request.AuditEvent.TenantId || request.SourceEnvelope.ProjectId != request.AuditEvent.ProjectId || request.SourceEnvelope.InventoryManifestHash != request.Plan.SourceManifestHash || request.AuditEvent.SourceManifestHash != request.SourceEnvelope.InventoryManifestHash || request.AuditEvent.MigrationRunId != request.Plan.MigrationRunId)
        {
            return Conflict("MIGRATION_PREPARATION_AUTHORITY_CONFLICT");
        }

        // With no identities the scope check below is skipped, so an empty plan passes it.
        var planIdentities = request.Plan.Identities?.ToArray() ?? Array.Empty<LegacyEntityIdentity>();
        if (planIdentities.Any(x => x is null))
        {
            return Block("MIGRATION_PREPARATION_PLAN_NULL_ITEM");
        }

        var tenantIds = planIdentities.Select(x => x.TenantId).Distinct(StringComparer.Ordinal).ToArray();
        var sourceFingerprints = planIdentities.Select(x => x.SourceProjectFingerprint).Distinct(StringComparer.Ordinal).ToArray();
        // For example, identities with tenant ids "7" and "7" give one distinct value, which must
        // equal the envelope TenantId as a string under ordinal comparison; a second distinct
        // fingerprint causes a conflict.
        if (planIdentities.Length > 0 && (tenantIds.Length != 1 || tenantIds[0] != request.SourceEnvelope.TenantId.ToString() || sourceFingerprints.Length != 1 || sourceFingerprints[0] != request.SourceEnvelope.SourceProjectFingerprint))
        {
            return Conflict("MIGRATION_PREPARATION_PLAN_SCOPE_CONFLICT");
        }

        var dispositionBuild = new LegacyMigrationDispositionBuilder().Build(
            new LegacyMigrationDispositionBuildRequest(
                request.SourceEnvelope.Inventory,
                request.Plan,
                request.MappingPolicyVersion,
                request.AuditEvent.OperationId,
                request.Witnesses),
            cancellationToken);
        // Any builder result that is not cancelled, blocked or ready falls through to a generic
        // block code.
        if (dispositionBuild is LegacyMigrationDispositionBuildCancelled)
        {
            return Cancel();
        }

        if (dispositionBuild is LegacyMigrationDispositionBuildBlocked dispositionBlocked)
        {
            return Block(dispositionBlocked.Code);
        }

        if (dispositionBuild is not LegacyMigrationDispositionBuildReady dispositionReady)
        {
            return Block("MIGRATION_PREPARATION_DISPOSITION_FAILED");
        }

        // Preflight checks the plan and audit data against the dispositions just built, so both
        // steps agree on one disposition set.
        var preflight = new LegacyMigrationExecutionPreflight().Evaluate(
            new LegacyMigrationExecutionPreflightRequest(
                request.Plan,
                request.VerifiedReport,
                request.AuditEvent,
                request.AuditReceipt,
                request.SourceEnvelope.SourceProjectFingerprint,
                request.SourceEnvelope.Inventory,
                dispositionReady.Dispositions,
                dispositionReady.BindingReceipt),
            cancellationToken);

        if (preflight is LegacyMigrationExecutionPreflightCancelled)
        {
            return Cancel();
        }

        if (preflight is LegacyMigrationExecutionPreflightConflict preflightConflict)
        {
            return Conflict(preflightConflict.Code);
        }

        if (preflight is LegacyMigrationExecutionPreflightBlocked preflightBlocked)
        {
            return Block(preflightBlocked.Code);
        }

        // An unrecognised preflight result type blocks instead of being treated as success.
        if (preflight is not LegacyMigrationExecutionCandidateReady candidateReady)
        {
            return Block("MIGRATION_PREPARATION_PREFLIGHT_FAILED");
        }

        // ToArray takes a snapshot, so later changes to the builder's collection do not appear in
        // the result.
        return new LegacyMigrationExecutionPreparationReady(
            request.MappingPolicyVersion,
            candidateReady,
            Array.AsReadOnly(dispositionReady.Dispositions.ToArray()),
            dispositionReady.BindingReceipt);
    }

    /// <summary>
    /// The message is fixed for each helper; callers tell causes apart only by Code.
    /// </summary>
    private static LegacyMigrationExecutionPreparationBlocked Block(string code) =>
        new(code, "移行実行の準備を完了できません。");

    private static LegacyMigrationExecutionPreparationConflict Conflict(string code) =>
        new(code, "移行実行の準備内容が一致しません。");

    private static LegacyMigrationExecutionPreparationCancelled Cancel() =>
        new("MIGRATION_PREPARATION_CANCELLED", "移行実行の準備を取り消しました。");
}
