/*
 * Holds the saved state for one project: a three-level tree of major, middle and small task
 * entries, plus a board, project and whole chat lists, the chat mode and a project-level state.
 * The three entry classes share the same per-entry lists, status, due date and deletion fields,
 * while only majors and middles carry SharePercent and only middles carry Priority and outsourcing
 * data. ProjectScheduleScope points a schedule at one level of that tree by project, major, middle
 * and task ids, filling the levels below the target with Guid.Empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>
/// プロジェクト単位の大工程/中工程/小工程/掲示板/チャットを保持する保存モデル。
/// </summary>
public sealed class ProjectHierarchyState
{
    /// <summary>
    /// Initializers apply only to new objects; when JSON is read, a stored value replaces each of
    /// these defaults.
    /// </summary>
    public string SchemaVersion { get; set; } = "nws/project-hierarchy/v2";
    /// <summary>
    /// New states start in "individual" mode, and the time and user of a change start as empty
    /// strings.
    /// </summary>
    public string ChatMode { get; set; } = "individual";
    public List<ProjectMajorEntry> Majors { get; set; } = new();
    public List<ProjectScheduleEntry> Schedules { get; set; } = new();
    public List<ProjectBoardPost> Board { get; set; } = new();
    public List<ProjectChatMessage> ProjectChat { get; set; } = new();
    public List<ProjectChatMessage> WholeChat { get; set; } = new();
    public string ChatModeChangedAtUtc { get; set; } = "";
    public string ChatModeChangedBy { get; set; } = "";
    public ProjectTaskStateInfo ProjectState { get; set; } = new();
}

/// <summary>
/// Top-level entry; its middles hang off Middles, and each middle holds its own SmallTasks.
/// </summary>
public sealed class ProjectMajorEntry : IProjectTaskEntry
{
    public Guid MajorId { get; set; }
    public int DisplayOrder { get; set; }
    public int ProgressPercent { get; set; }
    public Guid StateOperationId { get; set; }
    /// <summary>
    /// Nullable, and unlike SpecialKind it has no WhenWritingNull option, so an unset share is
    /// written to JSON as null.
    /// </summary>
    public int? SharePercent { get; set; }
    public List<ProjectTaskLink> Links { get; set; } = new();
    public List<ProjectTaskMemo> Memos { get; set; } = new();
    public List<ProjectTaskChange> Changes { get; set; } = new();
    public List<ProjectChatMessage> Chat { get; set; } = new();
    public string CreatedAt { get; set; } = "";
    public string PlannedStart { get; set; } = "";
    public string LegacyStepId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Responsible { get; set; } = "";
    public List<string> Participants { get; set; } = new();
    /// <summary>
    /// Each of the three levels starts with this same not-started status string.
    /// </summary>
    public string Status { get; set; } = "未着手";
    public string DueDate { get; set; } = "";
    public string ProblemSummary { get; set; } = "";
    public string Importance { get; set; } = "";
    public ProjectTaskStateInfo State { get; set; } = new();
    public List<ProjectMiddleEntry> Middles { get; set; } = new();
    /// <summary>
    /// A deleted entry keeps its place in the list with this flag set; DeletedAt and DeletedBy are
    /// plain strings that stay empty until they are set.
    /// </summary>
    public bool Deleted { get; set; }
    public string DeletedAt { get; set; } = "";
    public string DeletedBy { get; set; } = "";
}

public sealed class ProjectMiddleEntry : IProjectTaskEntry
{
    public Guid MiddleId { get; set; }
    public int DisplayOrder { get; set; }
    public int ProgressPercent { get; set; }
    /// <summary>
    /// Priority exists only at the middle level.
    /// </summary>
    public int Priority { get; set; }
    public Guid StateOperationId { get; set; }
    public int? SharePercent { get; set; }

    // SpecialKind == "outsource" のとき IsOutsource を満たす。
    // 通常の自前中工程は SpecialKind = null / Outsourcing = null。
    // シリアライズには null 時に出力しないオプションを付けて、既存の JSON を壊さない。
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SpecialKind { get; set; }

    /// <summary>
    /// Computed on every read and never serialized; the ordinal comparison means "Outsource" or "
    /// outsource" yields false.
    /// </summary>
    [JsonIgnore]
    public bool IsOutsource => SpecialKind == "outsource";

    // アウトソース時のみ使用される。null を書き込まない（既存 JSON を壊さない）。
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ProgressBoard.Outsourcing.OutsourceRegistration>? Outsourcing { get; set; }

    /// <summary>
    /// These lists start empty, so a freshly created middle can be appended to without null checks.
    /// </summary>
    public List<ProjectTaskLink> Links { get; set; } = new();
    public List<ProjectTaskMemo> Memos { get; set; } = new();
    public List<ProjectTaskChange> Changes { get; set; } = new();
    public List<ProjectChatMessage> Chat { get; set; } = new();
    public string CreatedAt { get; set; } = "";
    public string PlannedStart { get; set; } = "";
    public ProjectTaskStateInfo State { get; set; } = new();
    public string Name { get; set; } = "";
    public string Responsible { get; set; } = "";
    public List<string> Participants { get; set; } = new();
    public string Status { get; set; } = "未着手";
    public string DueDate { get; set; } = "";
    public string ProblemSummary { get; set; } = "";
    public string Importance { get; set; } = "";
    public List<ProjectSmallTaskEntry> SmallTasks { get; set; } = new();
    public bool Deleted { get; set; }
    public string DeletedAt { get; set; } = "";
    public string DeletedBy { get; set; } = "";
}

/// <summary>
/// Leaf level: it has no child list and no SharePercent.
/// </summary>
public sealed class ProjectSmallTaskEntry : IProjectTaskEntry
{
    public Guid SmallTaskId { get; set; }
    public int DisplayOrder { get; set; }
    public int ProgressPercent { get; set; }
    public Guid StateOperationId { get; set; }
    public List<ProjectTaskLink> Links { get; set; } = new();
    public List<ProjectTaskMemo> Memos { get; set; } = new();
    public List<ProjectTaskChange> Changes { get; set; } = new();
    public List<ProjectChatMessage> Chat { get; set; } = new();
    public string CreatedAt { get; set; } = "";
    public string PlannedStart { get; set; } = "";
    public ProjectTaskStateInfo State { get; set; } = new();
    public string Name { get; set; } = "";
    public string Responsible { get; set; } = "";
    public List<string> Participants { get; set; } = new();
    public string Status { get; set; } = "未着手";
    public string DueDate { get; set; } = "";
    public string ProblemSummary { get; set; } = "";
    public string Importance { get; set; } = "";
    public bool Deleted { get; set; }
    public string DeletedAt { get; set; } = "";
    public string DeletedBy { get; set; } = "";
}

/// <summary>
/// As a record, two scopes with the same type and the same four ids compare equal.
/// </summary>
public sealed record ProjectScheduleScope(
    ProjectScheduleScopeType Type,
    Guid ProjectId,
    Guid MajorId,
    Guid MiddleId,
    Guid TaskId)
{
    /// <summary>
    /// For example, ForProject(p) gives (Project, p, Empty, Empty, Empty), and ForMajor(p, m) gives
    /// (Major, p, m, Empty, Empty).
    /// </summary>
    public static ProjectScheduleScope ForProject(Guid projectId) => new(
        ProjectScheduleScopeType.Project,
        projectId,
        Guid.Empty,
        Guid.Empty,
        Guid.Empty);

    public static ProjectScheduleScope ForMajor(Guid projectId, Guid majorId) => new(
        ProjectScheduleScopeType.Major,
        projectId,
        majorId,
        Guid.Empty,
        Guid.Empty);

    /// <summary>
    /// The middle scope keeps both parent ids, with only TaskId left as Guid.Empty.
    /// </summary>
    public static ProjectScheduleScope ForMiddle(Guid projectId, Guid majorId, Guid middleId) => new(
        ProjectScheduleScopeType.Middle,
        projectId,
        majorId,
        middleId,
        Guid.Empty);

    /// <summary>
    /// This is the only factory that fills all four ids, and its type is SmallTask.
    /// </summary>
    public static ProjectScheduleScope ForTask(Guid projectId, Guid majorId, Guid middleId, Guid taskId) => new(
        ProjectScheduleScopeType.SmallTask,
        projectId,
        majorId,
        middleId,
        taskId);
}
