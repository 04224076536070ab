/*
 * Immutable value carrying one daily report's three ids, text labels, work minutes, status and
 * version; equality compares all nine fields.
 */
namespace ProgressBoard.Infrastructure.DailyReports;

public sealed record DailyReportIndexRow(
        Guid   DailyReportId,
        Guid   ProjectId,
        Guid   TaskId,
        string Subject,
        string Category,
        string Audience,
        int    WorkMinutes,
        string Status,
        long   CurrentVersion
    );
