namespace ProgressBoard.Views.Project;

using ProgressBoard.Infrastructure.DailyReports;

/// One line of the daily report list: the index row, its header, the submission date and whether it is settled.
public sealed class DailyReportListItem
{
    public DailyReportIndexRow Row { get; }
    public DailyReportHeader Header { get; }
    public string ProjectName { get; }
    public string Level { get; }
    public string TaskName { get; }
    public string SubmittedOn { get; }
    public bool Settled { get; }

    public DailyReportListItem(DailyReportIndexRow row, DailyReportHeader header, string submittedOn, bool settled)
    {
        Row = row;
        Header = header;
        // Null submission dates become "" so the list never shows or sorts on null; the header may
        // be null too, and Level and TaskName fall back to "" the same way.
        SubmittedOn = submittedOn ?? "";
        Settled = settled;
        ProjectName = DailyReportListPresentation.ProjectNameOf(header);
        Level = header?.Level ?? "";
        TaskName = header?.TaskName ?? "";
    }

    /// <summary>
    /// The list text comes from the header, row and settled flag only, so edits to the other
    /// properties after construction would not change it.
    /// </summary>
    public override string ToString() => DailyReportListPresentation.LineOf(Header, Row, Settled);
}
