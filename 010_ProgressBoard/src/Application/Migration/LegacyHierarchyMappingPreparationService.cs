/*
 * Prepares the stable-ID mapping for a legacy project hierarchy and returns either a ready graph
 * with a receipt, a conflict code or a cancellation. Prepare first checks that the policy matches
 * the source envelope and its own recomputed fingerprint. It then builds a synthetic snapshot of
 * expected identities and runs a migration planner whose allocator pins the project identity to
 * the requested project ID. After checking the plan's shape, it derives the quarantine list from
 * the inventory and hands everything to the hierarchy policy service. Every exception is turned
 * into a result, so callers never see a throw.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public sealed class LegacyHierarchyMappingPreparationService
{
    private readonly ILegacyMigrationPlanStore _store;
    private readonly ILegacyTargetIdAllocator _allocator;
    private readonly LegacyHierarchyMappingPolicyService _hierarchy;

    public LegacyHierarchyMappingPreparationService(
        ILegacyMigrationPlanStore store,
        ILegacyTargetIdAllocator allocator,
        LegacyHierarchyMappingPolicyService? hierarchy = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _allocator = allocator ?? throw new ArgumentNullException(nameof(allocator));
        // When no hierarchy service is supplied, a default instance is used.
        _hierarchy = hierarchy ?? new();
    }

    public LegacyHierarchyMappingPreparationResult Prepare(
        LegacyHierarchyMappingPreparationRequest request,
        CancellationToken cancellationToken)
    {
        // Returns before any validation or planning starts if cancellation was already requested.
        if (cancellationToken.IsCancellationRequested) return Cancel();
        try
        {
            if (request is null || request.Envelope is null || request.Policy is null ||
                request.PreparationOperationId is not { IsValid: true })
                return Conflict("MIGRATION_HIERARCHY_PREPARATION_INPUT_INVALID");
            var source = request.Envelope;
            var policy = request.Policy;
            // The stored PolicyHash is recomputed from the policy's own fields, so any field
            // changed after hashing makes the comparison fail.
            if (policy.TenantId != source.TenantId ||
                policy.ProjectId != source.ProjectId ||
                policy.SourceProjectFingerprint != source.SourceProjectFingerprint ||
                policy.PolicyHash != LegacyHierarchyMappingPolicyService.PolicyFingerprint(
                    policy.SchemaVersion, policy.PolicyVersion, policy.TenantId, policy.ProjectId,
                    policy.SourceProjectFingerprint, policy.ProjectLegacyKey,
                    policy.Majors, policy.Steps, policy.Tasks))
                return Conflict("MIGRATION_HIERARCHY_PREPARATION_POLICY_CONFLICT");
            // Hashes the JSON of an anonymous object, so changing its properties or their order
            // changes the hash; the planner's SourceManifestHash is later compared against this
            // value.
            var plannedManifest = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    Schema = "brilevio/legacy-hierarchy-plan-source/v1",
                    TenantId = source.TenantId.ToString(),
                    ProjectId = source.ProjectId.ToString(),
                    source.SourceProjectFingerprint,
                    source.InventoryManifestHash,
                    policy.PolicyVersion,
                    policy.PolicyHash
                })));
            // Lists one Project key followed by every Major, Step (typed Middle) and Task key,
            // treating null lists as empty; every identity uses entity version 0.
            var expectedKeys = new[]
            {
                (LegacyEntityType.Project, policy.ProjectLegacyKey)
            }.Concat((policy.Majors ?? Array.Empty<LegacyHierarchyMajorDefinition>()).Select(x => (LegacyEntityType.Major, x.LegacyMajorKey)))
             .Concat((policy.Steps ?? Array.Empty<LegacyHierarchyStepDefinition>()).Select(x => (LegacyEntityType.Middle, x.LegacyMiddleKey)))
             .Concat((policy.Tasks ?? Array.Empty<LegacyHierarchyTaskDefinition>()).Select(x => (LegacyEntityType.Task, x.LegacyTaskKey)))
             .Select(x => new LegacyEntityIdentity(
                source.TenantId.ToString(), source.SourceProjectFingerprint, x.Item1, x.Item2, new(0)))
             .ToArray();
            // Rejects blank keys and any duplicated (type, key) pair; for example Major "A" plus
            // Task "A" passes, but two Majors "A" fail.
            if (expectedKeys.Any(x => string.IsNullOrWhiteSpace(x.LegacyEntityKey)) ||
                expectedKeys.GroupBy(x => (x.EntityType, x.LegacyEntityKey)).Any(g => g.Count() != 1))
                return Conflict("MIGRATION_HIERARCHY_PREPARATION_IDENTITY_INVALID");
            // Each expected identity becomes a Mapped entry whose value hash is the policy hash.
            var entries = expectedKeys.Select(x => new LegacySourceEntry(
                "HierarchyPolicy", x.LegacyEntityKey, LegacyPropertyKind.Unknown, policy.PolicyHash,
                x, LegacyEntryDisposition.Mapped, null)).ToArray();
            var snapshot = new LegacyProjectSnapshot(
                source.TenantId.ToString(), source.SourceProjectFingerprint, plannedManifest,
                Array.AsReadOnly(entries));
            // Runs the asynchronous planner synchronously; the wrapping allocator fixes the
            // project's target ID and delegates other types.
            var result = new LegacyProjectMigrationPlanner(_store,
                new ProjectAuthorityAllocator(source.ProjectId, policy.ProjectLegacyKey, _allocator))
                .CreatePlanAsync(snapshot, cancellationToken).GetAwaiter().GetResult();
            // With 1 project, 2 majors, 3 steps and 4 tasks, the plan must hold exactly 10
            // identities and 10 mappings, all at version 0 with non-empty target IDs.
            if (result.State != MigrationPlanState.Draft || result.SourceManifestHash != plannedManifest ||
                result.OperationId is not { IsValid: true } ||
                result.Identities.Count != expectedKeys.Length || result.IdMappings.Count != expectedKeys.Length ||
                result.Identities.Any(x => x.EntityVersion.Value != 0) ||
                result.IdMappings.Any(x => x.EntityVersion.Value != 0 || x.TargetResourceId == Guid.Empty))
                return Conflict("MIGRATION_HIERARCHY_PREPARATION_PLAN_INVALID");
            var project = result.IdMappings.Where(x => x.Identity.EntityType == LegacyEntityType.Project
                && x.Identity.LegacyEntityKey == policy.ProjectLegacyKey).ToArray();
            // Re-checks the planner's output: exactly one project mapping, and it must carry the
            // requested project ID.
            if (project.Length != 1 || project[0].TargetResourceId != source.ProjectId.Value)
                return Conflict("MIGRATION_HIERARCHY_PREPARATION_PROJECT_ID_CONFLICT");
            if (cancellationToken.IsCancellationRequested) return Cancel();
            // Quarantines entries with Unknown classification, plus board-data entries under the
            // shared prefix that lie outside this project's pointer. Appending "/" keeps pointer
            // "/x/1" from matching "/x/10/…". Ordinal ordering by root kind and then pointer keeps
            // the list deterministic.
            var quarantine = source.Inventory.Entries
                .Where(x => x.Classification == LegacyTokenClassification.Unknown ||
                    (x.RootKind == LegacySourceRootKind.BoardData &&
                     x.Pointer.StartsWith("/プロジェクト/", StringComparison.Ordinal) &&
                     !x.Pointer.StartsWith(source.ProjectPointer + "/", StringComparison.Ordinal)))
                .OrderBy(x => x.RootKind).ThenBy(x => x.Pointer, StringComparer.Ordinal)
                .Select(x => new LegacyHierarchyQuarantineWitness(
                    x.RootKind, x.Pointer, x.CanonicalValueHash, "EXPLICIT-SOURCE-QUARANTINE"))
                .ToArray();
            var hierarchy = _hierarchy.Build(new LegacyHierarchyMappingRequest(
                source, source.Inventory, policy,
                Array.AsReadOnly(result.IdMappings.ToArray()),
                Array.AsReadOnly(quarantine)), cancellationToken);
            // A cancelled build maps to Cancel; any other non-ready outcome is reported as a graph
            // rejection.
            if (hierarchy is LegacyHierarchyMappingCancelled) return Cancel();
            if (hierarchy is not LegacyHierarchyMappingReady ready) return Conflict("MIGRATION_HIERARCHY_PREPARATION_GRAPH_REJECTED");
            var graph = ready.Graph;
            // The counts are majors, total middles across majors and total tasks across all
            // middles.
            var receipt = new LegacyHierarchyMappingPreparationReceipt(
                result.MigrationRunId, result.OperationId,
                request.PreparationOperationId, policy.PolicyVersion, policy.PolicyHash,
                graph.GraphFingerprint, graph.Majors.Count,
                graph.Majors.Sum(x => x.Middles.Count),
                graph.Majors.Sum(x => x.Middles.Sum(y => y.Tasks.Count)));
            return new LegacyHierarchyMappingPreparationReady(Clone(graph), receipt);
        }
        catch (OperationCanceledException) { return Cancel(); }
        catch (Exception) { return Conflict("MIGRATION_HIERARCHY_PREPARATION_AUTHORITY_UNAVAILABLE"); }
    }

    /// <summary>
    /// Rebuilds each level with `with` and new read-only arrays, so the returned graph does not
    /// share list instances with the builder's graph.
    /// </summary>
    private static LegacyHierarchyGraph Clone(LegacyHierarchyGraph g) => g with
    {
        Majors = Array.AsReadOnly(g.Majors.Select(m => m with
        {
            Middles = Array.AsReadOnly(m.Middles.Select(s => s with
            {
                Tasks = Array.AsReadOnly(s.Tasks.Select(t => t with { }).ToArray())
            }).ToArray())
        }).ToArray()),
        Quarantined = Array.AsReadOnly(g.Quarantined.Select(x => x with { }).ToArray())
    };

    private static LegacyHierarchyMappingPreparationConflict Conflict(string code) =>
        new(code, "旧階層のstable ID authorityを安全に準備できません。");
    private static LegacyHierarchyMappingPreparationCancelled Cancel() =>
        new("MIGRATION_HIERARCHY_PREPARATION_CANCELLED", "旧階層mapping準備を取り消しました。");

    /// <summary>
    /// Gives a project identity the requested project ID only when its key matches the policy's
    /// project key and throws otherwise; other entity types go to the wrapped allocator.
    /// </summary>
    private sealed class ProjectAuthorityAllocator : ILegacyTargetIdAllocator
    {
        public ProjectAuthorityAllocator(ResourceId projectId, string projectLegacyKey, ILegacyTargetIdAllocator next)
        { _project = projectId; _key = projectLegacyKey; _next = next; }
        public Guid Allocate(LegacyEntityIdentity identity) =>
            identity.EntityType == LegacyEntityType.Project
                ? identity.LegacyEntityKey == _key ? _project.Value
                    : throw new InvalidOperationException("project identity authority mismatch")
                : _next.Allocate(identity);
        private readonly ResourceId _project; private readonly string _key; private readonly ILegacyTargetIdAllocator _next;
    }
}
