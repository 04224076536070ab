/*
 * Decides whether a dry-run migration plan may become an execution candidate by re-deriving what
 * the caller supplies and comparing it. Evaluate runs its checks in a fixed order and returns the
 * first Cancelled, Blocked or Conflict result it hits. The checks cover input presence and hash
 * formats, plan scope, the audit receipt against a recomputed audit fingerprint, a report
 * evaluated afresh from the plan, and an inventory binding re-run and compared with the supplied
 * receipt. Only when all of them pass does BindAndVerifyScope check counts and mappings and build
 * the ready candidate. No state is kept between calls.
 */
using ProgressBoard.Domain.Migration;
using System.Security.Cryptography;
using System.Text.Json;

namespace ProgressBoard.Application.Migration;

public sealed class LegacyMigrationExecutionPreflight
{
    public LegacyMigrationExecutionPreflightResult Evaluate(LegacyMigrationExecutionPreflightRequest request, CancellationToken cancellationToken)
    {
        // A token already cancelled yields Cancelled before the request is looked at, even when
        // the request is null.
        if (cancellationToken.IsCancellationRequested)
        {
            return new LegacyMigrationExecutionPreflightCancelled("MIGRATION_PREFLIGHT_CANCELLED", "移行実行候補の確認を取り消しました。");
        }

        // Later steps read these parts without further null checks. BindingReceipt is not required
        // here; it is checked at the binding comparison.
        if (request is null || request.Plan is null || request.Report is null || request.AuditEvent is null ||
            request.AuditReceipt is null || request.Inventory is null || request.Dispositions is null)
        {
            return Block("MIGRATION_PREFLIGHT_INPUT_REQUIRED");
        }

        // The expected fingerprint must be 64 uppercase hex characters, so a lowercase value fails
        // here rather than at the later scope comparison.
        if (!IsCanonicalHash(request.ExpectedSourceProjectFingerprint))
        {
            return Block("MIGRATION_PREFLIGHT_SOURCE_FINGERPRINT_INVALID");
        }

        if (string.IsNullOrWhiteSpace(request.Plan.MigrationRunId) ||
            !IsCanonicalHash(request.Plan.SourceManifestHash) ||
            !IsCanonicalHash(request.AuditEvent.RequestFingerprint))
        {
            return Block("MIGRATION_PREFLIGHT_AUTHORITY_FORMAT_INVALID");
        }

        // A missing or null-containing collection list can never equal a recomputed report, so it
        // is reported as a report conflict at once.
        if (request.Report.Collections is null || request.Report.Collections.Any(x => x is null))
        {
            return new LegacyMigrationExecutionPreflightConflict("MIGRATION_PREFLIGHT_REPORT_CONFLICT", "移行検査結果が現在の計画と一致しません。");
        }

        // Null lists are treated as empty. These copies are what the scope checks and the ready
        // result use.
        var identities = (request.Plan.Identities ?? Array.Empty<LegacyEntityIdentity>()).ToArray();
        var entries = (request.Plan.Entries ?? Array.Empty<LegacySourceEntry>()).ToArray();
        var mappings = (request.Plan.IdMappings ?? Array.Empty<LegacyIdMapping>()).ToArray();

        if (identities.Any(x => x is null) || entries.Any(x => x is null) || mappings.Any(x => x is null))
        {
            return Block("MIGRATION_PREFLIGHT_PLAN_NULL_ITEM");
        }

        // An empty plan passes only if it also has no entries or mappings and the report claims
        // zero entries and zero mappings. A non-empty plan needs every identity to carry the audit
        // event's tenant, compared in its string form, and the expected source fingerprint.
        if (identities.Length == 0)
        {
            if (entries.Length != 0 || mappings.Length != 0 ||
                request.Report.SourceEntryCount != 0 || request.Report.MappedCount != 0)
            {
                return Block("MIGRATION_PREFLIGHT_EMPTY_PLAN_MISMATCH");
            }
        }
        else if (identities.Any(x => x.TenantId != request.AuditEvent.TenantId.ToString() ||
                                     x.SourceProjectFingerprint != request.ExpectedSourceProjectFingerprint))
        {
            return new LegacyMigrationExecutionPreflightConflict("MIGRATION_PREFLIGHT_PLAN_SCOPE_CONFLICT", "移行計画のscopeが一致しません。");
        }

        // Consistency is checked before commitment, so a receipt whose fingerprint disagrees
        // yields Conflict even if it was never committed. The fingerprint is recomputed from the
        // audit event and the expected source fingerprint, so editing any of those fields breaks
        // the match.
        if (request.AuditReceipt.Outcome == LegacyMigrationAuditOutcome.Conflict ||
            !string.Equals(request.AuditReceipt.RequestFingerprint, request.AuditEvent.RequestFingerprint, StringComparison.Ordinal) ||
            !string.Equals(ComputeAuditFingerprint(request), request.AuditEvent.RequestFingerprint, StringComparison.Ordinal))
        {
            return new LegacyMigrationExecutionPreflightConflict("MIGRATION_PREFLIGHT_AUDIT_CONFLICT", "監査記録の内容が一致しません。");
        }
        // Any other outcome, including an unrecognised enum value, blocks.
        if (request.AuditReceipt.Outcome is not (LegacyMigrationAuditOutcome.Committed or LegacyMigrationAuditOutcome.Replayed))
        {
            return Block("MIGRATION_PREFLIGHT_AUDIT_NOT_COMMITTED");
        }

        LegacyMigrationExecutionPreflightResult? conflict;
        // The supplied report is not trusted: it is recomputed from the plan and must match it
        // exactly.
        var report = LegacyMigrationInvariantEvaluator.Evaluate(request.Plan);
        if (!IsReportCurrent(request, report, out conflict))
        {
            return conflict!;
        }

        // The inventory binding is run again from the plan, both operation ids and the
        // dispositions, giving the receipt that the caller's BindingReceipt must reproduce.
        var bindingResult = new LegacyMigrationInventoryBinding().Bind(new LegacyMigrationInventoryBindingRequest(
            request.Inventory, request.Plan, request.AuditEvent.MigrationRunId, request.Plan.OperationId,
            request.AuditEvent.OperationId, request.Dispositions), cancellationToken);
        if (bindingResult is LegacyMigrationInventoryBindingCancelled)
        {
            return new LegacyMigrationExecutionPreflightCancelled("MIGRATION_PREFLIGHT_BINDING_CANCELLED", "移行実行候補の確認を取り消しました。");
        }
        // A non-receipt binding outcome, a missing supplied receipt or any field difference all
        // count as a binding conflict.
        if (bindingResult is not LegacyMigrationInventoryBoundReceipt binding ||
            request.BindingReceipt is null || !BindingReceiptsEqual(binding, request.BindingReceipt))
        {
            return new LegacyMigrationExecutionPreflightConflict("MIGRATION_PREFLIGHT_BINDING_CONFLICT", "全項目の移行対応表が一致しません。");
        }

        return BindAndVerifyScope(request, report, identities, entries, mappings);
    }

