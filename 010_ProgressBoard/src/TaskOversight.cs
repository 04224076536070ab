/*
 * Builds one person's task list by walking each project's hierarchy of major, middle and small
 * tasks, plus the project-level chat, and tagging each kept item red, orange or unseen. Collect
 * reads the hierarchy, filters items by involvement and passes each one to Add. Add skips
 * completed items, collects the reasons an item is shown and drops it if nothing applies. The
 * result is sorted by kind, due date, project name and task name. ConditionOf applies the same
 * red/orange rules without the chat, unseen or not-started checks, and the remaining helpers
 * format days and merge kinds.
 */
using System.Globalization;

namespace ProgressBoard;

// タスク一覧画面の抽出条件
//
// 表示したいタスクの条件はこれだけ。
//   - 自分が責任者か協力者
//   - かつ、赤色/オレンジ色の条件に該当
//   - または、まだ一度も見ていない（未確認）
//
// ここでは「赤/オレンジ/未確認」を判定するだけに専念する。
// 何をするとこの状態が変わるか（クリックで何が起きるか）は画面側の責務で、ここは持たない。
public static class TaskOversight
{
    // 期限がもうこの日数以内ならオレンジにする。
    // 重要度 A は 10 日前から見せる。
    public const int OrangeDaysA = 10;

    // B は 5 日前から見せる。
    public const int OrangeDaysB = 5;

