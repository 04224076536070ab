
/*
 * Declares the daily report revision store, which reads a working set per tenant and report and
 * commits revisions with a four-way outcome.
 */
namespace ProgressBoard.Application.DailyReports;

public enum DailyReportRevisionStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    Unavailable = 3
}

public interface IDailyReportRevisionStore
{
    Task<DailyReportRevisionWorkingSet> ReadAsync(
        Guid tenantId,
        Guid dailyReportId,
        CancellationToken cancellationToken);

    Task<DailyReportRevisionStoreResult> CommitAsync(
        DailyReportRevisionCommit commit,
        CancellationToken cancellationToken);
}
