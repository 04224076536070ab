/*
 * Validates a legacy project's hierarchy mapping policy against its source envelope, inventory,
 * stable identity mappings and quarantine witnesses, and builds a hashed project–major–middle–task
 * graph when every check passes. Build runs a fixed series of checks, and the first failure
 * returns a rejection with its own code. Any exception thrown along the way becomes a generic
 * validation-failed rejection. The finished graph and the policy both get SHA-256 fingerprints of
 * their JSON form, with lists sorted by ordinal key so the input order does not change the hash.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Migration;
using System.Security.Cryptography;
using System.Text.Json;

namespace ProgressBoard.Application.Migration;

public sealed class LegacyHierarchyMappingPolicyService
{
    public LegacyHierarchyMappingResult Build(
        LegacyHierarchyMappingRequest request, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here, before any validation starts.
        if (cancellationToken.IsCancellationRequested) return Cancel();
        try
        {
            if (request is null || request.Envelope is null || request.Inventory is null
                || request.Policy is null || request.StableMappings is null
                || request.QuarantineWitnesses is null) return Reject("MIGRATION_HIERARCHY_INPUT_REQUIRED");
            var e = request.Envelope;
            var inv = request.Inventory;
            var p = request.Policy;
            // The policy must target the envelope's tenant, project and source fingerprint. The
            // inventory must be complete, carry the manifest hash the envelope records, and hold
            // the same entries as the envelope's inventory, compared in order.
            if (e.TenantId.IsNone || e.ProjectId.IsNone || p.TenantId != e.TenantId
                || p.ProjectId != e.ProjectId || p.SourceProjectFingerprint != e.SourceProjectFingerprint
                || inv.ManifestHash != e.InventoryManifestHash || !inv.IsCompleteInventory
                || !inv.Entries.SequenceEqual(e.Inventory.Entries))
                return Reject("MIGRATION_HIERARCHY_SCOPE_CONFLICT");
            // PolicyHash must be 64 uppercase hex characters and equal the fingerprint recomputed
            // from the policy's own fields, so any edit to keys or lists after hashing is
            // rejected.
            if (p.SchemaVersion != "brilevio/legacy-hierarchy-policy/v1"
                || string.IsNullOrWhiteSpace(p.PolicyVersion) || !Canonical(p.PolicyHash)
                || p.PolicyHash != PolicyFingerprint(p.SchemaVersion, p.PolicyVersion, p.TenantId,
                p.ProjectId, p.SourceProjectFingerprint, p.ProjectLegacyKey, p.Majors, p.Steps, p.Tasks))
                return Reject("MIGRATION_HIERARCHY_POLICY_INVALID");
            // Steps are grouped by parent major key. A single major with one more step than
            // MiddleLimitPerMajor is enough to reject.
            if (string.IsNullOrWhiteSpace(p.ProjectLegacyKey) || p.Majors is null || p.Steps is null
                || p.Tasks is null || p.Majors.Count > ProgressBoard.Domain.Master.HierarchyLimitPolicy.MajorLimitPerProject
                || p.Steps.GroupBy(x => x.ParentMajorKey, StringComparer.Ordinal)
                    .Any(g => g.Count() > ProgressBoard.Domain.Master.HierarchyLimitPolicy.MiddleLimitPerMajor))
                return Reject("MIGRATION_HIERARCHY_LIMIT_OR_EMPTY");
            var project = e.MaterializeDetachedProject();
            if (project.ProjectId != e.ProjectId.Value) return Reject("MIGRATION_HIERARCHY_SOURCE_PROJECT_MISMATCH");
            // A null task list is treated as an empty project.
            var tasks = (project.Tasks ?? new List<TaskData>()).ToArray();
            if (tasks.Any(x => x is null || string.IsNullOrWhiteSpace(x.Id))
                || tasks.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != tasks.Length)
                return Reject("MIGRATION_HIERARCHY_SOURCE_TASK_ID_INVALID");
            // Middle keys are collected from the step id list, the keys of each per-step
            // dictionary and every task's StepId, with blanks dropped. A step that appears only
            // as, say, a StepOwners key must still appear in the policy.
            var sourceMiddles = (project.ProgressStepIds ?? new List<string>()).Concat((project.Progress ?? new())
                .Keys).Concat((project.ProgressNotes ?? new()).Keys).Concat((project.StepRanks ?? new()).Keys)
                .Concat((project.StepOwners ?? new()).Keys).Concat((project.StepStarts ?? new()).Keys)
                .Concat((project.StepDues ?? new()).Keys).Concat(tasks.Select(x => x.StepId))
                .Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.Ordinal);
            var policyMiddles = p.Steps.Select(x => x.LegacyMiddleKey).ToHashSet(StringComparer.Ordinal);
            // This is a set comparison, so duplicate policy middle keys are not caught here. The
            // duplicate-key check further down catches them.
            if (!sourceMiddles.SetEquals(policyMiddles))
                return Reject("MIGRATION_HIERARCHY_MIDDLE_SET_MISMATCH");
            if (tasks.Any(x => string.IsNullOrWhiteSpace(x.StepId)) || p.Tasks.Count != tasks.Length)
                return Reject("MIGRATION_HIERARCHY_TASK_SET_MISMATCH");
            // The count match above and this exact-one match per source task leave exactly one
            // policy row per source task. For example, the task at index 2 with Id "T9" and StepId
            // "S1" needs one row with key "T9", parent "S1" and a pointer ending in "/2/ID".
            for (var i = 0; i < tasks.Length; i++)
            {
                var task = tasks[i];
                var pointer = $"{e.ProjectPointer}/残件/{i}/ID";
                if (p.Tasks.Count(x => x.LegacyTaskKey == task.Id && x.ParentMiddleKey == task.StepId && x.SourceIdPointer == pointer) != 1)
                    return Reject("MIGRATION_HIERARCHY_TASK_SOURCE_MISMATCH");
            }
            // Keys from all four levels go into one list, so a major and a task may not share a
            // key either.
            var keyRows = new List<string> { p.ProjectLegacyKey };
            keyRows.AddRange(p.Majors.Select(x => x.LegacyMajorKey));
            keyRows.AddRange(p.Steps.Select(x => x.LegacyMiddleKey));
            keyRows.AddRange(p.Tasks.Select(x => x.LegacyTaskKey));
            var keys2 = keyRows.ToArray();
            if (keys2.Any(string.IsNullOrWhiteSpace) || keys2.Distinct(StringComparer.Ordinal).Count() != keys2.Length)
                return Reject("MIGRATION_HIERARCHY_DUPLICATE_KEY");
            var majorKeys = p.Majors.Select(x => x.LegacyMajorKey).ToHashSet(StringComparer.Ordinal);
            var middleKeys = p.Steps.Select(x => x.LegacyMiddleKey).ToHashSet(StringComparer.Ordinal);
            if (p.Steps.Any(x => !majorKeys.Contains(x.ParentMajorKey)) || p.Tasks.Any(x => !middleKeys.Contains(x.ParentMiddleKey)))
                return Reject("MIGRATION_HIERARCHY_ORPHAN");
            // Inventory task-ID tokens are the board-data entries under this project's task
            // segment whose pointer ends in "/ID". Their sorted pointers must equal the policy's
            // sorted, distinct SourceIdPointers.
            var prefix = e.ProjectPointer + "/残件/";
            var taskTokens = inv.Entries.Where(x => x.RootKind == LegacySourceRootKind.BoardData
                && x.Pointer.StartsWith(prefix, StringComparison.Ordinal) && x.Pointer.EndsWith("/ID", StringComparison.Ordinal)).ToArray();
            if (taskTokens.Select(x => x.Pointer).Distinct(StringComparer.Ordinal).Count() != taskTokens.Length
                || p.Tasks.Select(x => x.SourceIdPointer).Distinct(StringComparer.Ordinal).Count() != p.Tasks.Count
                || !p.Tasks.Select(x => x.SourceIdPointer).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(taskTokens.Select(x => x.Pointer).OrderBy(x => x, StringComparer.Ordinal)))
                return Reject("MIGRATION_HIERARCHY_TASK_INVENTORY_MISMATCH");
            // Entries are quarantined when their classification is Unknown, or when they are board
            // data under the projects root but outside this project's pointer. Sorting by root
            // kind and then ordinal pointer gives both sides the same order for the comparison
            // below.
            var quarantine = inv.Entries.Where(x => x.Classification == LegacyTokenClassification.Unknown
                || (x.RootKind == LegacySourceRootKind.BoardData && x.Pointer.StartsWith("/プロジェクト/", StringComparison.Ordinal)
                && !x.Pointer.StartsWith(e.ProjectPointer + "/", StringComparison.Ordinal))).OrderBy(x => x.RootKind)
                .ThenBy(x => x.Pointer, StringComparer.Ordinal).ToArray();
            var witnesses = request.QuarantineWitnesses.OrderBy(x => x.RootKind)
                .ThenBy(x => x.Pointer, StringComparer.Ordinal).ToArray();
            // Each quarantined entry needs a witness with a non-blank reason code and the same
            // root kind, pointer and value hash.
            if (witnesses.Length != quarantine.Length
                || witnesses.Any(x => string.IsNullOrWhiteSpace(x.ReasonCode))
                || !witnesses.Select(x => (x.RootKind, x.Pointer, x.CanonicalValueHash)).SequenceEqual(
                    quarantine.Select(x => (x.RootKind, x.Pointer, x.CanonicalValueHash))))
                return Reject("MIGRATION_HIERARCHY_QUARANTINE_WITNESS_REQUIRED");
            var mappings = request.StableMappings.ToArray();
            // Single throws when there is no match or more than one. The mapping checks below make
            // exactly one match certain before Map is first called.
            Guid Map(LegacyEntityType type, string key) => mappings.Single(x =>
                x.Identity.EntityType == type && x.Identity.LegacyEntityKey == key).TargetResourceId;
            // Every mapping must be non-null and carry a non-empty target id for this tenant and
            // source fingerprint. Each (entity type, legacy key) pair and each target id may
            // appear only once.
            if (mappings.Any(x => x is null || x.TargetResourceId == Guid.Empty || x.Identity.TenantId != e.TenantId.ToString()
                || x.Identity.SourceProjectFingerprint != e.SourceProjectFingerprint)
                || mappings.GroupBy(x => (x.Identity.EntityType, x.Identity.LegacyEntityKey)).Any(g => g.Count() != 1)
                || mappings.GroupBy(x => x.TargetResourceId).Any(g => g.Count() != 1))
                return Reject("MIGRATION_HIERARCHY_MAPPING_INVALID");
            var mappingKeys = mappings.Select(x => (x.Identity.EntityType, x.Identity.LegacyEntityKey))
                .OrderBy(x => x.EntityType).ThenBy(x => x.LegacyEntityKey, StringComparer.Ordinal).ToArray();
            var policyKeys = new[] { (LegacyEntityType.Project, p.ProjectLegacyKey) }
                .Concat(p.Majors.Select(x => (LegacyEntityType.Major, x.LegacyMajorKey)))
                .Concat(p.Steps.Select(x => (LegacyEntityType.Middle, x.LegacyMiddleKey)))
                .Concat(p.Tasks.Select(x => (LegacyEntityType.Task, x.LegacyTaskKey)))
                .OrderBy(x => x.Item1).ThenBy(x => x.Item2, StringComparer.Ordinal).ToArray();
            // Both sides are sorted by entity type and then ordinal key, so equality means the
            // mappings cover exactly the policy's entities, with none missing and none extra.
            if (!mappingKeys.SequenceEqual(policyKeys)) return Reject("MIGRATION_HIERARCHY_MAPPING_SET_MISMATCH");
            // Each level of the tree is sorted by ordinal legacy key and wrapped read-only. This
            // fixes the serialized order that the root hash depends on.
            var majors = p.Majors.OrderBy(x => x.LegacyMajorKey, StringComparer.Ordinal).Select(m => new LegacyHierarchyMajorNode(
                m.LegacyMajorKey, Map(LegacyEntityType.Major, m.LegacyMajorKey), Array.AsReadOnly(p.Steps
                .Where(s => s.ParentMajorKey == m.LegacyMajorKey)
                .OrderBy(x => x.LegacyMiddleKey, StringComparer.Ordinal).Select(s => new LegacyHierarchyMiddleNode(
                    s.LegacyMiddleKey, Map(LegacyEntityType.Middle, s.LegacyMiddleKey), Array.AsReadOnly(p.Tasks
                    .Where(t => t.ParentMiddleKey == s.LegacyMiddleKey)
                    .OrderBy(x => x.LegacyTaskKey, StringComparer.Ordinal)
                    .Select(t => new LegacyHierarchyTaskNode(t.LegacyTaskKey,
                    Map(LegacyEntityType.Task, t.LegacyTaskKey), t.SourceIdPointer)).ToArray()))).ToArray())))
                .ToArray();
            // The root hash covers the scope, the policy version and hash, the project resource
            // id, the ordered tree and the witnesses. Changing a property name or the ordering
            // here changes every root.
            var root = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = "brilevio/legacy-hierarchy-graph/v1", tenant = e.TenantId.ToString(),
                project = e.ProjectId.ToString(), source = e.SourceProjectFingerprint,
                policyVersion = p.PolicyVersion, policyHash = p.PolicyHash,
                projectResourceId = Map(LegacyEntityType.Project,p.ProjectLegacyKey),
                majors, quarantines = witnesses
            })));
            return new LegacyHierarchyMappingReady(new LegacyHierarchyGraph(e.TenantId, e.ProjectId,
                e.SourceProjectFingerprint, p.PolicyVersion, p.PolicyHash,
                Map(LegacyEntityType.Project,p.ProjectLegacyKey), Array.AsReadOnly(majors), Array.AsReadOnly(witnesses), root));
        }
        catch (Exception) { return Reject("MIGRATION_HIERARCHY_VALIDATION_FAILED"); }
    }

    /// <summary>
    /// Public so that callers can compute the PolicyHash that Build expects. Sorting the three
    /// lists means reordering policy rows leaves the fingerprint unchanged, while renaming an
    /// anonymous-type property changes it.
    /// </summary>
    public static string PolicyFingerprint(string schema, string version, TenantId tenant, ResourceId project,
        string source, string projectKey, IReadOnlyList<LegacyHierarchyMajorDefinition> majors,
        IReadOnlyList<LegacyHierarchyStepDefinition> steps, IReadOnlyList<LegacyHierarchyTaskDefinition> tasks)
    {
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema, version, tenant=tenant.ToString(), project=project.ToString(), source, projectKey,
            majors=majors.OrderBy(x=>x.LegacyMajorKey,StringComparer.Ordinal),
            steps=steps.OrderBy(x=>x.LegacyMiddleKey,StringComparer.Ordinal),
            tasks=tasks.OrderBy(x=>x.LegacyTaskKey,StringComparer.Ordinal)
        })));
    }
    /// <summary>
    /// A null value fails through the null-conditional comparison. Lowercase hex is refused,
    /// matching the uppercase output of Convert.ToHexString.
    /// </summary>
    static bool Canonical(string value) => value?.Length==64 && value.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'));
    /// <summary>
    /// Every rejection shares one fixed message, so only the code tells the failures apart.
    /// </summary>
    static LegacyHierarchyMappingRejected Reject(string code) =>
        new(code, "旧階層の明示mappingを安全に確定できません。");
    static LegacyHierarchyMappingCancelled Cancel() => new("MIGRATION_HIERARCHY_CANCELLED", "旧階層mappingを取り消しました。");
}
