/*
 * Creates a project basic info aggregate under a create key and returns a store receipt. Committed
 * is outcome value 0 and so the default.
 */
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

public interface IProjectBasicInfoAtomicRepository
{
    Task<ProjectBasicInfoCreateStoreReceipt> CreateAsync(
        ProjectBasicInfoCreateKey key,
        ProjectBasicInfoAggregate aggregate,
        CancellationToken cancellationToken);
}

public enum ProjectBasicInfoCreateStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable,
}
