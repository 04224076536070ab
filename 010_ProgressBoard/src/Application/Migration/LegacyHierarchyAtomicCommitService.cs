/*
 * Turns a ready binding bundle into flat hierarchy rows, checks them against the verified plan,
 * fingerprints the result and hands one payload to the store for a single commit. ExecuteAsync
 * drives the whole path: it binds, maps each non-ready binding to a result, builds and validates
 * rows, computes the base and commit fingerprints, re-verifies the payload, commits, and checks
 * the store receipt field by field. Fingerprints are SHA-256 over JSON, so equal inputs give equal
 * hex strings, and VerifyPayload recomputes them from the payload alone. Once the store call
 * starts, a failure or a receipt mismatch yields an outcome-unknown result with a reconciliation
 * token, never a success.
 */
namespace ProgressBoard.Application.Migration;

using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

// Dedicated Application segment 18. It composes a sealed binding result and a
// legacy base-authority request-evidence write into one store transaction; it
// does not re-read source records, accept paths, or emit a success from input.
public sealed class LegacyHierarchyAtomicCommitService
{
    /// <summary>
    /// Forms part of the store commit key, together with tenant, project and execution operation
    /// id.
    /// </summary>
    private const string Command = "Migration.Hierarchy.Commit";
    private readonly LegacyHierarchyCommitBindingService _binder;
    private readonly ILegacyHierarchyAtomicCommitStore _store;

