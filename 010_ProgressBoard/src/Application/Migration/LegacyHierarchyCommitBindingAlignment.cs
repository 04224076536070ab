/*
 * Defines the request, receipt and result records for binding a legacy hierarchy commit. The
 * request bundles a gate request, a mapping policy and a preparation operation id. The result is
 * represented by the derived records shown here: Ready, Blocked and Conflict.
 */
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Hierarchy;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyHierarchyCommitBindingRequest(
    LegacyMigrationExecutionEvidenceGateRequest GateRequest,
    LegacyHierarchyMappingPolicy Policy,
    OperationId HierarchyPreparationOperationId);

/// <summary>
/// The receipt holds only plain values, so code outside this assembly can inspect a Ready result
/// without reaching its internal bundle.
/// </summary>
public sealed record LegacyHierarchyCommitBindingReceipt(
    string MigrationRunId,
    string GraphFingerprint,
    string CombinedFingerprint,
    int GraphHierarchyIdentityCount,
    int BaseOverlapHierarchyIdentityCount,
    long ProjectVersion,
    long HierarchyVersion,
    long MigrationLedgerVersion,
    OperationId BasePlanOperationId,
    OperationId HierarchyPlanOperationId,
    OperationId HierarchyPreparationOperationId,
    string PolicyHash,
    OperationId ExecutionOperationId);

public abstract record LegacyHierarchyCommitBindingResult;

public sealed record LegacyHierarchyCommitBindingReady : LegacyHierarchyCommitBindingResult
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create a Ready result and
    /// pair a bundle with a receipt.
    /// </summary>
    internal LegacyHierarchyCommitBindingReady(
        LegacyHierarchyCommitBundle bundle,
        LegacyHierarchyCommitBindingReceipt receipt)
    {
        Bundle = bundle;
        Receipt = receipt;
    }

    internal LegacyHierarchyCommitBundle Bundle { get; }

    public LegacyHierarchyCommitBindingReceipt Receipt { get; }
}

/// <summary>
/// Blocked and Conflict carry only a code and a message, with no bundle or receipt.
/// </summary>
public sealed record LegacyHierarchyCommitBindingBlocked(
    string Code,
    string SafeMessage) : LegacyHierarchyCommitBindingResult;

public sealed record LegacyHierarchyCommitBindingConflict(
    string Code,
    string SafeMessage) : LegacyHierarchyCommitBindingResult;
