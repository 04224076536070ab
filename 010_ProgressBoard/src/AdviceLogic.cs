/*
 * Builds at most five reschedule proposals for one person's tasks across all given projects. Tasks
 * count when their trimmed assignee equals the trimmed person exactly, and every parsable handling
 * date of theirs marks a day as occupied. Proposals come first from crowded days, then, task by
 * task, from late, split and single dates; Add drops any that repeat an earlier 断った AI proposal or
 * one already queued.
 */
namespace ProgressBoard;

public static class AdviceLogic
{
    public static IReadOnlyList<ScheduleRequest> Find(IEnumerable<ProjectData> projects, string person, DateTime today, IEnumerable<ScheduleRequest>? history = null)
    {
        person = person?.Trim() ?? "";
        var rows = (projects ?? Array.Empty<ProjectData>()).SelectMany(p => (p.Tasks ?? new()).Select(t => (p, t)))
            .Where(x => string.Equals(x.t.Assignee?.Trim(), person, StringComparison.Ordinal)).ToList();
        var occupied = rows.SelectMany(x => x.t.HandleDatesOrLegacy()).Select(Parse).Where(x => x.HasValue).Select(x => x!.Value.Date).ToHashSet();
        // Keys use the same "task:" id and yyyy-MM-dd text that Add builds, so refused pairs
        // compare equal.
        var rejected = (history ?? Array.Empty<ScheduleRequest>()).Where(x => ProductKinds.IsAiProposal(x.Kind) && x.Status == "断った").Select(x => (x.TargetId, x.WishDate)).ToHashSet();
        var result = new List<ScheduleRequest>();
        void Add(TaskData task, DateTime current, DateTime wish, string reason)
        {
            var target = "task:" + task.Id; var wishText = wish.ToString("yyyy-MM-dd");
            // The cap of five is first come, first kept, so crowded-day proposals win over
            // per-task ones.
            if (result.Count >= 5 || rejected.Contains((target, wishText)) || result.Any(x => x.TargetId == target && x.WishDate == wishText)) return;
            result.Add(new ScheduleRequest { Kind = "AIの提案", From = AltaRo.NwsNames.Current("プロジェクト管理").Apply("{AI主}"), To = person, TargetId = target, CurrentDate = current.ToString("yyyy-MM-dd"), WishDate = wishText, Reason = reason, Status = "お願い中" });
        }
        DateTime? Free(DateTime day)
        { for (int i = 1; i <= 14; i++) foreach (int s in new[] { 1, -1 }) { var c = day.AddDays(i * s); if (c.Date < today.Date || c.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday || occupied.Contains(c.Date)) continue; return c.Date; } return null; }
        // Dates are not made distinct here, so one task listing a day twice counts twice toward
        // three.
        foreach (var g in rows.SelectMany(x => x.t.HandleDatesOrLegacy().Select(d => (x.p, x.t, day: Parse(d))))
            .Where(x => x.day.HasValue).GroupBy(x => x.day!.Value.Date).Where(x => x.Count() >= 3).OrderBy(x => x.Key))
            { var free = Free(g.Key); if (free.HasValue) Add(g.Last().t, g.Key, free.Value, $"{g.Key:M/d} に{g.Count()}件あります。{free.Value:M/d} が空いています"); }
        foreach (var x in rows)
        {
            var dates = x.t.HandleDatesOrLegacy().Select(Parse).Where(d => d.HasValue).Select(d => d!.Value.Date).Distinct().OrderBy(d => d).ToList();
            foreach (var d in dates) { var due = Parse(x.t.DueDate); if (due.HasValue && d > due.Value) Add(x.t, d, due.Value, $"{d:M/d} の対応では、期限（{due.Value:M/d}）に間に合いません"); }
            // A gap of more than one day between sorted dates, such as 3/1 and 3/5, proposes
            // moving 3/5 to 3/1.
            if (dates.Count >= 2 && dates.Zip(dates.Skip(1), (a, b) => (b - a).Days).Any(z => z > 1)) Add(x.t, dates[^1], dates[0], $"{dates[0]:M/d} と {dates[^1]:M/d} に分かれています。まとめられませんか");
            if (dates.Count == 1) { var free = Free(dates[0]); if (free.HasValue) Add(x.t, dates[0], free.Value, $"{free.Value:M/d} は空いています。こちらに移せませんか"); }
        }
        return result.Take(5).ToList();
    }
    /// <summary>
    /// Null when the text does not parse; the time part is dropped.
    /// </summary>
    static DateTime? Parse(string value) => CalendarLogic.TryDate(value, out var result) ? result.Date : null;
}
