/*
 * Declares the schedule transaction store. ReadAsync returns the working set for one project, and
 * SaveAsync and RollbackAsync each take a candidate and return a ProjectScheduleStoreResult. The
 * project is identified by a raw Guid here, not by a ResourceId.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Domain.Hierarchy;

namespace ProgressBoard.Application.Hierarchy;

public enum ProjectScheduleStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable
}

public interface IProjectScheduleTransactionStore
{
    Task<ProjectScheduleTransactionWorkingSet> ReadAsync(
        Guid projectId,
        CancellationToken cancellationToken);

    Task<ProjectScheduleStoreResult> SaveAsync(
        ProjectScheduleSaveCandidate candidate,
        CancellationToken cancellationToken);

    Task<ProjectScheduleStoreResult> RollbackAsync(
        ProjectScheduleRollbackCandidate candidate,
        CancellationToken cancellationToken);
}
