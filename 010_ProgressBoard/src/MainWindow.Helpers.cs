/*
 * Supplies the main window's shared helpers. Small static builders make header grids, rank chips,
 * badges, text and cards, and take their brushes from application resources by key. Other helpers
 * work out the data file path and the current person. TryOpenTaskProgress finds a project and task
 * in boardData and shows a timeline at the L, M or S level, whose callbacks open editors only
 * after TaskOpenGuard allows it. The lifecycle handlers restore and save the inbox width, and
 * clear the static Instance when the window closes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ProgressBoard.Controls;
using ProgressBoard.Views.Project;
using LandeRia;
using AltaRo;

namespace ProgressBoard;

public partial class MainWindow : Window, ICommonHeaderNavigator
{
    /// <summary>
    /// Makes three columns: a fixed 40-unit column, then two star columns that share the remaining
    /// width 2:3. With 500 units left, the split is 200 and 300, but the first column's MinWidth of
    /// 220 raises it to at least 220.
    /// </summary>
    private static System.Windows.Controls.Grid HeaderGrid()
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(40) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star), MinWidth = 220 });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(3, System.Windows.GridUnitType.Star), MinWidth = 260 });
        return grid;
    }

    private static readonly double[] ColumnWidths = { 4, 74, 0, 110, 88, 60, 26 };

    /// <summary>
    /// Uses the NgInk background when Rank.IsUrgent accepts the row's code, and Brand otherwise.
    /// The tooltip joins the importance and priority details with a full-width slash.
    /// </summary>
    private static Border RankChip(ProjectRow row) => new()
    {
        Background = R(ProgressBoard.Rank.IsUrgent(row.RankCode) ? "NgInk" : "Brand"),
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(10, 3, 10, 3),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = ProgressBoard.Rank.ImportanceDetail(row.Project.Importance) + "／" + ProgressBoard.Rank.PriorityDetail(row.Project.Priority),
        Child = new TextBlock { Text = row.RankCode, Foreground = R("White"), FontWeight = FontWeights.Bold, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center }
    };

    /// <summary>
    /// A corner radius of 13 on a 26-high badge makes the ends fully round around the number.
    /// </summary>
    private static Border Rank(int p) => new() { Background = R("Brand"), CornerRadius = new CornerRadius(13), Width = 28, Height = 26, Child = new TextBlock { Text = p.ToString(), Foreground = R("White"), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
    private static TextBlock Text(string value, double size = 14, bool bold = false) => new() { Text = value, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Uses the shared NwsCard style when the application has one. Otherwise it sets matching
    /// values inline, so the card still gets a frame, padding and spacing.
    /// </summary>
    private static Border Card(UIElement child) { var border = new Border { Child = child }; if (System.Windows.Application.Current?.TryFindResource("NwsCard") is Style s) border.Style = s; else { border.Background = R("CardBg"); border.BorderBrush = R("LineStrong"); border.BorderThickness = new Thickness(1); border.CornerRadius = new CornerRadius(8); border.Padding = new Thickness(15); border.Margin = new Thickness(0, 0, 0, 9); } return border; }
    /// <summary>
    /// Starts collapsed, so the caller must show it, for example with Toggle.
    /// </summary>
    private static Border Panel() => new() { Visibility = Visibility.Collapsed, Background = R("CardBg"), BorderBrush = R("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(13), Margin = new Thickness(40, 10, 0, 0) };
    /// <summary>
    /// Only Visible becomes Collapsed; both Collapsed and Hidden become Visible.
    /// </summary>
    private static Visibility Toggle(Visibility v) => v == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// With no running Application, every brush is Transparent. When the application exists,
    /// FindResource throws on a missing key instead of falling back.
    /// </summary>
    private static Brush R(string key) => System.Windows.Application.Current is { } app ? (Brush)app.FindResource(key) : Brushes.Transparent;
    internal static string CurrentPerson
    {
        // A null or empty signed-in user falls back to the owner name that NwsNames gives for
        // AppName.
        get => VisibilityLogic.SignedInUser is { Length: > 0 } signedIn ? signedIn : NwsNames.Current(AppName).Owner;
    }

    /// <summary>
    /// The capture file is used only when all three hold: the "--画面" argument is present, the
    /// environment variable is not blank, and it names an existing file. Failing any of them gives
    /// the shared data.json.
    /// </summary>
    internal static string FindDataPath()
    {
        var path = Environment.GetEnvironmentVariable("NWS_PROGRESSBOARD_CAPTURE_DATA");
        var capture = Environment.GetCommandLineArgs().Contains("--画面", StringComparer.Ordinal)
            && !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        if (capture) return Path.GetFullPath(path!);
        return NwsPaths.SharedFile(AppName, "data.json");
    }

    /// <summary>The task an event was made for (its schedule), or null for a plain event.</summary>
    internal static Guid? WeekStripTask(CalendarEvent item) => item.TaskId == Guid.Empty ? null : item.TaskId;

    /// <summary>
    /// The secretary keeps each signed-in person's items in their own folder beside the shared data;
    /// its plans go on the shared calendar as that person's, as the calendar screen enters them.
    /// </summary>
    internal Secretary.SecretaryWindow CreateSecretaryWindow() => new(
        Secretary.SecretaryBook.FolderOf(BesideData("秘書"), ReadMarks.SignedInUserKey, CurrentPerson),
        new Secretary.SecretaryCalendar(BesideData("カレンダー.json"), new Application.Scheduling.ScheduleActor(App.User?.Id ?? 0, CurrentPerson)));

    /// <summary>
    /// MainWindow_Closed clears this only while it still points at the closing window.
    /// </summary>
    internal static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Returns null only for an unknown project. A task that cannot be described still gives a
    /// header, with empty level and task name but the customer details filled in.
    /// </summary>
    internal Views.Project.DailyReportHeader? DailyReportHeaderOf(Guid projectId, Guid taskId)
    {
        var project = boardData.Projects.FirstOrDefault(p => p.ProjectId == projectId);
        if (project == null) return null;
        var task = Views.Project.TaskProgressLocator.Describe(project, steps, taskId);
        var info = Views.Hierarchy.HierarchyScreenData.ProjectInfo(project);
        return new Views.Project.DailyReportHeader(project.Name,
            task?.level ?? "", task?.taskName ?? "",
            info.CustomerName, info.CustomerContact, info.CustomerPhone);
    }

    /// <summary>
    /// Returns false when the project, the task's location, its major, or the needed middle or
    /// small task cannot be found. Returns true once the timeline dialog has been shown.
    /// SingleOrDefault throws if two entries share an id.
    /// </summary>
    internal bool TryOpenTaskProgress(
        Guid projectId,
        Guid taskId,
        Window owner)
    {
        var project = boardData.Projects.FirstOrDefault(p => p.ProjectId == projectId);
        if (project == null) return false;
        var found = Views.Project.TaskProgressLocator.Resolve(project, steps, taskId);
        if (found == null) return false;
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
        var major = hierarchy.Majors.SingleOrDefault(x => x.MajorId == found.MajorId);
        if (major == null) return false;
        // Each local opener runs TaskOpenGuard against the window that the timeline passes in, so
        // a refused task does not open its editor.
        void openMajorTask(Guid id, Window w)
        {
            if (Views.Project.TaskOpenGuard.CanOpen(w, project, steps, id)) OpenMajor(project, id, w);
        }
        void openMiddleTask(Guid id, Window w)
        {
            if (Views.Project.TaskOpenGuard.CanOpen(w, project, steps, id)) OpenMiddle(project, major.MajorId, id, w);
        }
        void openSmallTask(Guid majorId, Guid middleId, Guid id, Window w)
        {
            if (Views.Project.TaskOpenGuard.CanOpen(w, project, steps, id)) OpenSmallTask(project, majorId, middleId, id, w);
        }
        // Checks the most specific level first. A non-empty SmallTaskId gives the S timeline.
        // Otherwise a MiddleId gives M, with child label "S", and anything else falls to L. For
        // example, MiddleId set with an empty SmallTaskId opens the M window.
        if (found.SmallTaskId != Guid.Empty)
        {
            var middle = major.Middles.SingleOrDefault(x => x.MiddleId == found.MiddleId);
            var small = middle?.SmallTasks.SingleOrDefault(x => x.SmallTaskId == found.SmallTaskId);
            if (middle == null || small == null) return false;
            // Both item callbacks open the same small task, and the child label is empty, because
            // S has no lower level.
            WindowStack.ShowDialogHidingOwner(new Views.Project.ProjectScopeTimelineWindow(
                project.Name, "Sタスク " + small.Name, "S", "",
                () => Views.Project.ProjectScopeTimelineWindow.ForSmall(project, steps, major.MajorId, middle.MiddleId, small.SmallTaskId),
                () => OpenProjectSchedule(project, ProjectScheduleScope.ForTask(project.ProjectId, major.MajorId, middle.MiddleId, small.SmallTaskId), owner),
                (_, w) => openSmallTask(major.MajorId, middle.MiddleId, small.SmallTaskId, w),
                (_, w) => openSmallTask(major.MajorId, middle.MiddleId, small.SmallTaskId, w)) { Owner = owner }, owner);
            return true;
        }
        if (found.MiddleId != Guid.Empty)
        {
            var middle = major.Middles.SingleOrDefault(x => x.MiddleId == found.MiddleId);
            if (middle == null) return false;
            // The first callback opens middle tasks, and the second opens small tasks under this
            // middle.
            WindowStack.ShowDialogHidingOwner(new Views.Project.ProjectScopeTimelineWindow(
                project.Name, "Mタスク " + middle.Name, "M", "S",
                () => Views.Project.ProjectScopeTimelineWindow.ForMiddle(project, steps, major.MajorId, middle.MiddleId),
                () => OpenProjectSchedule(project, ProjectScheduleScope.ForMiddle(project.ProjectId, major.MajorId, middle.MiddleId), owner),
                (id, w) => openMiddleTask(id, w),
                (id, w) => openSmallTask(major.MajorId, middle.MiddleId, id, w)) { Owner = owner }, owner);
            return true;
        }
        // At the L level, the callbacks open a major by id, or a middle under the major that was
        // found, with child label "M".
        WindowStack.ShowDialogHidingOwner(new Views.Project.ProjectScopeTimelineWindow(
            project.Name, "Lタスク " + major.Name, "L", "M",
            () => Views.Project.ProjectScopeTimelineWindow.ForMajor(project, steps, major.MajorId),
            () => OpenProjectSchedule(project, ProjectScheduleScope.ForMajor(project.ProjectId, major.MajorId), owner),
            (id, w) => openMajorTask(id, w),
            (id, w) => openMiddleTask(id, w)) { Owner = owner }, owner);
        return true;
    }

    /// <summary>
    /// The calendar is modal, so BuildWeekStrip runs only after it closes, which picks up edits
    /// made there.
    /// </summary>
    private void OpenMonthCalendar() { WithTaskJump(new CalendarView(boardData, steps, p => EditProjectAsync(p, this), "月表示") { Owner = this }).ShowDialog(); BuildWeekStrip(); }
    private void MonthCalendar_MouseButton(object a, MouseButtonEventArgs b) => OpenMonthCalendar();
    /// <summary>
    /// The reference check stops a closing older window from clearing the Instance of a newer one.
    /// </summary>
    private void MainWindow_Closed(object a, EventArgs b) { if (ReferenceEquals(Instance, this)) Instance = null; }
    private bool TryReloadBoard(ProjectData p, ProgressStepSettings s) => BoardCommit.TryReloadBoard(dataPath, p, s);
    /// <summary>
    /// ShowTodayDrop is queued at Background priority, so it runs after loading and layout finish.
    /// The window comes to the front when no environment user is found or NWS_FORCE_FOREGROUND is
    /// exactly "1".
    /// </summary>
    private void MainWindow_Loaded(object a, RoutedEventArgs b) { LoadInboxWidth(); ReserveSpaceForCommonOverlay(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)ShowTodayDrop); if (WhoAmI.EnvironmentUser() is null || string.Equals(Environment.GetEnvironmentVariable("NWS_FORCE_FOREGROUND"), "1", StringComparison.Ordinal)) BringToFront(); }
    private void MainWindow_Closing(object a, System.ComponentModel.CancelEventArgs b) => SaveInboxWidth();

    /// <summary>
    /// Yields each Grid child before that child's own descendants, and goes deeper only through
    /// nested Grids. Depth 1 gives the direct children only; depth 2 adds the children of child
    /// Grids. Content that is not a Grid, or depth 0, yields nothing.
    /// </summary>
    internal static IEnumerable<FrameworkElement> GridDescendants(object content, int depth) =>
        content is System.Windows.Controls.Grid grid && depth > 0
            ? grid.Children.OfType<FrameworkElement>().SelectMany(x => GridDescendants(x, depth - 1).Prepend(x))
            : Array.Empty<FrameworkElement>();
}
