/*
 * Binds a prepared legacy hierarchy graph to a migration commit envelope and returns a bundle and
 * receipt only when both describe the same project, policy and identity mappings. BindAsync checks
 * input and scope, snapshots the board and settings bytes, builds a source envelope, prepares the
 * hierarchy graph from it, then awaits commit preparation on the same snapshot. It cross-checks
 * the two results, flattens the graph into entity, key and target rows, and matches those rows
 * against the plan's hierarchy identities and mappings. Failures come back as result objects
 * carrying a code rather than as exceptions.
 */
namespace ProgressBoard.Application.Migration;
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

public sealed class LegacyHierarchyCommitBindingService
{
    private readonly LegacyMigrationCommitEnvelopeService _commit;
    private readonly LegacyHierarchyMappingPreparationService _hierarchy;

    public LegacyHierarchyCommitBindingService(
        LegacyMigrationCommitEnvelopeService commit,
        LegacyHierarchyMappingPreparationService hierarchy)
    {
        // Unlike BindAsync, which reports problems through result objects, the constructor throws
        // on missing dependencies.
        _commit = commit ?? throw new ArgumentNullException(nameof(commit));
        _hierarchy = hierarchy ?? throw new ArgumentNullException(nameof(hierarchy));
    }

    public async Task<LegacyHierarchyCommitBindingResult> BindAsync(
        LegacyHierarchyCommitBindingRequest request, CancellationToken cancellationToken)
    {
        // Checking cancellation first means no snapshot, hashing or preparation work starts for a
        // request that is already cancelled.
        if (cancellationToken.IsCancellationRequested)
            return Cancel();
        if (request is null || request.GateRequest is null || request.Policy is null ||
            !request.HierarchyPreparationOperationId.IsValid)
            return Block("MIGRATION_HIERARCHY_BIND_INPUT_REQUIRED");
        // The session tenant must equal the project scope tenant, so a usable session cannot reach
        // a project in another tenant.
        if (request.GateRequest.Session is null || !request.GateRequest.Session.IsUsable ||
            !request.GateRequest.ProjectScope.IsComplete ||
            request.GateRequest.Session.Tenant != request.GateRequest.ProjectScope.Tenant)
            return Block("MIGRATION_HIERARCHY_BIND_SCOPE_INVALID");
        if (request.GateRequest.BoardJson is null || request.GateRequest.SettingsJson is null)
            return Block("MIGRATION_HIERARCHY_BIND_INPUT_REQUIRED");

        // ToArray produces fresh arrays, and the request is rebuilt around them so that the source
        // envelope and the commit service read the same bytes.
        var firstBytes = request.GateRequest.BoardJson.ToArray();
        var secondBytes = request.GateRequest.SettingsJson.ToArray();
        var snapshotRequest = request.GateRequest with
        {
            BoardJson = firstBytes,
            SettingsJson = secondBytes,
        };
        var source = new LegacyProjectSourceEnvelope().Create(
            firstBytes, secondBytes,
            snapshotRequest.Session.Tenant, snapshotRequest.ProjectScope.Project,
            cancellationToken);
        if (source is LegacyProjectSourceEnvelopeCancelled)
            return Cancel();
        // Any source result that is neither cancelled nor ready, including result kinds added
        // later, is reported as a conflict.
        if (source is not LegacyProjectSourceEnvelopeReady envelope)
            return Conflict("MIGRATION_HIERARCHY_BIND_SOURCE_INVALID");
        var hierarchy = _hierarchy.Prepare(new LegacyHierarchyMappingPreparationRequest(
            envelope, request.Policy, request.HierarchyPreparationOperationId), cancellationToken);
        if (hierarchy is LegacyHierarchyMappingPreparationCancelled)
            return Cancel();
        if (hierarchy is not LegacyHierarchyMappingPreparationReady hierarchyReady)
            return Conflict("MIGRATION_HIERARCHY_BIND_GRAPH_NOT_READY");
        // Cancellation is checked again because hierarchy preparation may have taken time before
        // the awaited commit call.
        if (cancellationToken.IsCancellationRequested)
            return Cancel();
        LegacyMigrationCommitEnvelopeResult result;
        try
        {
            // An OperationCanceledException maps to Cancel; any other exception maps to
            // Unavailable, so nothing thrown here reaches the caller.
            result = await _commit.PrepareAsync(snapshotRequest, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Cancel();
        }
        catch (Exception)
        {
            return Unavailable();
        }
        if (result is LegacyMigrationCommitEnvelopeCancelled)
            return Cancel();
        if (result is LegacyMigrationCommitEnvelopeBlocked blocked)
            return Block(blocked.Code);
        if (result is LegacyMigrationCommitEnvelopeConflict conflict)
            return Conflict(conflict.Code);
        if (result is LegacyMigrationCommitEnvelopeUnavailable)
            return Unavailable();
        // A commit result kind not matched above falls through to a block instead of being treated
        // as ready.
        if (result is not LegacyMigrationCommitEnvelopeReady ready)
            return Block("MIGRATION_HIERARCHY_BIND_COMMIT_NOT_READY");
        var envelopeValue = ready.Envelope;
        var graph = hierarchyReady.Graph;
        var policy = request.Policy;
        // Commit envelope, graph and policy must agree on tenant, project, source fingerprint and
        // policy version and hash. The plan's manifest hash must equal the hash of the envelope
        // built here. The graph's target project id must also equal its own project id value.
        if (envelopeValue.TenantId != graph.TenantId ||
            envelopeValue.ProjectId != graph.ProjectId ||
            envelopeValue.SourceProjectFingerprint != graph.SourceProjectFingerprint ||
            envelopeValue.VerifiedPlan.SourceManifestHash != envelope.InventoryManifestHash ||
            policy.TenantId != graph.TenantId || policy.ProjectId != graph.ProjectId ||
            policy.SourceProjectFingerprint != graph.SourceProjectFingerprint ||
            policy.PolicyVersion != graph.PolicyVersion || policy.PolicyHash != graph.PolicyHash ||
            graph.TargetProjectId != graph.ProjectId.Value)
            return Conflict("MIGRATION_HIERARCHY_BIND_SCOPE_CONFLICT");
        // The rows follow graph order: the project row first, then each major followed by its
        // middles, and each middle followed by its tasks.
        var items = new List<(LegacyEntityType Entity, string Key, Guid Target)>
        {
            (LegacyEntityType.Project, policy.ProjectLegacyKey, graph.TargetProjectId),
        };
        foreach (var major in graph.Majors)
        {
            items.Add((LegacyEntityType.Major, major.LegacyMajorKey, major.TargetMajorId));
            foreach (var middle in major.Middles)
            {
                items.Add((LegacyEntityType.Middle,
                    middle.LegacyMiddleKey, middle.TargetMiddleId));
                items.AddRange(middle.Tasks.Select(task => (LegacyEntityType.Task,
                    task.LegacyTaskKey, task.TargetTaskId)));
            }
        }

        // Rows are rejected when a key is blank or a target is Guid.Empty, when an entity and key
        // pair repeats, or when one key is used by two entity types under ordinal comparison. For
        // example, a Major keyed "A" and a Task keyed "A" conflict. Two rows that share a target
        // are rejected as well.
        if (items.Any(x => string.IsNullOrWhiteSpace(x.Key) || x.Target == Guid.Empty) ||
            items.GroupBy(x => (x.Entity, x.Key)).Any(x => x.Count() != 1) ||
            items.GroupBy(x => x.Key, StringComparer.Ordinal)
                .Any(x => x.Select(y => y.Entity).Distinct().Count() != 1) ||
            items.GroupBy(x => x.Target).Any(x => x.Count() != 1))
            return Conflict("MIGRATION_HIERARCHY_BIND_GRAPH_COLLISION");
        var hierarchyTypes = new[]
        {
            LegacyEntityType.Project, LegacyEntityType.Major, LegacyEntityType.Middle, LegacyEntityType.Task,
        };
        var identities = envelopeValue.VerifiedPlan.Identities
            .Where(x => hierarchyTypes.Contains(x.EntityType)).ToArray();
        var mappings = envelopeValue.VerifiedPlan.IdMappings
            .Where(x => hierarchyTypes.Contains(x.Identity.EntityType)).ToArray();
        // Among hierarchy types, each plan identity and each mapping must be unique by entity type
        // and key, and both lists must have the same length.
        if (identities.GroupBy(x => (x.EntityType, x.LegacyEntityKey)).Any(x => x.Count() != 1) ||
            mappings.GroupBy(x => (x.Identity.EntityType, x.Identity.LegacyEntityKey)).Any(x => x.Count() != 1) ||
            mappings.Length != identities.Length)
            return Conflict("MIGRATION_HIERARCHY_BIND_IDENTITY_COUNT_CONFLICT");
        // Each identity needs exactly one graph row and one equal mapping, and the mapping's
        // target must match that row's target. Graph rows without a plan identity are allowed, so
        // items.Count can exceed identities.Length.
        foreach (var identity in identities)
        {
            var corresponding = items.Where(x =>
                x.Entity == identity.EntityType && x.Key == identity.LegacyEntityKey).ToArray();
            var mapping = mappings.Where(x => x.Identity == identity).ToArray();
            if (corresponding.Length != 1 || mapping.Length != 1 ||
                mapping[0].TargetResourceId != corresponding[0].Target)
                return Conflict("MIGRATION_HIERARCHY_BIND_IDENTITY_CONFLICT");
        }

        // A target already used for a non-hierarchy entity in the plan must not also be assigned
        // to a hierarchy row.
        var graphTargets = items.Select(x => x.Target).ToHashSet();
        if (envelopeValue.VerifiedPlan.IdMappings.Where(x => !hierarchyTypes.Contains(x.Identity.EntityType))
            .Any(x => graphTargets.Contains(x.TargetResourceId)))
            return Conflict("MIGRATION_HIERARCHY_BIND_NON_HIERARCHY_COLLISION");
        var fingerprint = Fingerprint(envelopeValue, graph,
            request.HierarchyPreparationOperationId, items, identities.Length);
        // The graph's lists are rebuilt as new read-only arrays of record copies, so the bundle
        // does not share the graph's own arrays.
        var bindingGraph = graph with
        {
            Majors = Array.AsReadOnly(graph.Majors.Select(m => m with
            {
                Middles = Array.AsReadOnly(m.Middles.Select(s => s with
                {
                    Tasks = Array.AsReadOnly(s.Tasks.Select(t => t with { }).ToArray()),
                }).ToArray()),
            }).ToArray()),
            Quarantined = Array.AsReadOnly(graph.Quarantined.Select(x => x with { }).ToArray()),
        };
        // The receipt records both counts: all graph rows, and the rows that overlap plan
        // identities.
        return new LegacyHierarchyCommitBindingReady(
            new LegacyHierarchyCommitBundle(
                envelopeValue, bindingGraph, request.HierarchyPreparationOperationId, fingerprint),
            new LegacyHierarchyCommitBindingReceipt(
                envelopeValue.VerifiedPlan.MigrationRunId, graph.GraphFingerprint, fingerprint,
                items.Count, identities.Length,
                envelopeValue.TargetProjectVersion.Value,
                envelopeValue.TargetHierarchyVersion.Value,
                envelopeValue.TargetMigrationLedgerVersion.Value,
                envelopeValue.VerifiedPlan.OperationId, hierarchyReady.Receipt.PlanOperationId,
                request.HierarchyPreparationOperationId, graph.PolicyHash,
                envelopeValue.ExecutionOperationId));
    }

    /// <summary>
    /// Builds a SHA-256 hash, as uppercase hex, of a JSON object that holds the scope, operation
    /// ids, policy, graph fingerprint, counts and target versions. The rows are sorted by entity
    /// enum value and then by ordinal key, so the same set of rows gives the same hash in any
    /// traversal order. Renaming a property changes its JSON name and therefore the hash.
    /// </summary>
    private static string Fingerprint(
        LegacyMigrationCommitEnvelope e,
        LegacyHierarchyGraph g,
        OperationId op,
        IReadOnlyCollection<(LegacyEntityType Entity, string Key, Guid Target)> items,
        int baseOverlapCount) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            predicate = "nws/legacy-hierarchy-commit-binding/v1",
            tenant = e.TenantId.ToString(),
            project = e.ProjectId.ToString(),
            e.SourceProjectFingerprint,
            e.VerifiedPlan.SourceManifestHash,
            e.VerifiedPlan.MigrationRunId,
            planOp = e.VerifiedPlan.OperationId.Value,
            prepOp = e.PreparationOperationId.Value,
            execOp = e.ExecutionOperationId.Value,
            hierOp = op.Value,
            g.PolicyVersion,
            g.PolicyHash,
            g.GraphFingerprint,
            count = items.Count,
            baseOverlapCount,
            projectVersion = e.TargetProjectVersion.Value,
            hierarchyVersion = e.TargetHierarchyVersion.Value,
            ledgerVersion = e.TargetMigrationLedgerVersion.Value,
            rows = items.OrderBy(x => x.Entity).ThenBy(x => x.Key, StringComparer.Ordinal)
                .Select(x => new { kind = x.Entity.ToString(), key = x.Key, target = x.Target.ToString("D") }),
        })));

    /// <summary>
    /// Block and Conflict carry the caller's code with a fixed message for that outcome.
    /// </summary>
    private static LegacyHierarchyCommitBindingBlocked Block(string code)
        => new(code, "階層commit結合を準備できません。");

    private static LegacyHierarchyCommitBindingConflict Conflict(string code)
        => new(code, "階層commit authorityが一致しません。");

    /// <summary>
    /// Unavailable and Cancel each use one fixed code and message.
    /// </summary>
    private static LegacyHierarchyCommitBindingUnavailable Unavailable()
        => new("MIGRATION_HIERARCHY_BIND_UNAVAILABLE", "階層commit authorityを確認できません。");

    private static LegacyHierarchyCommitBindingCancelled Cancel()
        => new("MIGRATION_HIERARCHY_BIND_CANCELLED", "階層commit結合を取り消しました。");
}
