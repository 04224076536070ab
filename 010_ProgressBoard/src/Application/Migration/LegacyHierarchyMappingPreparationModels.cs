/*
 * Carries the data for preparing a legacy hierarchy mapping: a request bundles the source
 * envelope, mapping policy and operation id, and the outcome is one of the derived result records
 * below.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyHierarchyMappingPreparationRequest(
    LegacyProjectSourceEnvelopeReady Envelope,
    LegacyHierarchyMappingPolicy Policy,
    OperationId PreparationOperationId);

/// <summary>
/// Records the policy version and hash, the graph fingerprint and the major, middle and task counts
/// for the prepared graph.
/// </summary>
public sealed record LegacyHierarchyMappingPreparationReceipt(
    string MigrationRunId,
    OperationId PlanOperationId,
    OperationId PreparationOperationId,
    string PolicyVersion,
    string PolicyHash,
    string GraphFingerprint,
    int MajorCount,
    int MiddleCount,
    int TaskCount);

/// <summary>
/// Callers tell outcomes apart by matching on the derived record type.
/// </summary>
public abstract record LegacyHierarchyMappingPreparationResult;

public sealed record LegacyHierarchyMappingPreparationReady(
    LegacyHierarchyGraph Graph,
    LegacyHierarchyMappingPreparationReceipt Receipt)
    : LegacyHierarchyMappingPreparationResult;

public sealed record LegacyHierarchyMappingPreparationConflict(
    string Code,
    string SafeMessage)
    : LegacyHierarchyMappingPreparationResult;

public sealed record LegacyHierarchyMappingPreparationCancelled(
    string Code,
    string SafeMessage)
    : LegacyHierarchyMappingPreparationResult;
