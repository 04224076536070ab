/*
 * Defines records that map legacy major, middle and task keys to target identifiers, and a policy
 * that bundles them for one tenant and project. Create sorts each list by its legacy key, hashes
 * the sorted lists through an external fingerprint method and stores that result as PolicyHash.
 */
using System.Security.Cryptography;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyHierarchyMajorDefinition(string LegacyMajorKey, Guid TargetMajorId, string SourceIdPointer);
/// <summary>
/// Steps reference their major through ParentMajorKey and tasks their middle through
/// ParentMiddleKey; task definitions carry no target id, unlike majors and steps.
/// </summary>
public sealed record LegacyHierarchyStepDefinition(string LegacyMiddleKey, string ParentMajorKey, Guid TargetMiddleId, string SourceIdPointer);
public sealed record LegacyHierarchyTaskDefinition(string LegacyTaskKey, string ParentMiddleKey, string SourceIdPointer);
public sealed record LegacyHierarchyQuarantineWitness(LegacySourceRootKind RootKind, string Pointer, string CanonicalValueHash, string ReasonCode);

public sealed record LegacyHierarchyMappingPolicy(
    string SchemaVersion,
    string PolicyVersion,
    TenantId TenantId,
    ResourceId ProjectId,
    string SourceProjectFingerprint,
    string ProjectLegacyKey,
    IReadOnlyList<LegacyHierarchyMajorDefinition> Majors,
    IReadOnlyList<LegacyHierarchyStepDefinition> Steps,
    IReadOnlyList<LegacyHierarchyTaskDefinition> Tasks,
    string PolicyHash)
{
    public static LegacyHierarchyMappingPolicy Create(string policyVersion, TenantId tenant, ResourceId project, string sourceFingerprint, string projectLegacyKey, IEnumerable<LegacyHierarchyMajorDefinition> majors, IEnumerable<LegacyHierarchyStepDefinition> steps, IEnumerable<LegacyHierarchyTaskDefinition> tasks)
    {
        // Ordinal sorting is culture-independent, so the same definitions in any input order give
        // identical lists and hash input; OrderBy is stable, so duplicate keys keep their input
        // order.
        var orderedMajors = Array.AsReadOnly(majors.OrderBy(x => x.LegacyMajorKey, StringComparer.Ordinal).ToArray());
        var orderedSteps = Array.AsReadOnly(steps.OrderBy(x => x.LegacyMiddleKey, StringComparer.Ordinal).ToArray());
        var orderedTasks = Array.AsReadOnly(tasks.OrderBy(x => x.LegacyTaskKey, StringComparer.Ordinal).ToArray());
        // The schema literal hashed here must equal the one stored below, or PolicyHash would not
        // match the returned record.
        var hash = LegacyHierarchyMappingPolicyService.PolicyFingerprint("brilevio/legacy-hierarchy-policy/v1", policyVersion, tenant, project, sourceFingerprint, projectLegacyKey, orderedMajors, orderedSteps, orderedTasks);
        return new("brilevio/legacy-hierarchy-policy/v1", policyVersion, tenant, project, sourceFingerprint, projectLegacyKey, orderedMajors, orderedSteps, orderedTasks, hash);
    }
}

public sealed record LegacyHierarchyTaskNode(string LegacyTaskKey, Guid TargetTaskId, string SourceIdPointer);
