/*
 * Runs a legacy-migration dry run only after a usable session, complete project scope, matching
 * tenant, Project.Read permission and a valid operation ID are confirmed, then records an audit
 * entry before returning any result. Rejections at those gates return immediately and write no
 * audit entry. Past them, the source envelope is built, the dry run executes, the result is mapped
 * to an audit category, and a SHA-256 fingerprint of the request is appended through the audit
 * writer. The writer's receipt decides whether the caller sees the dry-run result or a conflict or
 * unavailability outcome instead.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// セッション、Project認可、操作IDを移行事前確認より前に固定し、監査確定後に結果を返す
/// </summary>
public sealed class LegacyMigrationDryRunAuthorizedService
{
    private readonly ICapabilityAuthorizer _authorizer;
    private readonly LegacyMigrationDryRunService _dryRun;
    private readonly ILegacyMigrationDryRunAuditWriter _auditWriter;

    public LegacyMigrationDryRunAuthorizedService(
        ICapabilityAuthorizer authorizer,
        LegacyMigrationDryRunService dryRun,
        ILegacyMigrationDryRunAuditWriter auditWriter)
    {
        // Collaborators are null-checked once here, so ExecuteAsync never tests them.
        _authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
        _dryRun = dryRun ?? throw new ArgumentNullException(nameof(dryRun));
        _auditWriter = auditWriter ?? throw new ArgumentNullException(nameof(auditWriter));
    }

    public async Task<LegacyMigrationDryRunResult> ExecuteAsync(
        LegacyMigrationDryRunAuthorizedRequest request,
        CancellationToken cancellationToken)
    {
        // The gates run in this order and each returns before any audit write; the session check
        // comes first because the later checks read Session.Tenant and Session.User.
        if (request is null || request.Session is null || !request.Session.IsUsable)
        {
            return Denied("MIGRATION_SESSION_NOT_ACTIVE");
        }
        if (!request.ProjectScope.IsComplete)
        {
            return Denied("MIGRATION_PROJECT_SCOPE_INCOMPLETE");
        }
        if (request.Session.Tenant != request.ProjectScope.Tenant)
        {
            return Denied("MIGRATION_TENANT_MISMATCH");
        }
        // Authorization is requested only for the read capability on the project in scope.
        var decision = _authorizer.Authorize(request.Session, request.ProjectScope, "Project.Read");
        if (!decision.Allowed)
        {
            return Denied("MIGRATION_PROJECT_READ_DENIED");
        }
        // A missing operation ID is reported as a validation failure rather than a denial, and it
        // is also not audited.
        if (!request.OperationId.IsValid)
        {
            return new LegacyMigrationDryRunValidationFailed(
                "MIGRATION_OPERATION_ID_REQUIRED",
                "操作IDが必要です。");
        }

        var envelopeResult = new LegacyProjectSourceEnvelope().Create(
            request.BoardDataJson,
            request.ProgressStepSettingsJson,
            request.Session.Tenant,
            request.ProjectScope.Project,
            cancellationToken);
        // Cancellation while building the envelope is returned at once, so no audit entry is
        // written for it.
        if (envelopeResult is LegacyProjectSourceEnvelopeCancelled cancelled)
        {
            return new LegacyMigrationDryRunCancelled(cancelled.Code, cancelled.SafeMessage);
        }

        LegacyProjectSourceEnvelopeReady? envelope = envelopeResult as LegacyProjectSourceEnvelopeReady;
        LegacyMigrationDryRunResult result;
        // Any envelope outcome other than ready or cancelled becomes a validation failure that is
        // still audited, with empty source hashes in both the fingerprint and the event.
        if (envelope is null)
        {
            result = new LegacyMigrationDryRunValidationFailed(
                "MIGRATION_SOURCE_ENVELOPE_INVALID",
                "移行元を一意に固定できません。");
        }
        else
        {
            var runRequest = new LegacyMigrationDryRunRequest(
                envelope,
                new LegacyMigrationDryRunContext(
                    request.Session.User.ToString(),
                    request.OperationId.Value));
            // The dry-run call is outside the try block, so exceptions it throws reach the caller
            // without an audit entry.
            result = await _dryRun.ExecuteAsync(runRequest, cancellationToken).ConfigureAwait(false);
        }

        var category = ClassifyAuditCategory(result);
        var auditEvent = CreateAuditEvent(
            request,
            envelope,
            result,
            category);
        try
        {
            var receipt = await _auditWriter.AppendAsync(auditEvent, cancellationToken).ConfigureAwait(false);
            // A receipt whose fingerprint differs from the one computed here is treated as the
            // same operation ID carrying different content, for example the same ID reused after
            // the source manifest changed. That case yields a conflict even when the outcome is
            // not Conflict.
            if (receipt.Outcome == LegacyMigrationAuditOutcome.Conflict ||
                !string.Equals(
                    receipt.RequestFingerprint,
                    auditEvent.RequestFingerprint,
                    StringComparison.Ordinal))
            {
                return new LegacyMigrationDryRunAuditConflict(
                    "MIGRATION_AUDIT_OPERATION_CONFLICT",
                    "同じ操作IDの内容が一致しません。");
            }
            if (receipt.Outcome == LegacyMigrationAuditOutcome.Unavailable)
            {
                return new LegacyMigrationDryRunAuthorityUnavailable(
                    "MIGRATION_AUDIT_UNAVAILABLE",
                    "監査記録を確定できません。");
            }
            // An unrecognised result type is still audited as InternalFailure, but the caller
            // receives a result-unknown outcome instead of the raw result.
            if (category == LegacyMigrationDryRunAuditCategory.InternalFailure)
            {
                return new LegacyMigrationDryRunAuthorityUnavailable(
                    "MIGRATION_RESULT_UNKNOWN",
                    "移行事前確認の結果を確定できません。");
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the append becomes a cancelled result rather than an audit
            // failure.
            return new LegacyMigrationDryRunCancelled(
                "MIGRATION_DRYRUN_CANCELLED",
                "移行事前確認を取り消しました。");
        }
        catch (Exception)
        {
            // Any other exception from the append is reported exactly like an Unavailable receipt.
            return new LegacyMigrationDryRunAuthorityUnavailable(
                "MIGRATION_AUDIT_UNAVAILABLE",
                "監査記録を確定できません。");
        }
    }

    /// <summary>
    /// All denials share one message; only the code differs between them.
    /// </summary>
    private static LegacyMigrationDryRunResult Denied(string code) =>
        new LegacyMigrationDryRunAccessDenied(code, "このProjectの移行事前確認を利用できません。");

    private static LegacyMigrationDryRunAuditEvent CreateAuditEvent(
        LegacyMigrationDryRunAuthorizedRequest request,
        LegacyProjectSourceEnvelopeReady? envelope,
        LegacyMigrationDryRunResult result,
        LegacyMigrationDryRunAuditCategory category)
    {
        // The run ID and entry counts come only from Ready or Blocked receipts; any other result
        // records a null run ID and zero counts.
        var receipt = result switch
        {
            LegacyMigrationDryRunReady ready => ready.Receipt,
            LegacyMigrationDryRunBlocked blocked => blocked.Receipt,
            _ => null,
        };
        // The fingerprint covers identity, source hashes and the category as an integer, but not
        // the entry counts or the run ID. Two runs of the same operation over the same source with
        // the same category therefore give equal fingerprints.
        var fingerprintPayload = new
        {
            Tenant = request.Session.Tenant.ToString(),
            Project = request.ProjectScope.Project.ToString(),
            Actor = request.Session.User.ToString(),
            Operation = request.OperationId.Value,
            SourceFingerprint = envelope?.SourceProjectFingerprint ?? string.Empty,
            SourceManifestHash = envelope?.InventoryManifestHash ?? string.Empty,
            Category = (int)category,
        };
        var fingerprintBytes = JsonSerializer.SerializeToUtf8Bytes(fingerprintPayload);
        // SHA-256 yields 32 bytes, which Convert.ToHexString renders as 64 uppercase hex
        // characters.
        var fingerprint = Convert.ToHexString(SHA256.HashData(fingerprintBytes));

        return new LegacyMigrationDryRunAuditEvent(
            "brilevio/migration-dryrun-audit/v1",
            request.Session.Tenant,
            request.ProjectScope.Project,
            request.Session.User,
            request.OperationId,
            fingerprint,
            envelope?.InventoryManifestHash ?? string.Empty,
            receipt?.MigrationRunId,
            category,
            receipt?.SourceEntryCount ?? 0,
            receipt?.SnapshotEntryCount ?? 0,
            receipt?.PlanEntryCount ?? 0);
    }

    /// <summary>
    /// Each known result type maps to its own category, and anything else falls to InternalFailure,
    /// which ExecuteAsync turns into a result-unknown outcome.
    /// </summary>
    public static LegacyMigrationDryRunAuditCategory ClassifyAuditCategory(
        LegacyMigrationDryRunResult result) =>
        result switch
        {
            LegacyMigrationDryRunReady => LegacyMigrationDryRunAuditCategory.Ready,
            LegacyMigrationDryRunBlocked => LegacyMigrationDryRunAuditCategory.Blocked,
            LegacyMigrationDryRunValidationFailed => LegacyMigrationDryRunAuditCategory.ValidationFailed,
            LegacyMigrationDryRunAuthorityUnavailable => LegacyMigrationDryRunAuditCategory.AuthorityUnavailable,
            LegacyMigrationDryRunCancelled => LegacyMigrationDryRunAuditCategory.Cancelled,
            LegacyMigrationDryRunAuditConflict => LegacyMigrationDryRunAuditCategory.AuditConflict,
            _ => LegacyMigrationDryRunAuditCategory.InternalFailure,
        };
}
