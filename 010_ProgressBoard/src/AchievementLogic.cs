/*
 * Counts, for each assignee of a project, the distinct calendar days found in the handle dates of
 * their tasks. Names are trimmed and compared ordinally. Blank assignees are left out, and dates
 * that CalendarLogic cannot parse are dropped.
 */
namespace ProgressBoard;

public static class AchievementLogic
{
    public static IReadOnlyDictionary<string, int> DaysByMember(ProjectData project)
        => Members(project).ToDictionary(x => x, x => DaysOf(project, x), StringComparer.Ordinal);

    public static int DaysOf(ProjectData project, string member)
        => Detail(project, member).Count;

    /// <summary>
    /// Dates are reduced to their day before Distinct, so one day recorded on two tasks counts as
    /// one day.
    /// </summary>
    public static IReadOnlyList<DateTime> Detail(ProjectData project, string member)
        => (project.Tasks ?? new List<TaskData>())
            .Where(x => string.Equals(x.Assignee?.Trim(), member?.Trim(), StringComparison.Ordinal))
            .SelectMany(x => x.HandleDatesOrLegacy())
            .Select(x => CalendarLogic.TryDate(x, out var date) ? date.Date : (DateTime?)null)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .Distinct()
            .OrderBy(x => x)
            .ToList();

    private static IEnumerable<string> Members(ProjectData project)
        => (project.Tasks ?? new List<TaskData>())
            .Select(x => x.Assignee?.Trim() ?? "")
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.CurrentCulture);
}
