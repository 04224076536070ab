/*
 * Turns a project's L and M tasks into status records and draws them as a collapsible list. Build
 * reads the hierarchy, skips deleted items, orders by DisplayOrder, and derives progress, date
 * ranges and the worst alert from the items beneath. Show renders the records into Element as one
 * head row per L, with its M buttons indented below. Collapsed L ids live in a static dictionary
 * keyed by ViewStateKey, so screens that share a key also share collapse state. A toggle redraws
 * the list by calling Show again with the same records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>
/// プロジェクトの基本情報に出す L／M の進み具合の一覧。Build が行を作り、Show が Element へ描く。
/// 行を作る所は画面の型に触れない。
/// </summary>
public sealed class ProjectStatusTimeline
{
    /// <summary>ViewStateKey ごとに、畳んだ L を覚える（開いている間だけ）。</summary>
    private static readonly Dictionary<string, HashSet<Guid>> Collapsed = new(StringComparer.Ordinal);
    /// <summary>
    /// Created on the first Element access and reused after that.
    /// </summary>
    private StackPanel? rows;

    /// <summary>
    /// Gives the share text for an L; an empty result or an unset delegate means no share is shown.
    /// </summary>
    public Func<Guid, string>? MajorShareText { get; set; }
    /// <summary>null のときは持ち分を文字だけで出す。</summary>
    public Action<Guid>? MajorShareClicked { get; set; }
    public Action<Guid, Guid>? MiddleOpened { get; set; }
    public string ViewStateKey { get; set; } = "";
    public string NoMiddlesText { get; set; } = "Mタスクはまだありません。";

    /// <summary>画面に置く部品。</summary>
    public FrameworkElement Element => rows ??= new StackPanel();

    /// <summary>
    /// 削除していない L と M を表示順に並べる。開始日は着手予定日、空なら中の一番早い日。
    /// 終了日は期日、空なら中の一番遅い日。注意は赤・オレンジのうち悪い方を上へ伝える。
    /// </summary>
    public static IReadOnlyList<HierarchyMajorStatus> Build(ProjectData project, ProgressStepSettings steps, DateOnly today)
    {
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
        return hierarchy.Majors.Where(m => !m.Deleted).OrderBy(m => m.DisplayOrder).Select(major =>
        {
            var middles = major.Middles.Where(m => !m.Deleted).OrderBy(m => m.DisplayOrder).Select(middle =>
            {
                var smalls = middle.SmallTasks.Where(s => !s.Deleted).ToList();
                // An M's alert starts from its own condition and folds in each S through Worse.
                // For importance, an S falls back to the M's value, then the L's, then the
                // project's.
                var alert = smalls.Aggregate(
                    TaskOversight.ConditionOf(Importance(middle.Importance, major.Importance, project.Importance), middle.DueDate, middle.State, today),
                    (worst, s) => TaskOversight.Worse(worst, TaskOversight.ConditionOf(Importance(s.Importance, middle.Importance, major.Importance, project.Importance), s.DueDate, s.State, today)));
                return new HierarchyMiddleStatus(middle.MiddleId, middle.Name,
                    ProjectProgressShare.Round(ProjectProgressShare.OfMiddle(middle)), middle.DueDate, middle.Responsible, smalls.Count,
                    At(middle.PlannedStart) ?? smalls.Select(s => At(s.PlannedStart)).Min(),
                    At(middle.DueDate) ?? smalls.Select(s => At(s.DueDate)).Max(),
                    alert, PlannedPeriod.MiddleOutside(major, middle) ? "期間外" : "");
            }).ToList();
            // An L's alert folds its own condition with each M's already combined alert, so a red
            // S reaches its L.
            var alert = middles.Aggregate(
                TaskOversight.ConditionOf(Importance(major.Importance, project.Importance), major.DueDate, major.State, today),
                (worst, m) => TaskOversight.Worse(worst, m.Alert));
            return new HierarchyMajorStatus(major.MajorId, major.Name,
                ProjectProgressShare.Round(ProjectProgressShare.OfMajor(project, major)), major.DueDate, major.Responsible, alert is not null,
                At(major.PlannedStart) ?? middles.Select(m => m.Start).Min(),
                At(major.DueDate) ?? middles.Select(m => m.End).Max(),
                middles, alert, middles.Any(m => m.Note.Length > 0) ? "期間外作業あり" : "");
        }).ToList();
    }

    /// <summary>
    /// Returns the first non-blank value, so a blank M and L fall through to the project's
    /// importance, and all blank gives an empty string.
    /// </summary>
    private static string Importance(params string?[] fromNearest) =>
        fromNearest.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

    /// <summary>
    /// A null from PlannedPeriod.Day stays null here, and the ?? fallbacks in Build treat it as
    /// missing.
    /// </summary>
    private static DateTime? At(string? text) => PlannedPeriod.Day(text)?.ToDateTime(TimeOnly.MinValue);

    public void Show(IReadOnlyList<HierarchyMajorStatus> status, DateTime today)
    {
        var rows = (StackPanel)Element;
        rows.Children.Clear();
        // The first Show for a key creates its set.
        if (!Collapsed.TryGetValue(ViewStateKey, out var collapsed)) Collapsed[ViewStateKey] = collapsed = new();
        foreach (var major in status)
        {
            var head = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var toggle = new Button { Content = collapsed.Contains(major.MajorId) ? "▶" : "▼", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 6, 0) };
            // Remove returns false when the L was not collapsed, so the click adds it instead; the
            // whole list is then redrawn with the same status and today.
            toggle.Click += (_, _) => { if (!collapsed.Remove(major.MajorId)) collapsed.Add(major.MajorId); Show(status, today); };
            head.Children.Add(toggle);
            head.Children.Add(Line($"L　{major.Name}　{major.ProgressPercent}%　{Range(major.Start, major.End)}　{major.Responsible}　{major.Note}", major.Alert, today, major.DueDate));
            var share = MajorShareText?.Invoke(major.MajorId) ?? "";
            if (share.Length > 0)
            {
                // Without a click handler, the share is shown as plain text.
                if (MajorShareClicked is { } click)
                {
                    var button = new Button { Content = share, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(6, 0, 0, 0) };
                    button.Click += (_, _) => click(major.MajorId);
                    head.Children.Add(button);
                }
                else head.Children.Add(new TextBlock { Text = share, Margin = new Thickness(6, 0, 0, 0) });
            }
            rows.Children.Add(head);
            // A collapsed L keeps only its head row.
            if (collapsed.Contains(major.MajorId)) continue;
            if (major.Middles.Count == 0)
                rows.Children.Add(new TextBlock { Text = NoMiddlesText, Margin = new Thickness(28, 2, 0, 0), Foreground = Brushes.Gray });
            foreach (var middle in major.Middles)
            {
                var open = new Button
                {
                    Content = Line($"M　{middle.Name}　{middle.ProgressPercent}%　{Range(middle.Start, middle.End)}　{middle.Responsible}　S {middle.SmallTaskCount}件　{middle.Note}", middle.Alert, today, middle.DueDate),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(28, 2, 0, 0),
                    Padding = new Thickness(4, 1, 4, 1),
                };
                open.Click += (_, _) => MiddleOpened?.Invoke(major.MajorId, middle.MiddleId);
                rows.Children.Add(open);
            }
        }
    }

    private static TextBlock Line(string text, TaskOversight.Kind? alert, DateTime today, string due)
    {
        // Trailing full-width spaces left by empty fields are trimmed before the days text is
        // appended; gaps inside the line stay.
        var line = new TextBlock { Text = text.TrimEnd('　') + "　" + TaskOversight.DaysText(due, DateOnly.FromDateTime(today)), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // Red shows as firebrick and orange as dark orange; otherwise the default colour is kept.
        if (alert == TaskOversight.Kind.Red) line.Foreground = Brushes.Firebrick;
        else if (alert == TaskOversight.Kind.Orange) line.Foreground = Brushes.DarkOrange;
        return line;
    }

    /// <summary>
    /// A missing side prints as empty, so a start of 4/1 with no end gives 4/1〜.
    /// </summary>
    private static string Range(DateTime? start, DateTime? end) =>
        start is null && end is null ? "" : $"{start:M/d}〜{end:M/d}";
}
