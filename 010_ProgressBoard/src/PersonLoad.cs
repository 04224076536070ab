namespace ProgressBoard;

/// <summary>
/// 頼む相手の手のふさがり具合（タスク依頼画面）。かかえている件数・急ぎ・期限切れ・返事待ち・
/// 自分から頼んでいる件数と、今日から1週間の予定の数。
/// </summary>
public static class PersonLoad
{
    public sealed record Day(DateTime Date, int Count, bool IsToday, bool IsWeekend);

    public sealed record Summary(string Person, int Open, int Urgent, int Overdue, int WaitingReply,
        int WithMe, int LeftWithMe, IReadOnlyList<Day> Week)
    {
        /// <summary>かかえている件数が上限に届いている（上限を定めない時は届かない）</summary>
        public bool IsBusy => Person.Length > 0 && TaskRuleMaster.Current.HasLimit && Open >= TaskLimit.Limit;

        public string Line => Person.Length == 0
            ? "相手を選ぶと、その人の手のふさがり具合が出ます。"
            : $"{Person} さんは いま {Open} 件かかえています（急ぎ {Urgent}・期限切れ {Overdue}・返事待ち {WaitingReply}）。";

        public string LeftLine { get; init; } = "";
    }

    /// <summary>選べる相手：どれかのプロジェクトに名前の出る人。</summary>
    public static IReadOnlyList<string> People(BoardData data)
        => (data?.Projects ?? new List<ProjectData>()).SelectMany(CalendarLogic.MembersOf)
            .Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.CurrentCulture).ToList();

    public static Summary Of(BoardData data, IReadOnlyList<CalendarEvent> events, string person, string me, DateTime today)
    {
        var who = (person ?? "").Trim();
        var week = Enumerable.Range(0, 7).Select(i => today.Date.AddDays(i))
            .Select(d => new Day(d, who.Length == 0 ? 0 : CalendarLogic.WeekCell(events ?? Array.Empty<CalendarEvent>(), who, d).Count,
                d == today.Date, CalendarLogic.IsWeekend(d)))
            .ToList();
        if (who.Length == 0) return new Summary("", 0, 0, 0, 0, 0, 0, week);
        var names = AltaRo.NwsNames.Current("プロジェクト管理");
        var key = names.Normalize(who);
        // Done and parked tasks are not carried; the same rule as TaskLimit's count.
        var open = (data?.Projects ?? new List<ProjectData>()).SelectMany(p => p.Tasks ?? new List<TaskData>())
            .Where(t => !t.IsDone && !TaskLimit.IsParked(t) && string.Equals(names.Normalize(t.Assignee ?? ""), key, StringComparison.Ordinal))
            .ToList();
        var withMe = TaskLimit.CountBetween(data, me, who);
        var left = TaskRuleMaster.Current.HasLimit ? TaskLimit.Limit - withMe : int.MaxValue;
        return new Summary(who, open.Count, open.Count(t => Rank.IsUrgent(t.Rank)),
            open.Count(t => Rank.IsOverdue(t.DueDate, today)), PileUp.Collect(data, who, today).Count,
            withMe, left, week)
        { LeftLine = TaskLimit.StatusLine(data, me, who) };
    }
}
