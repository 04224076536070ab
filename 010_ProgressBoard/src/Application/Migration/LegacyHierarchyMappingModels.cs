/*
 * Immutable records describe a legacy hierarchy mapped to target ids: majors hold middles, which
 * hold tasks, each pairing a legacy key with a target Guid. A graph wraps the majors with tenant,
 * project, policy and fingerprint data.
 */
namespace ProgressBoard.Application.Migration;

using ProgressBoard.Core.Identity;

public sealed record LegacyHierarchyMiddleNode(
    string LegacyMiddleKey,
    Guid TargetMiddleId,
    IReadOnlyList<LegacyHierarchyTaskNode> Tasks);

public sealed record LegacyHierarchyMajorNode(
    string LegacyMajorKey,
    Guid TargetMajorId,
    IReadOnlyList<LegacyHierarchyMiddleNode> Middles);

public sealed record LegacyHierarchyGraph(
    TenantId TenantId,
    ResourceId ProjectId,
    string SourceProjectFingerprint,
    string PolicyVersion,
    string PolicyHash,
    Guid TargetProjectId,
    IReadOnlyList<LegacyHierarchyMajorNode> Majors,
    IReadOnlyList<LegacyHierarchyQuarantineWitness> Quarantined,
    string GraphFingerprint);

/// <summary>
/// Abstract base for the three sealed outcomes below: only Ready carries a graph, while Rejected
/// and Cancelled carry a code and message.
/// </summary>
public abstract record LegacyHierarchyMappingResult;

public sealed record LegacyHierarchyMappingReady(LegacyHierarchyGraph Graph) : LegacyHierarchyMappingResult;

public sealed record LegacyHierarchyMappingRejected(string Code, string SafeMessage) : LegacyHierarchyMappingResult;

public sealed record LegacyHierarchyMappingCancelled(string Code, string SafeMessage) : LegacyHierarchyMappingResult;