    public LegacyHierarchyAtomicCommitService(LegacyHierarchyCommitBindingService binder, ILegacyHierarchyAtomicCommitStore store)
    {
        _binder = binder ?? throw new ArgumentNullException(nameof(binder));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Returns one of six result kinds: cancelled, blocked, conflict, unavailable, outcome-unknown
    /// or ready. Only a store outcome of Committed or Replayed, with a receipt that matches the
    /// payload exactly, produces ready.
    /// </summary>
    public async Task<LegacyHierarchyAtomicCommitResult> ExecuteAsync(
        LegacyHierarchyCommitBindingRequest request,
        CancellationToken cancellationToken)
    {
        // Checked before binding, so an already-cancelled call does no bind work.
        if (cancellationToken.IsCancellationRequested) return Cancel();
        var binding = await _binder.BindAsync(request, cancellationToken).ConfigureAwait(false);

        if (binding is LegacyHierarchyCommitBindingCancelled) return Cancel();
        if (binding is LegacyHierarchyCommitBindingBlocked blocked) return Block(blocked.Code);
        if (binding is LegacyHierarchyCommitBindingConflict conflict) return Conflict(conflict.Code);
        if (binding is LegacyHierarchyCommitBindingUnavailable) return Unavailable();
        // Any binding kind other than the ones handled above is blocked rather than treated as
        // ready.
        if (binding is not LegacyHierarchyCommitBindingReady ready) return Block("MIGRATION_HIERARCHY_ATOMIC_BIND_NOT_READY");

        var bundle = ready.Bundle;
        var envelope = bundle.BaseEnvelope;
        var graph = bundle.HierarchyGraph;
        var hierarchyTypes = new[]
        {
            LegacyEntityType.Project,
            LegacyEntityType.Major,
            LegacyEntityType.Middle,
            LegacyEntityType.Task,
        };

        // The verified plan can hold other entity types. Only these four hierarchy types are
        // compared with the graph. Mappings are filtered by their identity's type.
        var identities = envelope.VerifiedPlan.Identities.Where(x => hierarchyTypes.Contains(x.EntityType)).ToArray();
        var mappings = envelope.VerifiedPlan.IdMappings.Where(x => hierarchyTypes.Contains(x.Identity.EntityType)).ToArray();
        var projectIdentities = identities.Where(x => x.EntityType == LegacyEntityType.Project).ToArray();

        // More than one project identity is a conflict. With none, the key falls back to the
        // graph's project id as text.
        if (projectIdentities.Length > 1)
            return Conflict("MIGRATION_HIERARCHY_ATOMIC_PROJECT_IDENTITY_CONFLICT");

        var projectKey = projectIdentities.Length == 1
            ? projectIdentities[0].LegacyEntityKey
            : graph.ProjectId.ToString();

        // Every row gets version 0. The project row is the only row without a parent.
        var rows = new List<LegacyHierarchyAtomicRow>
        {
            new(LegacyEntityType.Project, projectKey, graph.TargetProjectId, null, new EntityVersion(0)),
        };

        // Rows are added depth-first: each major is followed by its middles, and each middle by
        // its tasks. Each row's parent is the target id of the enclosing level. This order does
        // not affect the commit fingerprint, because the rows are sorted there.
        foreach (var major in graph.Majors)
        {
            rows.Add(new(LegacyEntityType.Major, major.LegacyMajorKey, major.TargetMajorId, graph.TargetProjectId, new EntityVersion(0)));
            foreach (var middle in major.Middles)
            {
                rows.Add(new(LegacyEntityType.Middle, middle.LegacyMiddleKey, middle.TargetMiddleId, major.TargetMajorId, new EntityVersion(0)));
                rows.AddRange(middle.Tasks.Select(task => new LegacyHierarchyAtomicRow(
                    LegacyEntityType.Task,
                    task.LegacyTaskKey,
                    task.TargetTaskId,
                    middle.TargetMiddleId,
                    new EntityVersion(0))));
            }
        }

        // The graph is rejected when the target project differs from the graph project id, when
        // there is not exactly one project row, when any key is blank or any target id is empty,
        // when target ids or (type, key) pairs repeat, or when a non-project row lacks a parent of
        // the type one level up. Example: a task whose parent id names a major row fails, because
        // ParentType(Task) is Middle.
        if (graph.TargetProjectId != graph.ProjectId.Value
            || rows.Count == 0
            || rows.Count(x => x.EntityType == LegacyEntityType.Project) != 1
            || rows.Any(x => string.IsNullOrWhiteSpace(x.LegacyEntityKey) || x.TargetResourceId == Guid.Empty)
            || rows.GroupBy(x => x.TargetResourceId).Any(x => x.Count() != 1)
            || rows.GroupBy(x => (x.EntityType, x.LegacyEntityKey)).Any(x => x.Count() != 1)
            || rows.Where(x => x.EntityType != LegacyEntityType.Project)
                   .Any(x => !x.ParentTargetResourceId.HasValue
                        || !rows.Any(p => p.TargetResourceId == x.ParentTargetResourceId.Value && ParentType(x.EntityType) == p.EntityType)))
        {
            return Conflict("MIGRATION_HIERARCHY_ATOMIC_GRAPH_INVALID");
        }

        // Each hierarchy identity in the plan must match exactly one row by type and key, and
        // exactly one mapping. That mapping's target id must equal the row's target id. Graph rows
        // with no plan identity are not checked here.
        foreach (var identity in identities)
        {
            var sameRow = rows.Where(x => x.EntityType == identity.EntityType
                && x.LegacyEntityKey == identity.LegacyEntityKey).ToArray();
            var sameMapping = mappings.Where(x => x.Identity == identity).ToArray();
            if (sameRow.Length != 1 || sameMapping.Length != 1
                || sameMapping[0].TargetResourceId != sameRow[0].TargetResourceId)
                return Conflict("MIGRATION_HIERARCHY_ATOMIC_OVERLAP_CONFLICT");
        }

        // The base fingerprint covers the envelope's authority and evidence fields. The commit
        // fingerprint chains it with the hierarchy binding data and the rows.
        var baseFingerprint = BaseFingerprint(envelope);
        var commitFingerprint = CommitFingerprint(
            baseFingerprint,
            bundle.HierarchyPreparationOperationId,
            bundle.CombinedFingerprint,
            graph.PolicyVersion,
            graph.PolicyHash,
            graph.GraphFingerprint,
            rows);
        var payload = new LegacyHierarchyAtomicCommitPayload(bundle, rows, baseFingerprint, commitFingerprint);
        // VerifyPayload recomputes both fingerprints from the payload's own fields. This catches
        // any payload field that differs from what was hashed from the envelope, before anything
        // reaches the store.
        if (!VerifyPayload(payload))
            return Conflict("MIGRATION_HIERARCHY_ATOMIC_PAYLOAD_INVALID");

        // The key uses the execution operation id. A store outcome of Replayed is accepted below,
        // so repeating the same operation can still return ready.
        var key = new LegacyHierarchyAtomicCommitKey(envelope.TenantId, envelope.ProjectId, Command, envelope.ExecutionOperationId);
        // This is the last cancellation check that can return a plain cancel. From here on, the
        // store may already be writing.
        if (cancellationToken.IsCancellationRequested) return Cancel();
        // Any exception from the store call, including cancellation, becomes outcome-unknown,
        // because the commit may or may not have been applied.
        try
        {
            var receipt = await _store.CommitAsync(key, payload, cancellationToken).ConfigureAwait(false);
            // Store outcomes that show nothing was committed map to block, conflict or
            // unavailable, each with its own code.
            if (receipt.Outcome == LegacyHierarchyAtomicStoreOutcome.ValidationFailed)
                return Block("MIGRATION_HIERARCHY_ATOMIC_VALIDATION_FAILED");
            if (receipt.Outcome == LegacyHierarchyAtomicStoreOutcome.Conflict)
                return Conflict("MIGRATION_HIERARCHY_ATOMIC_CAS_CONFLICT");
            if (receipt.Outcome == LegacyHierarchyAtomicStoreOutcome.Unavailable)
                return Unavailable();
            // Committed and Replayed both need an exact receipt. Any other outcome, or any
            // mismatch, is reported as unknown instead of ready.
            if (receipt.Outcome is not (LegacyHierarchyAtomicStoreOutcome.Committed or LegacyHierarchyAtomicStoreOutcome.Replayed)
                || !ReceiptExact(receipt, payload))
            {
                return Unknown(payload);
            }

            // The null-forgiving reads match fields that ReceiptExact has already dereferenced, so
            // a receipt missing them would have thrown earlier, inside the try.
            return new LegacyHierarchyAtomicCommitReady(new LegacyHierarchyAtomicCommitReceipt(
                receipt.CommitId,
                receipt.CommitVersion!.Value,
                receipt.CommitFingerprint,
                envelope.ExecutionOperationId,
                receipt.NewProjectVersion!.Value,
                receipt.NewHierarchyVersion!.Value,
                receipt.NewMigrationLedgerVersion!.Value,
                receipt.ProjectRowCount,
                receipt.MajorRowCount,
                receipt.MiddleRowCount,
                receipt.TaskRowCount));
        }
        catch (OperationCanceledException) { return Unknown(payload); }
        catch (Exception) { return Unknown(payload); }
    }

    /// <summary>
    /// Maps a row type to the type its parent must have. Project and any other type map to Unknown,
    /// which no built row carries.
    /// </summary>
    private static LegacyEntityType ParentType(LegacyEntityType type) => type switch
    {
        LegacyEntityType.Major => LegacyEntityType.Project,
        LegacyEntityType.Middle => LegacyEntityType.Major,
        LegacyEntityType.Task => LegacyEntityType.Middle,
        _ => LegacyEntityType.Unknown,
    };

    /// <summary>
    /// Feeds the envelope's fields to the core hash in the same order as the payload overload. That
    /// order lets VerifyPayload reproduce the same value.
    /// </summary>
    private static string BaseFingerprint(LegacyMigrationCommitEnvelope e) => BaseFingerprintCore(
        e.TenantId, e.ProjectId, e.PreparedByUserId, e.ExecutorUserId, e.EvidenceId,
        e.EvidenceVersion, e.EvidenceFingerprint, e.SourceProjectFingerprint,
        e.VerifiedPlan.SourceManifestHash, e.VerifiedPlan.MigrationRunId,
        e.VerifiedPlan.OperationId, e.PreparationOperationId, e.ExecutionOperationId,
        e.AuthorizationEventId, e.AuthorizationEventVersion, e.AuthorizationFingerprint,
        e.TargetProjectVersion, e.TargetHierarchyVersion, e.TargetMigrationLedgerVersion,
        e.VerifiedPlan, e.VerifiedReport, e.BindingReceipt, e.ValueSetFingerprint, e.MaterializedValues);

    /// <summary>
    /// Payload counterpart of the envelope overload. For example, InventoryManifestHash stands
    /// where the envelope passes VerifiedPlan.SourceManifestHash, and BasePlanOperationId stands
    /// where it passes VerifiedPlan.OperationId.
    /// </summary>
    private static string BaseFingerprint(LegacyHierarchyAtomicCommitPayload p) => BaseFingerprintCore(
        p.TenantId, p.ProjectId, p.PreparedByUserId, p.ExecutorUserId, p.EvidenceId,
        p.EvidenceVersion, p.EvidenceFingerprint, p.SourceProjectFingerprint,
        p.InventoryManifestHash, p.MigrationRunId, p.BasePlanOperationId,
        p.BasePreparationOperationId, p.ExecutionOperationId, p.AuthorizationEventId,
        p.AuthorizationEventVersion, p.AuthorizationFingerprint, p.ExpectedProjectVersion,
        p.ExpectedHierarchyVersion, p.ExpectedMigrationLedgerVersion, p.VerifiedPlan,
        p.VerifiedReport, p.BindingReceipt, p.ValueSetFingerprint, p.MaterializedValues);

    /// <summary>
    /// Serializes an anonymous object with System.Text.Json, hashes it with SHA-256 and returns
    /// uppercase hex. Property order and names fix the JSON, so renaming or reordering a property
    /// changes every fingerprint. Materialized values keep their given order, enums are cast to
    /// int, and each value's raw canonical bytes are hashed separately instead of being embedded.
    /// </summary>
    private static string BaseFingerprintCore(TenantId tenant, ResourceId project, UserId preparedBy,
        UserId executor, ResourceId evidence, EntityVersion evidenceVersion,
        string evidenceFingerprint, string source, string manifest, string run,
        OperationId plan, OperationId preparation, OperationId execution, Guid authorizationEvent,
        EntityVersion authorizationVersion, string authorizationFingerprint,
        EntityVersion projectVersion, EntityVersion hierarchyVersion, EntityVersion ledgerVersion,
        LegacyMigrationPlan verifiedPlan, MigrationInvariantReport report,
        LegacyMigrationInventoryBoundReceipt binding, string valueSet,
        IEnumerable<LegacyMigrationMaterializedPlanValue> values)
    {
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Domain = "brilevio/legacy-hierarchy-base-authority/v1",
            Tenant = tenant.ToString(),
            Project = project.ToString(),
            PreparedBy = preparedBy.ToString(),
            Executor = executor.ToString(),
            Evidence = evidence.ToString(),
            EvidenceVersion = evidenceVersion.Value,
            EvidenceFingerprint = evidenceFingerprint,
            Source = source,
            Manifest = manifest,
            Run = run,
            Plan = plan.Value,
            Preparation = preparation.Value,
            Execution = execution.Value,
            AuthorizationEvent = authorizationEvent,
            AuthorizationVersion = authorizationVersion.Value,
            AuthorizationFingerprint = authorizationFingerprint,
            ProjectVersion = projectVersion.Value,
            HierarchyVersion = hierarchyVersion.Value,
            LedgerVersion = ledgerVersion.Value,
            VerifiedPlan = verifiedPlan,
            Report = report,
            Binding = binding,
            ValueSet = valueSet,
            Values = values.Select(x => new
            {
                RootKind = (int)x.RootKind,
                x.Pointer,
                ValueKind = (int)x.ValueKind,
                x.CanonicalValueHash,
                CanonicalUtf8Hash = Convert.ToHexString(SHA256.HashData(x.CanonicalUtf8)),
                Classification = (int)x.Classification,
                x.RegistryVersion,
                x.PlanReference,
                x.ConversionWitnessVersion,
            }).ToArray(),
        })));
    }

    /// <summary>
    /// Rows are sorted by entity type, then by legacy key with ordinal comparison, so build order
    /// does not matter. Types are written as names, ids in "D" format, and the project row's parent
    /// as null. The versioned domain tag keeps these hashes apart from base fingerprints.
    /// </summary>
    private static string CommitFingerprint(string baseAuthorityFingerprint, OperationId hierarchyPreparation,
        string combined, string policyVersion, string policyHash,
        string graphFingerprint, IEnumerable<LegacyHierarchyAtomicRow> rows)
    {
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Domain = "brilevio/legacy-hierarchy-atomic-commit/v2",
            BaseAuthority = baseAuthorityFingerprint,
            HierarchyPreparation = hierarchyPreparation.Value,
            Combined = combined,
            PolicyVersion = policyVersion,
            PolicyHash = policyHash,
            GraphFingerprint = graphFingerprint,
            Rows = rows
                .OrderBy(x => x.EntityType)
                .ThenBy(x => x.LegacyEntityKey, StringComparer.Ordinal)
                .Select(x => new
                {
                    EntityType = x.EntityType.ToString(),
                    x.LegacyEntityKey,
                    TargetResourceId = x.TargetResourceId.ToString("D"),
                    ParentTargetResourceId = x.ParentTargetResourceId?.ToString("D"),
                    EntityVersion = x.EntityVersion.Value,
                }),
        })));
    }

    /// <summary>
    /// Returns false on any null collection or on any fingerprint mismatch. It then requires a
    /// Verified plan, a report that can commit, equal identity and mapping counts across the whole
    /// plan, source entry and materialized value counts equal to the binding receipt total, and the
    /// plan's manifest hash, run id and operation id equal to the payload's.
    /// </summary>
    internal static bool VerifyPayload(LegacyHierarchyAtomicCommitPayload p)
    {
        if (p is null || p.Rows is null || p.VerifiedPlan.Identities is null || p.VerifiedPlan.Entries is null
            || p.VerifiedPlan.IdMappings is null || p.VerifiedReport.Collections is null || p.MaterializedValues is null
            || p.BindingReceipt is null) return false;

        if (p.BaseAuthorityFingerprint != BaseFingerprint(p)
            || p.CommitFingerprint != CommitFingerprint(
                p.BaseAuthorityFingerprint,
                p.HierarchyPreparationOperationId,
                p.CombinedBindingFingerprint,
                p.PolicyVersion,
                p.PolicyHash,
                p.GraphFingerprint,
                p.Rows))
        {
            return false;
        }

        return p.VerifiedPlan.State == MigrationPlanState.Verified
            && p.VerifiedReport.CanCommit
            && p.VerifiedPlan.Identities.Count == p.VerifiedPlan.IdMappings.Count
            && p.VerifiedReport.SourceEntryCount == p.BindingReceipt.TotalCount
            && p.MaterializedValues.Count == p.BindingReceipt.TotalCount
            && p.VerifiedPlan.SourceManifestHash == p.InventoryManifestHash
            && p.VerifiedPlan.MigrationRunId == p.MigrationRunId
            && p.VerifiedPlan.OperationId == p.BasePlanOperationId;
    }

    /// <summary>
    /// Requires a non-empty commit id, a positive commit version, and the same tenant, project,
    /// operation and fingerprint as the payload. Row counts per type must match, and each version
    /// must move from the expected value by exactly one. For example, expected project version 7
    /// requires previous 7 and new 8. Exactly one audit event and one outbox event must be
    /// reported.
    /// </summary>
    private static bool ReceiptExact(LegacyHierarchyAtomicStoreReceipt r, LegacyHierarchyAtomicCommitPayload p)
        => r.CommitId != Guid.Empty
            && r.CommitVersion!.Value > 0
            && r.TenantId == p.TenantId
            && r.ProjectId == p.ProjectId
            && r.ExecutionOperationId == p.ExecutionOperationId
            && r.CommitFingerprint == p.CommitFingerprint
            && r.ProjectRowCount == p.Rows.Count(x => x.EntityType == LegacyEntityType.Project)
            && r.MajorRowCount == p.Rows.Count(x => x.EntityType == LegacyEntityType.Major)
            && r.MiddleRowCount == p.Rows.Count(x => x.EntityType == LegacyEntityType.Middle)
            && r.TaskRowCount == p.Rows.Count(x => x.EntityType == LegacyEntityType.Task)
            && r.PreviousProjectVersion == p.ExpectedProjectVersion
            && r.NewProjectVersion.Value == p.ExpectedProjectVersion.Value + 1
            && r.PreviousHierarchyVersion == p.ExpectedHierarchyVersion
            && r.NewHierarchyVersion.Value == p.ExpectedHierarchyVersion.Value + 1
            && r.PreviousMigrationLedgerVersion == p.ExpectedMigrationLedgerVersion
            && r.NewMigrationLedgerVersion.Value == p.ExpectedMigrationLedgerVersion.Value + 1
            && r.AuditEventCount == 1
            && r.OutboxEventCount == 1;

    /// <summary>
    /// Blocked and conflict results take a caller-given code with a fixed message per kind.
    /// Unavailable and cancelled use fixed codes.
    /// </summary>
    private static LegacyHierarchyAtomicCommitBlocked Block(string c) => new(c, "階層をcommitできません。");
    private static LegacyHierarchyAtomicCommitConflict Conflict(string c) => new(c, "階層commit authorityが競合しました。");
    private static LegacyHierarchyAtomicCommitUnavailable Unavailable() => new("MIGRATION_HIERARCHY_ATOMIC_UNAVAILABLE", "階層commit storeを利用できません。");
    /// <summary>
    /// The token carries identifiers, fingerprints, expected versions, per-type row counts and the
    /// materialized value count. This lets the result be reconciled later under the same operation
    /// id.
    /// </summary>
    private static LegacyHierarchyAtomicCommitOutcomeUnknown Unknown(LegacyHierarchyAtomicCommitPayload p) => new(
        "MIGRATION_HIERARCHY_ATOMIC_OUTCOME_UNKNOWN",
        "階層commit結果を照合できません。同じ操作IDで管理照合が必要です。",
        new LegacyHierarchyAtomicOutcomeUnknownToken(
            p.TenantId, p.ProjectId, p.ExecutorUserId, p.ExecutionOperationId, p.EvidenceId,
            p.EvidenceVersion, p.MigrationRunId, p.CommitFingerprint, p.BaseAuthorityFingerprint,
            p.CombinedBindingFingerprint, p.PolicyVersion, p.PolicyHash, p.GraphFingerprint,
            p.ExpectedProjectVersion, p.ExpectedHierarchyVersion, p.ExpectedMigrationLedgerVersion,
            p.Rows.Count(x => x.EntityType == LegacyEntityType.Project),
            p.Rows.Count(x => x.EntityType == LegacyEntityType.Major),
            p.Rows.Count(x => x.EntityType == LegacyEntityType.Middle),
            p.Rows.Count(x => x.EntityType == LegacyEntityType.Task),
            p.MaterializedValues.Count));
    /// <summary>
    /// Used both before binding and just before the store call, and whenever the binder itself
    /// reports cancellation.
    /// </summary>
    private static LegacyHierarchyAtomicCommitCancelled Cancel() => new("MIGRATION_HIERARCHY_ATOMIC_CANCELLED", "階層commitを取り消しました。");
}
