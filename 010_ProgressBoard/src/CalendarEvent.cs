/*
 * Calendar entries as stored in JSON. Each entry holds a history of ScheduleHistoryEntry items,
 * and each item's Before may hold a ScheduleSnapshot of the fields as they were before the change.
 * Members map to Japanese JSON names, and all three classes keep unknown members in AdditionalData
 * so they are written back unchanged. Properties marked JsonIgnore are never read or written and
 * exist only in memory. An entry counts as cancelled only when Status equals CancelledStatus.
 */
namespace ProgressBoard;

public sealed class CalendarEvent
{
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string,System.Text.Json.JsonElement>? AdditionalData{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("ID")]
    public string Id{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("題名")]
    public string Title{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("プロジェクト名")]
    public string ProjectName{get;set;}="";
    /// <summary>
    /// The Guid ids read as Guid.Empty when their key is absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("ProjectId")]
    public Guid ProjectId{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("ScheduleId")]
    public Guid ScheduleId{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("TaskId")]
    public Guid TaskId{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("間に合わない")]
    public bool IsLate{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("OccurrenceId")]
    public Guid OccurrenceId{get;set;}
    /// <summary>
    /// User ids are plain ints and read as 0 when absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("作成者UserId")]
    public int CreatorUserId{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("対象UserId")]
    public int TargetUserId{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("操作ID")]
    public Guid OperationId{get;set;}
    /// <summary>
    /// Revision is left out of the written JSON while it is 0, and reads back as 0 when missing.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("版")]
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int Revision{get;set;}
    /// <summary>
    /// Origin is written only when it is not null, so null and an empty string stay distinct in the
    /// file.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("どこから")]
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Origin{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("作成者")]
    public string CreatorName{get;set;}="";
    /// <summary>
    /// Date, end date and times are free strings; no format is checked here.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("日付")]
    public string Date{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("終了日")]
    public string EndDate{get;set;}="";
    /// <summary>
    /// Defaults to true, so an entry whose JSON lacks 終日 reads as all-day.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("終日")]
    public bool IsAllDay{get;set;}=true;
    [System.Text.Json.Serialization.JsonPropertyName("開始時刻")]
    public string StartTime{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("終了時刻")]
    public string EndTime{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("場所")]
    public string Place{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("メモ")]
    public string Note{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("責任者")]
    public string Owner{get;set;}="";
    /// <summary>
    /// Owners is a list of names, kept separate from the single Owner string.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("担当者")]
    public System.Collections.Generic.List<string> Owners{get;set;}=new System.Collections.Generic.List<string>();
    [System.Text.Json.Serialization.JsonPropertyName("予定の種類")]
    public string Kind{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("元")]
    public string SourceKind{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("元のID")]
    public string SourceId{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("色")]
    public string Color{get;set;}="";
    /// <summary>
    /// The resource, applicant and outsource members below are never serialized. Their dictionaries
    /// compare keys ordinally, so keys that differ only in case stay separate.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Collections.Generic.List<string> ResourceKeys{get;set;}=new System.Collections.Generic.List<string>();
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Collections.Generic.Dictionary<string,string> ResourceNames{get;set;}=
        new System.Collections.Generic.Dictionary<string,string>(System.StringComparer.Ordinal);
    [System.Text.Json.Serialization.JsonIgnore]
    public string ApplicantName{get;set;}="";
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Collections.Generic.List<string> OutsourceKeys{get;set;}=new System.Collections.Generic.List<string>();
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Collections.Generic.Dictionary<string,string> OutsourceNames{get;set;}=
        new System.Collections.Generic.Dictionary<string,string>(System.StringComparer.Ordinal);
    [System.Text.Json.Serialization.JsonPropertyName("状態")]
    public string Status{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("履歴")]
    public System.Collections.Generic.List<ScheduleHistoryEntry> History{get;set;}=new System.Collections.Generic.List<ScheduleHistoryEntry>();
    /// <summary>
    /// Ordinal, exact match: a status with extra spaces around 取消 does not count as cancelled.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsCancelled=>Status==ScheduleHistoryEntry.CancelledStatus;
}
public sealed class ScheduleHistoryEntry
{
    /// <summary>
    /// The status value that marks a cancelled schedule; CalendarEvent.IsCancelled compares against
    /// it.
    /// </summary>
    public const string CancelledStatus="取消";
    [System.Text.Json.Serialization.JsonPropertyName("実行者UserId")]
    public int ActorUserId{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("操作ID")]
    public Guid OperationId{get;set;}
    /// <summary>
    /// Null when the history entry holds no earlier state.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("変更前")]
    public ScheduleSnapshot? Before{get;set;}
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string,System.Text.Json.JsonElement>? AdditionalData{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("日時")]
    public string At{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("操作")]
    public string Action{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("実行者")]
    public string ActorName{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("理由")]
    public string Reason{get;set;}="";
}
/// <summary>
/// A subset of CalendarEvent's fields (title, date, times, note and status), recorded as they were
/// before a change.
/// </summary>
public sealed class ScheduleSnapshot
{
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string,System.Text.Json.JsonElement>? AdditionalData{get;set;}
    [System.Text.Json.Serialization.JsonPropertyName("題名")]
    public string Title{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("日付")]
    public string Date{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("開始時刻")]
    public string StartTime{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("終了時刻")]
    public string EndTime{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("メモ")]
    public string Note{get;set;}="";
    [System.Text.Json.Serialization.JsonPropertyName("状態")]
    public string Status{get;set;}="";
}
