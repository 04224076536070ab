/*
 * Holds a daily report's content fields for Markdown output, with the issue section nested as its
 * own record.
 */
namespace ProgressBoard.Application.DailyReports;

/// <summary>
/// NextWorkDate is nullable, so a report may have no next work date.
/// </summary>
public sealed record DailyReportMarkdownReportFields(
    string Category,
    DateOnly ReportDate,
    string Subject,
    string NormalBody,
    DailyReportMarkdownIssueFields Issue,
    IReadOnlyList<DailyReportRevisionPart> Parts,
    DateOnly? NextWorkDate);

public sealed record DailyReportMarkdownIssueFields(
    string Phenomenon,
    string Cause,
    string Treatment);