    /// <summary>
    /// Returns false with the result of the first failed check in conflict, so the order decides
    /// which code a request with several faults receives.
    /// </summary>
    private static bool IsReportCurrent(
        LegacyMigrationExecutionPreflightRequest request,
        MigrationInvariantReport verified,
        out LegacyMigrationExecutionPreflightResult? conflict)
    {
        if (!ReportsEqual(request.Report!, verified))
        {
            conflict = new LegacyMigrationExecutionPreflightConflict("MIGRATION_PREFLIGHT_REPORT_CONFLICT", "移行検査結果が現在の計画と一致しません。");
            return false;
        }
        // CanCommit is read from the recomputed report, so a supplied report cannot unlock
        // commitment.
        if (!verified.CanCommit || request.AuditEvent!.ResultCategory != LegacyMigrationDryRunAuditCategory.Ready)
        {
            conflict = Block("MIGRATION_PREFLIGHT_NOT_READY");
            return false;
        }
        // The audit event must carry the one accepted schema string and name the same manifest
        // hash and run id as the plan.
        if (request.AuditEvent.SchemaVersion != "brilevio/migration-dryrun-audit/v1" ||
            request.AuditEvent.SourceManifestHash != request.Plan!.SourceManifestHash ||
            request.AuditEvent.MigrationRunId != request.Plan.MigrationRunId)
        {
            conflict = Block("MIGRATION_PREFLIGHT_BINDING_MISMATCH");
            return false;
        }
        // All three scope ids must be set and the invocation operation id must be valid, because
        // they are copied into the candidate.
        if (request.AuditEvent.TenantId.IsNone || request.AuditEvent.ProjectId.IsNone ||
            request.AuditEvent.ActorUserId.IsNone || !request.AuditEvent.OperationId.IsValid)
        {
            conflict = Block("MIGRATION_PREFLIGHT_SCOPE_INCOMPLETE");
            return false;
        }
        if (!request.Plan.OperationId.IsValid)
        {
            conflict = Block("MIGRATION_PREFLIGHT_PLAN_OPERATION_ID_INVALID");
            return false;
        }
        conflict = null;
        return true;
    }