    /// <summary>
    /// seenOf takes a task id and returns the last-seen timestamp that Add compares against the
    /// task's LastChangedAt. Involvement means being the responsible person or a participant, or
    /// being the project creator when the item has no responsible person and no non-blank
    /// participant.
    /// </summary>
    public static IReadOnlyList<Row> Collect(
        IEnumerable<ProjectData> projects,
        ProgressStepSettings steps,
        string me,
        DateOnly today,
        Func<Guid, string> seenOf,
        Func<string, string>? normalize = null,
        Func<string, string?>? chatSeenOf = null)
    {
        // who is built with the same normalize that Involved applies to responsible and
        // participant names, so both sides of the comparison are treated alike.
        normalize ??= x => (x ?? "").Trim();
        // チャットの既読位置はチャットごとのキーで引く。指定がなければ何も読んでいない扱い。
        chatSeenOf ??= _ => null;
        me = (me ?? "").Trim();
        var who = normalize(me);
        var rows = new List<Row>();
        // A blank person returns an empty list before any project is enumerated.
        if (who.Length == 0) return rows;

        foreach (var p in projects ?? Array.Empty<ProjectData>())
        {
            ProjectHierarchyState h;
            // If a project's hierarchy cannot be read, that project is skipped so the rest of the
            // list is still built.
            try { h = ProjectHierarchyCompatibility.Read(p, steps); }
            catch (Exception) { continue; }
            var creator = normalize(p.Creator ?? "");

            // 案件チャットは階層の外にあるので、相手から届いた Push があれば案件単位で 1 行、種別"P"の赤として出す。
            var projectPush = ProjectChatReadMarks.PushedToMe(ProjectHierarchyCompatibility.ProjectChatShown(h), chatSeenOf(ProjectChatReadMarks.Key(p, null)), me).Count();
            // This row is added without any involvement check. It has a null Task, priority 0 and
            // is always Red, so RedOrange later filters it out.
            if (projectPush > 0)
            {
                rows.Add(new Row(p, null, "P", ProjectHierarchyCompatibility.ProjectChatName(h), "",
                     MemberCount(p), (p.EffectiveEndDate ?? "").Trim(), Rank.Normalize(p.Importance), 0,
                    Kind.Red, false, false, ProjectTaskDisplayState.Normal,
                    new[] { "相手からPush" }, projectPush, 0));
            }

            foreach (var m in h.Majors)
            {
                // Importance inherits downward. For example, if the major task and small task are
                // blank and the project is "A", the small task is treated as "A".
                var mImp = First(m.Importance, p.Importance);
                // Majors always pass priority 0. Only middle tasks carry their own Priority.
                if (Involved(m.Responsible, m.Participants))
                    Add(rows, p, new ProjectTaskRef(m.MajorId, default, default), "L",
                        m.Name, m.Responsible, m.Participants.Count, m.DueDate, mImp, 0,
                        m.State, m.CreatedAt, today, seenOf(m.MajorId), ProjectHierarchyCompatibility.TaskChatShown(h, m), chatSeenOf, me);

                foreach (var mi in m.Middles)
                {
                    var iImp = First(mi.Importance, mImp);
                    if (Involved(mi.Responsible, mi.Participants))
                        Add(rows, p, new ProjectTaskRef(m.MajorId, mi.MiddleId, default), "M",
                            mi.Name, mi.Responsible, mi.Participants.Count, mi.DueDate, iImp, mi.Priority,
                            mi.State, mi.CreatedAt, today, seenOf(mi.MiddleId), ProjectHierarchyCompatibility.TaskChatShown(h, mi), chatSeenOf, me);

                    foreach (var s in mi.SmallTasks)
                    {
                        // A small task is added only when the person is involved, regardless of
                        // whether they are involved in its parent.
                        if (!Involved(s.Responsible, s.Participants)) continue;
                        Add(rows, p, new ProjectTaskRef(m.MajorId, mi.MiddleId, s.SmallTaskId), "S",
                            s.Name, s.Responsible, s.Participants.Count, s.DueDate, First(s.Importance, iImp), 0,
                            s.State, s.CreatedAt, today, seenOf(s.SmallTaskId), ProjectHierarchyCompatibility.TaskChatShown(h, s), chatSeenOf, me);
                    }
                }
            }

            // 責任者か協力者が自分のもの。どちらも指定がなければ、案件の作成者が自分のとき。
            bool Involved(string responsible, IEnumerable<string> participants)
                => normalize(responsible ?? "") == who
                   || (participants ?? Array.Empty<string>()).Any(q => normalize(q ?? "") == who)
                   || (string.IsNullOrWhiteSpace(responsible)
                       && !(participants ?? Array.Empty<string>()).Any(q => !string.IsNullOrWhiteSpace(q))
                       && creator.Length > 0 && creator == who);
        }

        // Kind sorts in enum order: Red, then Orange, then Unseen. A missing or unparseable due
        // date maps to MaxValue, which places it last within its kind.
        return rows
            .OrderBy(x => x.Kind)
            .ThenBy(x => DateOnly.TryParseExact(x.DueDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d) ? d : DateOnly.MaxValue)
            .ThenBy(x => x.Project.Name, StringComparer.CurrentCulture)
            .ThenBy(x => x.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    // 赤/オレンジだけを「条件」として判定する。未確認はここでは入れない。
    public static Kind? ConditionOf(string importance, string due, ProjectTaskStateInfo? state, DateOnly today)
    {
        // 完了したものは条件の対象にしない。
        if (state?.Completed == true || state?.ForceCompleted == true) return null;

        var imp = Rank.Normalize(importance);
        var hasDue = DateOnly.TryParseExact((due ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d);
        // Without a due date, days is int.MaxValue. For example, a due date 3 days ahead gives 3,
        // and yesterday gives -1, which counts as overdue.
        var days = hasDue ? d.DayNumber - today.DayNumber : int.MaxValue;
        bool overdue = hasDue && days < 0;

        // 赤
        if (state?.ProblemOpen == true || overdue || imp == "S") return Kind.Red;

        // オレンジ
        if (imp == "A" && hasDue && days <= OrangeDaysA) return Kind.Orange;
        // With a due date 7 days ahead, "A" turns orange because 7 ≤ 10, while "B" returns null
        // because 7 > 5.
        if (imp == "B" && hasDue && days <= OrangeDaysB) return Kind.Orange;

        return null;
    }

    /// <summary>
    /// Keeps only hierarchy task rows, dropping both the project-chat rows and Unseen rows.
    /// </summary>
    public static IReadOnlyList<Row> RedOrange(IEnumerable<Row> rows)
        => (rows ?? Array.Empty<Row>()).Where(x => x.Task != null && (x.Kind == Kind.Red || x.Kind == Kind.Orange)).ToList();

    // 残日数を表示用の文にする。締切なしなら「期限なし」。
    public static string DaysText(string due, DateOnly today)
    {
        var d = DaysLeft(due, today);
        // For example, -2 gives "2日過ぎ", 0 gives "今日まで", and 4 gives "あと4日".
        return d is null ? "期限なし" : d < 0 ? $"{-d}日過ぎ" : d == 0 ? "今日まで" : $"あと{d}日";
    }

    /// <summary>
    /// Returns null unless the trimmed text is exactly in yyyy-MM-dd form.
    /// </summary>
    public static int? DaysLeft(string due, DateOnly today)
        => DateOnly.TryParseExact((due ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var d)
            ? d.DayNumber - today.DayNumber : null;

    // 赤が優先で、次にオレンジ。
    public static Kind? Worse(Kind? a, Kind? b)
        => a == Kind.Red || b == Kind.Red ? Kind.Red
           : a == Kind.Orange || b == Kind.Orange ? Kind.Orange : null;

    /// <summary>
    /// Only members with a non-blank display name are counted. A null list counts as 0.
    /// </summary>
    static int MemberCount(ProjectData project)
        => (project.Members ?? new List<ProjectMember>())
           .Count(x => !string.IsNullOrWhiteSpace(x.DisplayName));

    /// <summary>
    /// The chosen value is trimmed. A null fallback becomes "".
    /// </summary>
    static string First(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? (fallback ?? "").Trim() : value.Trim();

    static void Add(List<Row> rows, ProjectData project, ProjectTaskRef task, string badge, string name,
        string responsible, int members, string due, string importance, int priority,
        ProjectTaskStateInfo? state, string createdAt, DateOnly today,
        string seen, List<ProjectChatMessage> chat, Func<string, string?> chatSeenOf, string me)
    {
        // 完了したタスクは一覧に出さない。
        if (state?.Completed == true || state?.ForceCompleted == true) return;

        var imp = Rank.Normalize(importance);
        var hasDue = DateOnly.TryParseExact((due ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d);
        int days = hasDue ? d.DayNumber - today.DayNumber : int.MaxValue;

        bool overdue = hasDue && days < 0;

        // 最終更新がこれより後なら自分は見ていない。
        var touched = state?.LastChangedAt ?? "";
        // This is an ordinal string comparison, so stored timestamps must sort lexically in time
        // order. An empty change time is never unseen, and a null seen value makes any change time
        // count as unseen.
        var unseen = touched.Length > 0 && string.CompareOrdinal(touched, seen ?? "") > 0;

        // ここから先は「どの条件で出したか」を理由として積む。
        string chatKey = chatSeenOf(ProjectChatReadMarks.Key(project, task));
        // Push and unread counts are both read from the same chat read position for this task.
        var pushed = ProjectChatReadMarks.PushedToMe(chat ?? new(), chatKey, me).Count();
        var unread = ProjectChatReadMarks.Unread(chat ?? new(), chatKey, me).Count();
        var reasons = new List<string>();

        // Every red cause that applies adds its own reason. The orange checks run only when no red
        // cause matched, and not-started is checked only when no other condition has applied.
        Kind? kind = null;
        if (pushed > 0) { kind = Kind.Red; reasons.Add("相手からPush"); }
        if (state?.ProblemOpen == true) { kind = Kind.Red; reasons.Add("問題発生"); }
        if (overdue) { kind = Kind.Red; reasons.Add("期限超過"); }
        if (imp == "S") { kind = Kind.Red; reasons.Add("重要度S"); }
        // The reason text carries the day count, for example "期限まで3日", and can be 0 on the due
        // date itself.
        if (kind is null && imp == "A" && hasDue && days <= OrangeDaysA) { kind = Kind.Orange; reasons.Add($"期限まで{days}日"); }
        if (kind is null && imp == "B" && hasDue && days <= OrangeDaysB) { kind = Kind.Orange; reasons.Add($"期限まで{days}日"); }
        if (kind is null && ProjectHierarchyCompatibility.DisplayStateOf(state, createdAt, today) == ProjectTaskDisplayState.NotStarted)
        { kind = Kind.Orange; reasons.Add("未着手"); }
        // Unseen alone yields Kind.Unseen without adding any reason.
        if (unseen) kind ??= Kind.Unseen;

        // Unread chat always adds its reason, even when the kind was already set to Red or Orange.
        if (unread > 0) { kind ??= Kind.Unseen; reasons.Add($"未確認チャット {unread}件"); }

        if (kind is null) return; // どれにも当てはまらない＝表示しない

        rows.Add(new Row(project, task, badge, name ?? "", responsible ?? "", members,
            (due ?? "").Trim(), imp, priority, kind.Value, overdue, unseen,
            ProjectHierarchyCompatibility.DisplayStateOf(state, createdAt, today), reasons, pushed, unread));
    }

    /// <summary>
    /// The declaration order sets the sort order used in Collect.
    /// </summary>
    public enum Kind { Red, Orange, Unseen }

    /// <summary>
    /// Overdue and Unseen are kept as separate flags from Kind, so a Red row can still be marked
    /// unseen.
    /// </summary>
    public sealed record Row(ProjectData Project, ProjectTaskRef Task,
        string Badge, string Name, string Responsible, int MemberCount,
        string DueDate, string Importance, int Priority,
        Kind Kind, bool Overdue, bool Unseen,
        ProjectTaskDisplayState Display,
        IReadOnlyList<string> Reasons,
        int PushCount = 0, int UnreadChat = 0);
}
