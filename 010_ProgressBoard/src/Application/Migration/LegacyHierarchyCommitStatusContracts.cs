/*
 * Result records the reconciliation service returns: retry with the same operation, conflict,
 * unavailable and cancelled.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Carries the operation id to reuse and the status version that allowed the retry.
/// </summary>
public sealed record LegacyHierarchyCommitRetrySameOperation(OperationId OperationId,EntityVersion StatusVersion):LegacyHierarchyCommitReconciliationResult;
public sealed record LegacyHierarchyCommitReconciliationConflict(string Code,string SafeMessage):LegacyHierarchyCommitReconciliationResult;
public sealed record LegacyHierarchyCommitReconciliationUnavailable(string Code,string SafeMessage):LegacyHierarchyCommitReconciliationResult;
public sealed record LegacyHierarchyCommitReconciliationCancelled(string Code,string SafeMessage):LegacyHierarchyCommitReconciliationResult;
