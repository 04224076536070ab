/*
 * Formats daily report list entries: a project name with a fallback label, and a line that starts
 * with the task level and name when a header exists, followed by the row's fields and its
 * settlement state.
 */
using SqliteReportRow = ProgressBoard.Infrastructure.DailyReports.DailyReportIndexRow;

namespace ProgressBoard.Views.Project;

public static class DailyReportListPresentation
{
    public const string UnknownProject = "プロジェクト不明";
    public static string ProjectNameOf(DailyReportHeader? header)
        => string.IsNullOrWhiteSpace(header?.ProjectName) ? UnknownProject : header.ProjectName;

    public static string LineOf(DailyReportHeader? header, SqliteReportRow row, bool settled)
    {
        var status = settled ? "精算済み" : "精算前";
        return header is null
            ? $"{row.Subject}　{row.Category}　{row.WorkMinutes}分　{row.Status}　版{row.CurrentVersion}　{status}"
            : $"{header.Level} {header.TaskName}　{row.Subject}　{row.Category}　{row.WorkMinutes}分　{row.Status}　版{row.CurrentVersion}　{status}";
    }
}
