using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>
/// 大工程/中工程/小工程とプロジェクトそのものの状態（完了・強制完了・問題・作業実完了）とその履歴。
/// ProjectHierarchyState の JSON に入る。
/// </summary>
public sealed class ProjectTaskStateInfo
{
    /// <summary>
    /// The text fields start as "", so a property missing from the JSON reads as empty rather than
    /// null.
    /// </summary>
    public bool Completed { get; set; }
    public string CompletedBy { get; set; } = "";
    public string CompletedAt { get; set; } = "";
    public bool ForceCompleted { get; set; }
    /// <summary>
    /// The Guid fields read as Guid.Empty when they are missing from the JSON.
    /// </summary>
    public Guid ForceRootId { get; set; }
    public string ForceReason { get; set; } = "";
    public string ForceBy { get; set; } = "";
    public string ForceAt { get; set; } = "";
    public string BeforeForceStatus { get; set; } = "";
    public int BeforeForceProgress { get; set; }
    public bool BeforeForceCompleted { get; set; }
    public bool ProblemOpen { get; set; }
    public string ProblemText { get; set; } = "";
    public string ProblemBy { get; set; } = "";
    public string ProblemAt { get; set; } = "";
    public string LastChangedAt { get; set; } = "";
    public bool WorkDone { get; set; }
    public string WorkDoneBy { get; set; } = "";
    public string WorkDoneAt { get; set; } = "";
    public Guid WorkDoneRootId { get; set; }
    public bool CompletedByWorkDone { get; set; }
    public bool BeforeWorkDoneRecorded { get; set; }
    public string BeforeWorkDoneStatus { get; set; } = "";
    public int BeforeWorkDoneProgress { get; set; }
    public bool BeforeWorkDoneForceCompleted { get; set; }
    public Guid BeforeWorkDoneForceRootId { get; set; }
    public bool BeforeWorkDoneProblemOpen { get; set; }
    /// <summary>
    /// History is a list of records in the same JSON, and nothing here trims it.
    /// </summary>
    public List<ProjectTaskStateEvent> History { get; set; } = new();
}

/// <summary>プロジェクト・工程につく日程の一件。取消は消さずに Cancelled を立て、いきさつは History に残す。</summary>
public sealed class ProjectScheduleEntry
{
    public Guid ScheduleId { get; set; }
    public Guid TaskId { get; set; }
    public string Title { get; set; } = "";
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool EndImplied { get; set; }
    public string Note { get; set; } = "";
    public string Member { get; set; } = "";
    public int MemberUserId { get; set; }
    /// <summary>
    /// Fields marked WhenWritingNull are left out of the JSON while null, so readers must treat a
    /// missing one as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<int>? MemberUserIds { get; set; }
    /// <summary>Member の表示（「、」区切り）を一人ずつに分けたもの。</summary>
    [JsonIgnore]
    public IEnumerable<string> MemberNames => (Member ?? "")
        .Split(['、', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ProgressBoard.Resources.ScheduleResource>? Resources { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ProgressBoard.Outsourcing.ScheduleOutsourcePerson>? Outsourcing { get; set; }
    public int Revision { get; set; }
    public int CreatedByUserId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CreatedByName { get; set; }
    public bool Cancelled { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CancelledAt { get; set; }
    public int CancelledBy { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CancelReason { get; set; }
    public string ScopeType { get; set; } = "";
    public Guid ScopeProjectId { get; set; }
    public Guid ScopeMajorId { get; set; }
    public Guid ScopeMiddleId { get; set; }
    public Guid ScopeTaskId { get; set; }
    public string TimeZoneId { get; set; } = "";
    public Guid OperationId { get; set; }
    public string EntityVersion { get; set; } = "";
    public string EnteredAt { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Origin { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ProjectScheduleHistory>? History { get; set; }
    /// <summary>
    /// Properties this type does not know are kept here and written back, so a load and save round
    /// trip does not drop them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }

    /// <summary>この予定に、その人が入っているか（主の人か、一緒の人の一覧）。</summary>
    public bool Involves(int userId) => MemberUserId == userId || (MemberUserIds?.Contains(userId) ?? false);
}

/// <summary>チャットの一件（工程・プロジェクト・全体）。</summary>
public sealed class ProjectChatMessage
{
    public Guid MessageId { get; set; }
    public string Text { get; set; } = "";
    public string By { get; set; } = "";
    public string At { get; set; } = "";
    /// <summary>
    /// PushedToMe matches these names against the trimmed reader name, ordinally and
    /// case-sensitively.
    /// </summary>
    public List<string> To { get; set; } = new();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SenderUserId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Origin { get; set; }
    public List<ProjectChatAttachment> Attachments { get; set; } = new();
}

/// <summary>チャットに付けた写真・PDF の控え。中身は添付の置き場にあり、ここは名前と期限だけ。</summary>
public sealed class ProjectChatAttachment
{
    public Guid AttachmentId { get; set; }
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long Bytes { get; set; }
    public Guid TenantId { get; set; }
    public Guid SenderUserId { get; set; }
    public string ThreadId { get; set; } = "";
    /// <summary>
    /// This is an absolute UTC instant, unlike the text At fields.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

/// <summary>掲示板のお知らせ。</summary>
public sealed class ProjectBoardPost
{
    public Guid PostId { get; set; }
    public string Text { get; set; } = "";
    public string By { get; set; } = "";
    public string ById { get; set; } = "";
    public string At { get; set; } = "";
    public string EditedAt { get; set; } = "";
}

public sealed class ProjectTaskLink
{
    public Guid LinkId { get; set; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string By { get; set; } = "";
    public string At { get; set; } = "";
}

public sealed class ProjectTaskMemo
{
    public Guid MemoId { get; set; }
    public string Text { get; set; } = "";
    public string By { get; set; } = "";
    public string At { get; set; } = "";
}

/// <summary>工程の項目を直した一件（前と後）。</summary>
public sealed class ProjectTaskChange
{
    public string At { get; set; } = "";
    public string By { get; set; } = "";
    public string Item { get; set; } = "";
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
}

/// <summary>変更と状態の履歴を一本に並べた表示用の一行。</summary>
public sealed record ProjectTaskHistoryLine(string At, string By, string Item, string Detail);

/// <summary>
/// A record, so two references are equal when all three ids are equal. The defaults make a
/// major-level reference.
/// </summary>
public sealed record ProjectTaskRef(Guid MajorId, Guid MiddleId = default, Guid SmallTaskId = default)
{
    /// <summary>
    /// The deepest non-empty id decides the level: a small-task id wins even if the middle id is
    /// empty.
    /// </summary>
    public string Level => SmallTaskId != Guid.Empty ? "Sタスク" : MiddleId != Guid.Empty ? "Mタスク" : "Lタスク";
}

public sealed record ProjectTaskStateEvent(string Kind, string Text, string By, string At);
