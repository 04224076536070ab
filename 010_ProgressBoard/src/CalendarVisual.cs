/*
 * Turns calendar events into display decisions for a WPF calendar: which events fill a person's
 * day, whether that day is busy, and which resource key colours cells, event lines and day labels.
 * The background choice builds on the owner-deadline and busy checks, and shared events get a
 * badge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using ProgressBoard.Application.Scheduling;

namespace ProgressBoard;

public static class CalendarVisual
{
    public static bool CanChooseViewer(string? person) => RequestLogic.IsAdmin(person ?? "");
    public static bool IsBusy(IEnumerable<CalendarEvent> items) => items.Count() >= 3;

    /// <summary>
    /// A named person is busy with three or more events that list them as owner; for "みんな", one
    /// owner reaching three is enough, so A with 2 and B with 3 is busy but 2 each is not.
    /// </summary>
    public static bool IsBusyFor(IEnumerable<CalendarEvent> items, string person)
    {
        var source = items.ToList();
        if (!string.Equals(person, "みんな", StringComparison.Ordinal))
        {
            return source.Count(x => CalendarLogic.EventOwners(x).Contains(person?.Trim() ?? "", StringComparer.Ordinal)) >= 3;
        }

        var owners = source
            .SelectMany(x => CalendarLogic.EventOwners(x).Select(owner => (Owner: owner, Item: x)))
            .GroupBy(x => x.Owner, StringComparer.Ordinal);
        return owners.Any(group => group.Count() >= 3);
    }

    /// <summary>
    /// Needs no owner entry: a "完了期日" event counts when its project, matched by name, was created
    /// by this person, with both names trimmed.
    /// </summary>
    public static bool IsOwnerEnd(CalendarEvent item, string person, BoardData data)
        => item.Kind == "完了期日" && data.Projects.Any(p => p.Name == item.ProjectName && string.Equals(p.Creator?.Trim(), person?.Trim(), StringComparison.Ordinal));
    public static bool IsOwnTaskDue(CalendarEvent item, string person)
        => item.Kind == "タスクの期限" && CalendarLogic.EventOwners(item).Contains(person?.Trim() ?? "", StringComparer.Ordinal);
    public static List<CalendarEvent> ForPersonDay(IEnumerable<CalendarEvent> source, string person, DateTime day, BoardData data)
        => source.Where(x => CalendarLogic.IsOn(x, day) && (CalendarLogic.EventOwners(x).Contains(person, StringComparer.Ordinal) || IsOwnerEnd(x, person, data))).ToList();
    /// <summary>
    /// The order sets priority: the person's own project end date beats busy, and busy beats
    /// weekend shading.
    /// </summary>
    public static string CellBackground(IEnumerable<CalendarEvent> items, string person, DateTime day, BoardData data)
    {
        var list = items.ToList();
        if (list.Any(x => IsOwnerEnd(x, person, data))) return "OwnerBg";
        if (IsBusyFor(list, person)) return "BusyBg";
        return CalendarLogic.IsWeekend(day) ? "MutedBg" : "CardBg";
    }
    /// <summary>
    /// Lateness overrides the kind.
    /// </summary>
    public static string EventLine(CalendarEvent item)
        => item.IsLate ? "ProgressNgLine" : item.Kind switch { "完了期日" => "OwnerLine", "タスクの期限" => "ProgressNgLine", "対応日" => "ProgressDueSoonLine", _ => "ProgressNormalLine" };
    public static UIElement WithFromOtherBadge(TextBlock text, ScheduleAppearance look, bool compact = false)
    {
        // Events that are not from another source return the same TextBlock, unwrapped.
        if (!look.FromOther) return text;
        // 共有予定は名前ではなく形と文字で判別できます。色覚差や利用者の表示設定の影響を受けにくくします。
        var key = look.ShowOtherMark ? "ScheduleOtherInk" : "ScheduleTaskInk";
        // FindResource throws if the key is missing, so both ink keys must exist in application
        // resources.
        var brush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(key);
        var badge = new TextBlock { Text = "\uE77B", FontFamily = new("Segoe MDL2 Assets"), FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Foreground = brush, Margin = new(0, 0, 3, 0) };
        if (!compact)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 1, 0, 0), Children = { badge, new TextBlock { Text = look.Label, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Foreground = brush } } };
            AutomationProperties.SetName(row, look.Label);
            return new StackPanel { Children = { text, row } };
        }
        var panel = new DockPanel();
        DockPanel.SetDock(badge, System.Windows.Controls.Dock.Left);
        panel.Children.Add(badge);
        panel.Children.Add(text);
        // The name joins label and text so screen readers hear the source that the badge shows.
        AutomationProperties.SetName(panel, look.Label + " " + text.Text);
        return panel;
    }
    /// <summary>
    /// Out-of-period days stay faint whatever the weekday.
    /// </summary>
    public static string DayInk(DateTime day, bool inPeriod) => !inPeriod ? "InkFaint" : day.DayOfWeek switch { DayOfWeek.Sunday => "CalendarSundayInk", DayOfWeek.Saturday => "CalendarSaturdayInk", _ => "Ink" };
}
