namespace ProgressBoard;

/// <summary>
/// 本人宛ての受信箱（旧い残件の分）。自分が担当で終わっていない残件のうち、まだ読んでいない会話があるものは
/// 「未既読」、頼まれたまま返していないものは「未回答」。
/// </summary>
public static class MyInbox
{
    public const string Unanswered = "未回答";
    public const string Unread = "未既読";

    /// <summary>受信箱の一行。Days は期日までの日数（過ぎていれば負、期日が無ければ null）。</summary>
    public sealed record Row(TaskData Task, ProjectData Project, int? Days, string Kind, string Title, string Text);

    public static IReadOnlyList<Row> Collect(IEnumerable<ProjectData> projects, ReadMarks marks, string person, DateTime today)
    {
        var me = (person ?? "").Trim();
        var rows = new List<Row>();
        if (me.Length == 0) return rows;
        foreach (var project in projects ?? Array.Empty<ProjectData>())
            foreach (var task in project.Tasks ?? new())
            {
                if (task.IsDone || !string.Equals(task.Assignee?.Trim(), me, StringComparison.Ordinal)) continue;
                var unread = marks.UnreadCount(task, me);
                var asked = (task.RequestedBy ?? "").Trim() is { Length: > 0 } by && by != me;
                if (unread == 0 && !asked) continue;
                var last = task.Chat?.LastOrDefault(m => !string.Equals(m.Speaker?.Trim(), me, StringComparison.Ordinal));
                rows.Add(new Row(task, project, Rank.DaysLeft(task.DueDate, today), unread > 0 ? Unread : Unanswered,
                    task.Subject, last?.Text ?? task.Detail ?? ""));
            }
        return rows.OrderBy(r => r.Days ?? int.MaxValue).ToList();
    }

    /// <summary>種類ごとの地と文字の色。</summary>
    public static (string Background, string Foreground) Color(string kind) => kind switch
    {
        Unanswered => ("#FDECEC", "#B42323"),
        Unread => ("#FFF4E0", "#8A5300"),
        _ => ("#EAF3FB", "#123A5E")
    };
}
