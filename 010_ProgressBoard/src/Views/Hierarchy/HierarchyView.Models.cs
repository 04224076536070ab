/*
 * Holds the display records for the hierarchy view: the selected node's own details, and the rows
 * for its child nodes and child tasks. A child row is built in two steps. WithState sets the
 * status mark, its colour key and the below-incomplete flag from the task state. WithCard then
 * returns a copy that adds the card fields, working out the overdue flag and days left from the
 * due date.
 */
using System.Runtime.CompilerServices;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>選択中ノード自身の情報(列2 上段)</summary>
public sealed record HierarchySelfInfo(
    string Badge, string NameLabel, string Name, string Responsible,
    IReadOnlyList<string> Members, string DueLabel, string DueDate,
    string Importance, int Priority,
    string PlannedStart = "", string PlannedStartNote = "",
    string PeriodNote = "");

/// <summary>列3: 子ノード/子課題行</summary>
public sealed record HierarchyChildItem(
    Guid Id, string Label, string ShareText = "")
{
    /// <summary>
    /// Empty when there is no state or the task is not completed; a forced completion shows "強制"
    /// even if the completed flag is also set.
    /// </summary>
    public string StatusMark { get; init; } = "";   // 【完了】状態で生成する
    /// <summary>
    /// Rows with no state, or that are not completed, still get OkInk, so callers should show the
    /// brush only when StatusMark is non-empty.
    /// </summary>
    public string StatusBrush { get; init; } = "";  // 状態色: OkInk(完了) / Brand(実完了) / NgInk(強制)
    /// <summary>
    /// Cleared for force-completed rows even when the caller passes true.
    /// </summary>
    public bool ForcedBelow { get; init; }          // 未完了より下へ並べた記録済み完了

    /// <summary>状態からマークと色を生成した行を作る</summary>
    public static HierarchyChildItem WithState(
        Guid id, string label, string shareText, ProjectTaskStateInfo? state, bool forcedBelow)
        => new(id, label, shareText)
        {
            StatusMark = state?.ForceCompleted == true ? "強制"
                : state?.Completed == true ? (state.CompletedByWorkDone ? "実完了" : "完了") : "",
            StatusBrush = state?.ForceCompleted == true ? "NgInk"
                : state?.CompletedByWorkDone == true ? "Brand" : "OkInk",
            ForcedBelow = forcedBelow && state?.ForceCompleted != true,
        };

    // 課題行のカード表示項目
    public string Badge { get; init; } = "";      // 行番号(工程）／項目名)
    public string Title { get; init; } = "";      // プロジェクト名／課題名
    public string Responsible { get; init; } = "";
    public int MemberCount { get; init; }
    public string DueDate { get; init; } = "";
    public string Importance { get; init; } = "";
    public int Priority { get; init; }
    public ProjectTaskDisplayState Display { get; init; }
    public bool Overdue { get; init; }
    /// <summary>
    /// int.MaxValue stands for "no valid due date" or "closed", which keeps such rows apart from
    /// real day counts.
    /// </summary>
    public int DaysLeft { get; init; } = int.MaxValue;
    public string PeriodNote { get; init; } = "";
    public bool Deleted { get; init; }

    /// <summary>カード表示項目を写した複製を返す</summary>
    public HierarchyChildItem WithCard(
        ProjectData project, string badge, string name, string responsible,
        int memberCount, string dueDate, string importance, int priority,
        ProjectTaskStateInfo? state, string createdAt)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Only a trimmed strict yyyy-MM-dd date counts as a due date; any other text or null
        // leaves hasDue false.
        bool hasDue = DateOnly.TryParseExact((dueDate ?? "").Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var due);
        // A due date three days before today gives -3, and tomorrow gives 1.
        int daysLeft = hasDue ? due.DayNumber - today.DayNumber : int.MaxValue;
        bool closed = state?.Completed == true || state?.ForceCompleted == true;
        // The with-expression keeps Id, Label, ShareText and the status fields set by WithState.
        return this with
        {
            Badge = badge,
            Title = project.Name + "／" + name,
            Responsible = (responsible ?? "").Trim(),
            MemberCount = memberCount,
            DueDate = (dueDate ?? "").Trim(),
            Importance = Rank.Normalize(importance),
            Priority = priority,
            Display = ProjectHierarchyCompatibility.DisplayStateOf(state, createdAt, today),
            Overdue = hasDue && daysLeft < 0 && !closed,
            DaysLeft = closed ? int.MaxValue : daysLeft,
        };
    }
}
