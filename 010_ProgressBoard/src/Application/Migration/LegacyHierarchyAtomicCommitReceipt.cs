using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Receipt from one project's atomic legacy hierarchy/root apply.
/// </summary>
public sealed record LegacyHierarchyAtomicCommitReceipt(
    Guid CommitId,
    long CommitVersion,
    string CommitFingerprint,
    OperationId ExecutionOperationId,
    long ProjectVersion,
    long HierarchyVersion,
    long MigrationLedgerVersion,
    int ProjectRowCount,
    int MajorRowCount,
    int MiddleRowCount,
    int TaskRowCount);