    private static LegacyMigrationExecutionPreflightResult BindAndVerifyScope(
        LegacyMigrationExecutionPreflightRequest request, MigrationInvariantReport report,
        LegacyEntityIdentity[] identities, LegacySourceEntry[] entries, LegacyIdMapping[] mappings)
    {
        // The snapshot and plan counts must both equal the entry array length; the source count is
        // compared with the recomputed report.
        if (request.AuditEvent!.SourceEntryCount != report.SourceEntryCount ||
            request.AuditEvent.SnapshotEntryCount != entries.Length || request.AuditEvent.PlanEntryCount != entries.Length)
        {
            return Block("MIGRATION_PREFLIGHT_COUNT_MISMATCH");
        }

        // Mappings must cover the identities one to one. For example, two identities mapped to the
        // same target Guid give one distinct target against two mappings and block. A mapping
        // whose version differs from its identity's version also blocks.
        if (mappings.Any(x => x.TargetResourceId == Guid.Empty) ||
            mappings.Select(x => x.TargetResourceId).Distinct().Count() != mappings.Length ||
            mappings.Length != identities.Length ||
            mappings.Any(x => x.EntityVersion != x.Identity.EntityVersion) ||
            !new HashSet<LegacyEntityIdentity>(identities).SetEquals(mappings.Select(x => x.Identity)))
        {
            return Block("MIGRATION_PREFLIGHT_MAPPING_INVALID");
        }

        // Each entry must belong to a planned identity; Contains compares by equality and scans
        // the array once per entry.
        if (entries.Any(x => !identities.Contains(x.Identity)))
        {
            return Block("MIGRATION_PREFLIGHT_IDENTITY_INVALID");
        }

        // True only when nothing is excluded or quarantined in the report or the receipt and every
        // inventory item is mapped; for example, 10 total with 9 mapped gives false. The flag is
        // passed on and does not block the candidate.
        var guardComplete = report.ExplicitlyExcludedCount == 0 && report.QuarantinedCount == 0 &&
            request.BindingReceipt!.ExplicitlyExcludedCount == 0 && request.BindingReceipt.QuarantinedCount == 0 &&
            request.BindingReceipt.MappedCount == request.BindingReceipt.TotalCount;
        // Ids come from the audit event, and hashes and counts come from the supplied receipt,
        // which equals the recomputed one by now.
        return new LegacyMigrationExecutionCandidateReady(
            request.Plan!.MigrationRunId,
            request.Plan.OperationId,
            request.AuditEvent!.OperationId,
            request.AuditEvent.TenantId,
            request.AuditEvent.ProjectId,
            request.AuditEvent.ActorUserId,
            request.AuditEvent.RequestFingerprint,
            request.AuditEvent.SchemaVersion,
            request.BindingReceipt.InventoryManifestHash,
            request.BindingReceipt.BindingFingerprint,
            request.BindingReceipt.TotalCount,
            request.BindingReceipt.MappedCount,
            request.BindingReceipt.ExplicitlyExcludedCount,
            request.BindingReceipt.QuarantinedCount,
            request.BindingReceipt.UnknownCount,
            guardComplete,
            Array.AsReadOnly(identities),
            Array.AsReadOnly(entries),
            Array.AsReadOnly(mappings));
    }

