/*
 * Declares the atomic commit store for legacy hierarchy migration and a commit status reader. The
 * reader takes an outcome-unknown token rather than the commit key. Its status kinds add
 * InProgress and NotCommittedConfirmed, which the commit outcome does not have.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Hierarchy;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public enum LegacyHierarchyAtomicStoreOutcome
{
    Committed,
    Replayed,
    ValidationFailed,
    Conflict,
    Unavailable
}

public enum LegacyHierarchyCommitStatusKind
{
    Committed,
    InProgress,
    NotCommittedConfirmed,
    Conflict,
    Unavailable
}

public interface ILegacyHierarchyAtomicCommitStore
{
    Task<LegacyHierarchyAtomicStoreReceipt> CommitAsync(
        LegacyHierarchyAtomicCommitKey key,
        LegacyHierarchyAtomicCommitPayload payload,
        CancellationToken cancellationToken);
}

public interface ILegacyHierarchyCommitStatusReader
{
    Task<LegacyHierarchyCommitStatus> ReadAsync(
        LegacyHierarchyAtomicOutcomeUnknownToken token,
        CancellationToken cancellationToken);
}
