namespace ProgressBoard;

/// <summary>
/// 本人宛ての受信箱（階層の分）。L/M/Sタスクと案件のチャットで、自分あてに届いてまだ読んでいないものは
/// 「未回答」、自分が担当のタスクが読んだ後に変わったものは「未既読」。旧い残件の行（<see cref="MyInbox"/>）と合わせて一覧にする。
/// </summary>
public static class MyInboxHierarchy
{
    /// <summary>受信箱の一行。Task が null なら案件そのもの。Legacy があれば旧い残件の行。</summary>
    public sealed record Item(ProjectData Project, ProjectTaskRef? Task, string Kind, string Title, string Text, int? Days,
        string Source, MyInbox.Row? Legacy = null);

    private static IEnumerable<(ProjectTaskRef Ref, IProjectTaskEntry Entry, string Due, bool Deleted)> Entries(ProjectHierarchyState state)
    {
        foreach (var l in state.Majors)
        {
            yield return (new ProjectTaskRef(l.MajorId), l, l.DueDate, l.Deleted);
            foreach (var m in l.Middles)
            {
                yield return (new ProjectTaskRef(l.MajorId, m.MiddleId), m, m.DueDate, l.Deleted || m.Deleted);
                foreach (var s in m.SmallTasks)
                    yield return (new ProjectTaskRef(l.MajorId, m.MiddleId, s.SmallTaskId), s, s.DueDate, l.Deleted || m.Deleted || s.Deleted);
            }
        }
    }

    /// <summary>読める案件の階層（読めない案件は飛ばす）。</summary>
    private static IEnumerable<(ProjectData Project, ProjectHierarchyState State)> States(IEnumerable<ProjectData>? projects, ProgressStepSettings steps)
    {
        foreach (var project in projects ?? Array.Empty<ProjectData>())
        {
            ProjectHierarchyState state;
            try { state = ProjectHierarchyCompatibility.Read(project, steps); }
            catch (Exception) { continue; }
            yield return (project, state);
        }
    }

    private static bool Open(IProjectTaskEntry entry) => !entry.State.Completed && !entry.State.ForceCompleted;

    private static string SeenKey(ProjectTaskRef task) =>
        "hier:" + (task.SmallTaskId != Guid.Empty ? task.SmallTaskId : task.MiddleId != Guid.Empty ? task.MiddleId : task.MajorId).ToString("D");

    public static IReadOnlyList<Item> Collect(IEnumerable<ProjectData> projects, ProgressStepSettings steps, ReadMarks? marks,
        string person, DateTime today)
    {
        var me = (person ?? "").Trim();
        var items = new List<Item>();
        if (me.Length == 0) return items;
        foreach (var (project, state) in States(projects, steps))
        {
            string? Seen(string key) => marks is null ? null : ProjectChatReadMarks.SeenOf(marks, key);
            if (ProjectChatReadMarks.PushedToMe(ProjectHierarchyCompatibility.ProjectChatShown(state),
                    Seen(ProjectChatReadMarks.Key(project, null)), me).LastOrDefault() is { } projectPush)
                items.Add(new Item(project, null, MyInbox.Unanswered, project.Name, projectPush.Text, Rank.DaysLeft(project.EffectiveEndDate, today), "chat"));
            foreach (var (task, entry, due, deleted) in Entries(state))
            {
                if (deleted || !Open(entry)) continue;
                var days = Rank.DaysLeft(due, today);
                var chat = ProjectHierarchyCompatibility.TaskChatShown(state, entry);
                if (ProjectChatReadMarks.PushedToMe(chat, Seen(ProjectChatReadMarks.Key(project, task)), me).LastOrDefault() is { } push)
                    items.Add(new Item(project, task, MyInbox.Unanswered, entry.Name, push.Text, days, "chat"));
                else if (string.Equals(entry.Responsible?.Trim(), me, StringComparison.Ordinal)
                    && entry.State.LastChangedAt is { Length: > 0 } changed
                    && string.CompareOrdinal(changed, Seen(SeenKey(task)) ?? "") > 0)
                    items.Add(new Item(project, task, MyInbox.Unread, entry.Name, entry.State.History.LastOrDefault()?.Kind ?? "", days, "state"));
            }
        }
        return items.OrderBy(x => x.Days ?? int.MaxValue).ToList();
    }

    /// <summary>旧い残件の行と階層の行を合わせた一覧（期日の近い順）。</summary>
    public static IReadOnlyList<Item> CollectAll(BoardData data, ReadMarks marks, string person, DateTime now, ProgressStepSettings steps) =>
        MyInbox.Collect(data.Projects, marks, person, now.Date)
            .Select(r => new Item(r.Project, null, r.Kind, r.Title, r.Text, r.Days, "old", r))
            .Concat(Collect(data.Projects, steps, marks, person, now.Date))
            .OrderBy(x => x.Days ?? int.MaxValue).ToList();

    /// <summary>自分が担当で、終わっていないタスク。</summary>
    public static IReadOnlyList<Item> ResponsibleOpen(IEnumerable<ProjectData> projects, ProgressStepSettings steps, string person, DateTime today)
    {
        var me = (person ?? "").Trim();
        var items = new List<Item>();
        if (me.Length == 0) return items;
        foreach (var (project, state) in States(projects, steps))
            foreach (var (task, entry, due, deleted) in Entries(state))
                if (!deleted && Open(entry) && string.Equals(entry.Responsible?.Trim(), me, StringComparison.Ordinal))
                    items.Add(new Item(project, task, "担当", entry.Name, "", Rank.DaysLeft(due, today), "responsible"));
        return items.OrderBy(x => x.Days ?? int.MaxValue).ToList();
    }

    public static string Notice(IReadOnlyList<Item> items, string person)
    {
        if (items.Count == 0) return $"{person}さんあてのお知らせはありません。";
        var late = items.Count(x => x.Days is < 0);
        return $"{person}さんあてのお知らせは {items.Count} 件" + (late > 0 ? $"（期日を過ぎたもの {late} 件）。" : "。");
    }

    /// <summary>開いた行を読んだ印にする（チャットは最後の発言まで、タスクはその時の最終更新まで）。</summary>
    public static void MarkOpened(Item item, ProgressStepSettings steps, ReadMarks marks)
    {
        if (item.Legacy is { } legacy) { marks.MarkRead(legacy.Task); return; }
        ProjectChatReadMarks.MarkRead(item.Project, steps, item.Task, marks);
        if (item.Task is { } task && ProjectHierarchyCompatibility.StateOf(item.Project, steps, task)?.LastChangedAt is { Length: > 0 } changed)
        {
            marks.LastRead[SeenKey(task)] = changed;
            marks.Save();
        }
    }

    /// <summary>画面確認用の見本（一件の案件に、自分あてのチャットが一つ）。</summary>
    public static BoardData RenderSample(out string me)
    {
        me = "見本 太郎";
        var steps = ProgressStepSettings.Default();
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "見本の案件", EndDate = DateTime.Today.AddDays(5).ToString("yyyy-MM-dd") };
        ProjectHierarchyCompatibility.TryAddMajor(project, steps, "現地調査", out _);
        var major = ProjectHierarchyCompatibility.Read(project, steps).Majors.First();
        ProjectHierarchyCompatibility.TryPostChat(project, steps, new ProjectTaskRef(major.MajorId), "日程を決めてください。", "見本 花子", new[] { me }, true, out _);
        return new BoardData { Projects = { project } };
    }
}
