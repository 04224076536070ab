namespace ProgressBoard;

/// <summary>
/// 階層のチャット（案件・L/M/Sタスク）の既読の印。<see cref="ReadMarks"/> の中に、チャットごとの鍵で
/// 最後に読んだ発言の時刻を置く。自分の発言は未読に数えない。
/// </summary>
public static class ProjectChatReadMarks
{
    /// <summary>チャットの鍵。task が null なら案件のチャット。</summary>
    public static string Key(ProjectData project, ProjectTaskRef? task)
    {
        // Each level uses only its deepest non-empty id, the same rule as ProjectTaskRef.Level.
        var key = "chat:" + project.ProjectId.ToString("D");
        if (task is null) return key;
        var id = task.SmallTaskId != Guid.Empty ? task.SmallTaskId : task.MiddleId != Guid.Empty ? task.MiddleId : task.MajorId;
        return key + ":" + id.ToString("D");
    }

    /// <summary>
    /// Null means nothing has been read yet, in which case Unread counts every message from others.
    /// Unread compares At with seen ordinally, so At must be text that sorts in time order.
    /// </summary>
    public static string? SeenOf(ReadMarks marks, string key) =>
        marks.LastRead.TryGetValue(key, out var seen) ? seen : null;

    /// <summary>読んだ印より後の、ほかの人の発言。</summary>
    public static IEnumerable<ProjectChatMessage> Unread(IEnumerable<ProjectChatMessage> chat, string? seen, string me) =>
        chat.Where(m => !string.Equals((m.By ?? "").Trim(), (me ?? "").Trim(), StringComparison.Ordinal)
            && (string.IsNullOrEmpty(seen) || string.CompareOrdinal(m.At ?? "", seen) > 0));

    /// <summary>未読のうち、宛先に自分が入っているもの。</summary>
    public static IEnumerable<ProjectChatMessage> PushedToMe(IEnumerable<ProjectChatMessage> chat, string? seen, string me) =>
        Unread(chat, seen, me).Where(m => (m.To ?? new()).Contains((me ?? "").Trim(), StringComparer.Ordinal));

    /// <summary>今ある発言をすべて読んだ印にする。時刻のある発言が無ければ何もしない。</summary>
    public static void MarkRead(ProjectData project, ProgressStepSettings steps, ProjectTaskRef? task, ReadMarks marks)
    {
        // An empty chat yields "" through DefaultIfEmpty, and the early return then leaves the
        // marks unchanged.
        var latest = ProjectHierarchyCompatibility.ChatOf(project, steps, task!)
            .Select(m => m.At ?? "").DefaultIfEmpty("").Max(StringComparer.Ordinal) ?? "";
        if (latest.Length == 0) return;
        marks.LastRead[Key(project, task)] = latest;
        // The marks are saved right away, not batched.
        marks.Save();
    }
}
