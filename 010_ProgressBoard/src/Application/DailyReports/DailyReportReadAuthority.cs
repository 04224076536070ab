
/*
 * Declares the markdown snapshot source and per-tenant type authority for daily reports; the
 * projection state has only Disabled.
 */
namespace ProgressBoard.Application.DailyReports;

public enum DailyReportProjectionState
{
    Disabled = 0
}

public interface IDailyReportMarkdownSnapshotSource
{
    DailyReportMarkdownSnapshot Read(DailyReportMarkdownProjectionRequest request);
}

public interface IDailyReportMarkdownTypeAuthority
{
    DailyReportMarkdownTypeBinding Resolve(Guid tenantId);
}
