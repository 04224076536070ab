/*
 * Turns a stored daily report revision into a read-only view model for the editor dialogs. The
 * snapshot overload reads the report body as JSON and pulls out the progress, phenomenon, cause,
 * treatment and completion fields, keeping the raw body as plain text when it is not JSON. The
 * header overload builds on that result and adds project, task, customer and reporter details.
 */
using ProgressBoard.Views.Common;
namespace ProgressBoard.Views.Project;
public sealed record DailyReportHeader(string ProjectName,string Level,string TaskName,string CustomerName,string CustomerContact,string CustomerPhone);
public sealed class TaskDailyReportViewModel
{
    public Guid TenantId{get;init;}
    public Guid ProjectId{get;init;}
    public Guid TaskId{get;init;}
    public Guid DailyReportId{get;init;}
    public Guid ExpenseId{get;init;}
    public int UserId{get;init;}
    public long ExpectedVersion{get;init;}
    /// <summary>
    /// The report is in scope only when all four IDs are non-empty and UserId is positive;
    /// HasExpenseScope also needs a non-empty ExpenseId.
    /// </summary>
    public bool HasStableScope=>TenantId!=Guid.Empty&&ProjectId!=Guid.Empty&&TaskId!=Guid.Empty&&DailyReportId!=Guid.Empty&&UserId>0;
    public bool HasExpenseScope=>HasStableScope&&ExpenseId!=Guid.Empty;
    public string TaskDisplay{get;init;}="対象Task未選択";
    public string ProjectName{get;init;}=string.Empty;
    public string Level{get;init;}=string.Empty;
    public string TaskName{get;init;}=string.Empty;
    public string CustomerName{get;init;}=string.Empty;
    public string CustomerContact{get;init;}=string.Empty;
    public string CustomerPhone{get;init;}=string.Empty;
    public string Reporter{get;init;}=string.Empty;
    public string Subject{get;init;}=string.Empty;
    public string Category{get;init;}="進捗日報";
    public string Audience{get;init;}="プロジェクト参加者";
    public string Progress{get;init;}="進行中";
    public string Status{get;init;}="下書き";
    public int WorkMinutes{get;init;}
    public string Body{get;init;}=string.Empty;
    public string Phenomenon{get;init;}=string.Empty;
    public string Cause{get;init;}=string.Empty;
    public string Treatment{get;init;}=string.Empty;
    public string Completion{get;init;}="未完了";
    public DateOnly? NextWorkDate{get;init;}
    public static TaskDailyReportViewModel From(ProgressBoard.Application.DailyReports.DailyReportRevisionSnapshot snapshot,DailyReportHeader header,string reporter)
    {
        // When there is no header and the reporter is blank, the snapshot-only model is returned
        // as is. Otherwise every field is copied and TaskDisplay becomes Level｜ProjectName ›
        // TaskName, so Level "A", project "P" and task "T" give "A｜P › T". With a null header but
        // a reporter, TaskDisplay keeps the task GUID and the header fields become empty strings.
        var model=From(snapshot);
        if(header is null&&string.IsNullOrWhiteSpace(reporter))return model;
        return new(){TenantId=model.TenantId,ProjectId=model.ProjectId,TaskId=model.TaskId,DailyReportId=model.DailyReportId,ExpenseId=model.ExpenseId,UserId=model.UserId,TaskDisplay=header is null?model.TaskDisplay:$"{header.Level}｜{header.ProjectName} › {header.TaskName}",ProjectName=header?.ProjectName??"",Level=header?.Level??"",TaskName=header?.TaskName??"",CustomerName=header?.CustomerName??"",CustomerContact=header?.CustomerContact??"",CustomerPhone=header?.CustomerPhone??"",Reporter=reporter??"",ExpectedVersion=model.ExpectedVersion,Subject=model.Subject,Category=model.Category,Audience=model.Audience,Progress=model.Progress,Status=model.Status,WorkMinutes=model.WorkMinutes,Body=model.Body,Phenomenon=model.Phenomenon,Cause=model.Cause,Treatment=model.Treatment,Completion=model.Completion,NextWorkDate=model.NextWorkDate};
    }
    public static TaskDailyReportViewModel From(ProgressBoard.Application.DailyReports.DailyReportRevisionSnapshot snapshot)
    {
        // Completion defaults here to "継続中", not to the property initializer "未完了". Body starts as
        // the raw snapshot text, so a body that does not parse as JSON is shown unchanged.
        string progress="進行中",phenomenon="",cause="",treatment="",completion="継続中",body=snapshot.Body;
        try{using var doc=System.Text.Json.JsonDocument.Parse(snapshot.Body);var root=doc.RootElement;
            // Valid JSON without a string "body" property leaves Body empty rather than showing
            // the raw JSON. A root that is not an object, such as a plain number, is plain text too.
            if(root.ValueKind==System.Text.Json.JsonValueKind.Object){body=Text(root,"body");progress=Text(root,"progress",progress);phenomenon=Text(root,"phenomenon");cause=Text(root,"cause");treatment=Text(root,"treatment");completion=Text(root,"completion",completion);}
        }catch(System.Text.Json.JsonException){}
        // TaskDisplay shows the task GUID in "D" format until the header overload replaces it.
        // ExpectedVersion comes from ReportVersion and ExpenseId from ExpenseClaimId.
        return new(){TenantId=snapshot.TenantId,ProjectId=snapshot.ProjectId,TaskId=snapshot.TaskId,DailyReportId=snapshot.DailyReportId,ExpenseId=snapshot.ExpenseClaimId,UserId=snapshot.UserId,TaskDisplay=snapshot.TaskId.ToString("D"),ExpectedVersion=snapshot.ReportVersion,Subject=snapshot.Subject,Category=snapshot.Category,Audience=snapshot.Audience,Progress=progress,Status=snapshot.Status,WorkMinutes=snapshot.WorkMinutes,Body=body,Phenomenon=phenomenon,Cause=cause,Treatment=treatment,Completion=completion,NextWorkDate=snapshot.NextWorkDate};
    }
    /// <summary>
    /// Returns the property only when it exists and is a JSON string. Lookup is case-sensitive. A
    /// missing, number or null value gives the fallback, so {"progress":5} yields "進行中".
    /// </summary>
    private static string Text(System.Text.Json.JsonElement root,string name,string fallback="")=>
        root.TryGetProperty(name,out var value)&&value.ValueKind==System.Text.Json.JsonValueKind.String?value.GetString()??fallback:fallback;
}