    /// <summary>
    /// Every blocked result shares one message, so only the code tells the cases apart.
    /// </summary>
    private static LegacyMigrationExecutionPreflightBlocked Block(string code) => new(code, "移行実行候補を作成できません。");

    /// <summary>
    /// Null collections make the reports unequal. CanCommit is not compared here; IsReportCurrent
    /// checks it on the recomputed report.
    /// </summary>
    private static bool ReportsEqual(MigrationInvariantReport supplied, MigrationInvariantReport verified)
    {
        if (supplied?.Collections is null || verified?.Collections is null ||
            supplied.Collections.Any(x => x is null) || verified.Collections.Any(x => x is null))
        {
            return false;
        }
        return supplied.SourceEntryCount == verified.SourceEntryCount &&
               supplied.MappedCount == verified.MappedCount &&
               supplied.ExplicitlyExcludedCount == verified.ExplicitlyExcludedCount &&
               supplied.QuarantinedCount == verified.QuarantinedCount &&
               supplied.UnclassifiedCount == verified.UnclassifiedCount &&
               supplied.DuplicateTargetIdCount == verified.DuplicateTargetIdCount &&
               supplied.OrphanReferenceCount == verified.OrphanReferenceCount &&
               supplied.ValueHashMismatchCount == verified.ValueHashMismatchCount &&
               supplied.Collections.SequenceEqual(verified.Collections);
    }

    /// <summary>
    /// Compares each receipt field by value; any differing count, id or hash means the supplied
    /// receipt does not match a fresh binding of this inventory and plan.
    /// </summary>
    private static bool BindingReceiptsEqual(LegacyMigrationInventoryBoundReceipt left, LegacyMigrationInventoryBoundReceipt right)
        => left.RegistryVersion == right.RegistryVersion &&
           left.InventoryManifestHash == right.InventoryManifestHash &&
           left.MigrationRunId == right.MigrationRunId &&
           left.PlanOperationId == right.PlanOperationId &&
           left.InvocationOperationId == right.InvocationOperationId &&
           left.TotalCount == right.TotalCount &&
           left.MappedCount == right.MappedCount &&
           left.ExplicitlyExcludedCount == right.ExplicitlyExcludedCount &&
           left.QuarantinedCount == right.QuarantinedCount &&
           left.UnknownCount == right.UnknownCount &&
           left.BindingFingerprint == right.BindingFingerprint;

    /// <summary>
    /// Serializes the fields in their declared order to UTF-8 JSON and hashes the result with
    /// SHA-256. The 32 bytes become 64 uppercase hex characters, the form IsCanonicalHash accepts.
    /// Renaming, reordering or adding a property changes every fingerprint, and existing audit
    /// events then conflict.
    /// </summary>
    private static string ComputeAuditFingerprint(LegacyMigrationExecutionPreflightRequest request)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Tenant = request.AuditEvent!.TenantId.ToString(),
            Project = request.AuditEvent.ProjectId.ToString(),
            Actor = request.AuditEvent.ActorUserId.ToString(),
            Operation = request.AuditEvent.OperationId.Value,
            SourceFingerprint = request.ExpectedSourceProjectFingerprint,
            SourceManifestHash = request.AuditEvent.SourceManifestHash,
            Category = (int)request.AuditEvent.ResultCategory
        });
        return Convert.ToHexString(SHA256.HashData(payload));
    }

    /// <summary>
    /// Requires exactly 64 characters, each 0-9 or A-F, so lowercase hex is rejected.
    /// </summary>
    private static bool IsCanonicalHash(string? value)
        => value is not null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'));
}
