/*
 * Shows one project's schedule as a chart of rows, one bar per row, and lets the user change dates
 * by dragging or through prompt dialogs. Refresh is the central step: it takes rows from
 * ScheduleLogic, widens the date range to include the project's end dates, and rebuilds every grid
 * row and chart canvas. The drag fields are filled on mouse-down and read by the same bar's move
 * and up handlers. A release then goes either to Edit or to Apply and SaveDates. A separate form
 * saves one schedule entry through persistAsync and undoes the task's changes if that save fails.
 * Saved records that something changed, both here and in child windows, so the caller can check it
 * after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JalvoVo;
using ProgressBoard.Controls;

namespace ProgressBoard;

public partial class ScheduleWindow : Window
{
    /// <summary>
    /// The project object is changed in place by every edit path, so child windows and this window
    /// share the same data.
    /// </summary>
    readonly ProjectData project;
    readonly ProgressStepSettings steps;
    readonly string dataFolder;
    /// <summary>
    /// This is optional. When it is null, SaveSchedule_Click skips saving and counts the entry as a
    /// success; the same delegate is passed on to the document and task windows.
    /// </summary>
    readonly Func<Task<bool>> persistAsync;
    /// <summary>
    /// Rows are rebuilt by each Refresh, and PrintDocument prints whatever the last Refresh
    /// produced.
    /// </summary>
    List<ScheduleRow> rows = new();
    /// <summary>
    /// Each chart maps a date to x as (date - rangeStart) in days / days × ChartWidth, where days
    /// is the inclusive length of this range.
    /// </summary>
    DateTime rangeStart;
    DateTime rangeEnd;
    /// <summary>
    /// All date-to-pixel maths uses this width. For example, with a 31-day range a date 10 days
    /// after rangeStart sits at 10/31 × 620 ≈ 200 px.
    /// </summary>
    const double ChartWidth = 620;
    /// <summary>
    /// A press within this many pixels of either end of a bar resizes that end instead of moving
    /// the whole bar.
    /// </summary>
    const double GripWidth = 7;

    enum DragMode { None, Move, MoveStart, MoveDue }
    /// <summary>
    /// DragMode.None means no drag is active; the fields below are only meaningful while a drag is
    /// in progress.
    /// </summary>
    DragMode dragMode;
    ScheduleRow dragRow;
    Border dragBar;
    TextBlock dragLabel;
    double dragFromX;
    double dragOriginalLeft;
    double dragOriginalWidth;
    double dragPixelsPerDay;
    DateTime dragOriginalStart;
    DateTime dragOriginalDue;
    /// <summary>
    /// This stays true once any mouse move produced a non-zero day shift. A drag that returns to
    /// where it started is then still applied, not treated as a click.
    /// </summary>
    bool dragMoved;
    /// <summary>
    /// Set to true by any change made here or reported by a child window; it is never reset to
    /// false.
    /// </summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// InitializeComponent must run before any named control is touched; ShowStepBar and Refresh
    /// fill the views before the editor form is set up.
    /// </summary>
    public ScheduleWindow(ProjectData project, ProgressStepSettings steps, string dataFolder,
        Func<Task<bool>> persistAsync = null)
    {
        this.project = project;
        this.steps = steps;
        this.dataFolder = dataFolder;
        this.persistAsync = persistAsync;
        InitializeComponent();
        ImproveButtons.AttachTo(this, "プロジェクト管理", "日程",
            () => MainWindow.CurrentPerson);
        TitleText.Text = project.Name + "　線表（工程表）";
        Side.Load(project, "", dataFolder);
        // Task links in the side panel open through OpenTask, so a save there also refreshes this
        // chart.
        Side.OpenTaskRequested += OpenTask;
        ShowStepBar();
        Refresh();
        InitializeScheduleEditor();
    }

    /// <summary>
    /// Fills the schedule form. The first task item has an empty Tag, which SaveSchedule_Click
    /// reads as "no task chosen".
    /// </summary>
    void InitializeScheduleEditor()
    {
        ScheduleScopeBox.Items.Add(new ComboBoxItem { Content = "Project全体", Tag = "project" });
        ScheduleScopeBox.Items.Add(new ComboBoxItem { Content = "タスク", Tag = "task" });
        ScheduleScopeBox.SelectedIndex = 0;
        ScheduleTaskBox.Items.Add(new ComboBoxItem { Content = "対象Taskを選択", Tag = "" });
        foreach (var t in project.Tasks ?? new List<TaskData>())
            ScheduleTaskBox.Items.Add(new ComboBoxItem { Content = t.Subject, Tag = t.Id });
        ScheduleTaskBox.SelectedIndex = 0;
        ScheduleTaskBox.IsEnabled = false;
        // The member list is every task assignee plus the current person, with blanks removed and
        // duplicates dropped by ordinal comparison, in order of first appearance.
        var members = (project.Tasks ?? new List<TaskData>()).Select(x => x.Assignee)
            .Append(MainWindow.CurrentPerson).Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal).ToArray();
        foreach (var member in members) ScheduleMemberBox.Items.Add(member);
        if (members.Length > 0) ScheduleMemberBox.SelectedIndex = 0;
        // The defaults are plain text, today from 09:00 to 17:00, and SaveSchedule_Click parses
        // them back.
        ScheduleStartBox.Text = System.DateTime.Today.ToString("yyyy-MM-dd 09:00");
        ScheduleEndBox.Text = System.DateTime.Today.ToString("yyyy-MM-dd 17:00");
    }

    /// <summary>
    /// The task selector is enabled only while the selected scope item has the Tag "task".
    /// </summary>
    void ScheduleScope_Changed(object sender, SelectionChangedEventArgs e)
        => ScheduleTaskBox.IsEnabled =
            ((ScheduleScopeBox.SelectedItem as ComboBoxItem)?.Tag as string) == "task";

    /// <summary>
    /// Checks the form, then changes either the chosen task or the project's EndDate, then awaits
    /// persistAsync. Every failure shows a message and leaves the typed input in place.
    /// </summary>
    async void SaveSchedule_Click(object sender, RoutedEventArgs e)
    {
        // A missing selection falls back to project scope and an empty task id.
        var scope = (ScheduleScopeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "project";
        var taskId = (ScheduleTaskBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        if (scope == "task" && taskId.Length == 0) { ShowScheduleFailure("対象Taskを選んでください。"); return; }
        // DateTime.TryParse uses the current culture. The end must be strictly after the start, so
        // equal times are rejected.
        if (!System.DateTime.TryParse(ScheduleStartBox.Text, out System.DateTime start) ||
            !System.DateTime.TryParse(ScheduleEndBox.Text, out System.DateTime end) || start >= end)
        { ShowScheduleFailure("開始日時より後の終了日時を入力してください。入力内容は保持しています。"); return; }
        if (string.IsNullOrWhiteSpace(ScheduleContentBox.Text))
        { ShowScheduleFailure("作業内容を入力してください。入力内容は保持しています。"); return; }
        var member = ScheduleMemberBox.Text.Trim();
        Action rollback = null;
        if (scope == "task")
        {
            var task = (project.Tasks ?? new List<TaskData>()).FirstOrDefault(x => x.Id == taskId);
            if (task == null) { ShowScheduleFailure("対象Taskを再確認してください。保存は行っていません。"); return; }
            // The four fields are captured before they are changed, so that rollback can restore
            // exactly these values.
            var (oldStart, oldDue, oldAssignee, oldDetail) = (task.StartDate, task.DueDate, task.Assignee, task.Detail);
            rollback = () =>
            {
                task.StartDate = oldStart; task.DueDate = oldDue;
                task.Assignee = oldAssignee; task.Detail = oldDetail;
            };
            // Only the date part is stored, so the times on the form are dropped; a 09:00 start
            // becomes just its yyyy-MM-dd.
            task.StartDate = start.ToString("yyyy-MM-dd"); task.DueDate = end.ToString("yyyy-MM-dd");
            task.Assignee = member;
            // New content replaces an empty detail, or is added on a new line below existing
            // detail.
            task.Detail = string.IsNullOrWhiteSpace(task.Detail) ? ScheduleContentBox.Text.Trim() :
                task.Detail + Environment.NewLine + ScheduleContentBox.Text.Trim();
            task.Touch();
        }
        else project.EndDate = end.ToString("yyyy-MM-dd");
        // A false result from persistAsync runs the captured rollback when there is one, and stops
        // before Saved is set.
        if (persistAsync != null && !await persistAsync())
        { rollback?.Invoke(); ShowScheduleFailure("保存を完了できませんでした。入力内容は保持しています。"); return; }
        // The earlier failure text is hidden, and the chart is redrawn to show the new dates.
        Saved = true;
        ScheduleFailureText.Visibility = Visibility.Collapsed;
        Refresh();
    }

    void ShowScheduleFailure(string message)
    {
        ScheduleFailureText.Text = message;
        ScheduleFailureText.Visibility = Visibility.Visible;
    }

    void ScheduleHelp_Click(object sender, RoutedEventArgs e)
        => MessageBox.Show(this, "対象、担当者、開始・終了日時、作業内容を入力して保存します。失敗時は入力を保持し、業務データは更新しません。", "日程登録の利用方法");

    /// <summary>
    /// Only sets the result text, based on whether the input is blank.
    /// </summary>
    void ScheduleAiSend_Click(object sender, RoutedEventArgs e)
        => ScheduleAiResult.Text = string.IsNullOrWhiteSpace(ScheduleAiInput.Text)
            ? "相談内容を入力してください。" : "相談内容を保持しました。権限済みProject情報だけを対象にします。";

    void ScheduleAiOpen_Click(object sender, RoutedEventArgs e)
        => new ProjectAiChatWindow(project) { Owner = this }.ShowDialog();

    void ScheduleAiWorkspace_Click(object sender, RoutedEventArgs e)
        => new ProjectAiChatWindow(project, null, ScheduleAiWorkspaceInput.Text, true)
            { Owner = this }.ShowDialog();

    /// <summary>
    /// Rebuilds the step bar and the pending-task count. Clicking a step opens it through
    /// OpenDocument.
    /// </summary>
    void ShowStepBar()
    {
        StepBarPanel.Children.Clear();
        // Counts tasks that are not done; a null task list counts as zero.
        int pending = (project.Tasks ?? new List<TaskData>()).Count(t => !t.IsDone);
        TaskButton.Content = $"残件（{pending}）";
        var bar = ProgressBars.Build(project, pending, steps, id => OpenDocument(id),
            () => { });
        if (bar != null) StepBarPanel.Children.Add(bar);
    }

    /// <summary>
    /// Does nothing when App.RefuseLegacyScreen returns true. After the dialog closes it passes on
    /// the child's Saved flag and refreshes the step bar, chart and side panel.
    /// </summary>
    void OpenDocument(string stepId)
    {
        if (App.RefuseLegacyScreen(this)) return;
        var win = new DocumentWindow(project, stepId, steps, dataFolder, persistAsync) { Owner = this };
        win.ShowDialog();
        if (win.Saved) Saved = true;
        ShowStepBar();
        Refresh();
        Side.Refresh();
    }

    /// <summary>
    /// Only a dialog result of true marks the window as saved and redraws it.
    /// </summary>
    void EditProject_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProjectEditorWindow(project) { Owner = this };
        if (win.ShowDialog() == true) { Saved = true; ShowStepBar(); Refresh(); }
    }

    /// <summary>
    /// An empty step id is passed to open the document window without choosing a step.
    /// </summary>
    void OpenTasks_Click(object sender, RoutedEventArgs e) => OpenDocument("");

    /// <summary>
    /// Creates the project's folder if needed and opens it through the shell. Any exception is
    /// shown in an information box rather than thrown.
    /// </summary>
    void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = ProjectFolder.EnsureFor(dataFolder, project);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "フォルダを開けませんでした。\n" + ex.Message,
                "資料フォルダ", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Finds the task's StepId by ordinal id match. An unknown id still opens the task window, with
    /// an empty step id.
    /// </summary>
    void OpenTask(string taskId)
    {
        var task = (project.Tasks ?? new List<TaskData>())
            .FirstOrDefault(t => string.Equals(t.Id, taskId, StringComparison.Ordinal));
        string sourceStepId = task?.StepId ?? "";
        if (App.RefuseLegacyScreen(this)) return;
        var win = App.CreateTaskWindow(project, sourceStepId, steps, dataFolder, taskId,
            persistAsync);
        win.Owner = this;
        win.ShowDialog();
        if (win.Saved) { Saved = true; Refresh(); }
        Side.Refresh();
    }

    /// <summary>
    /// Recomputes rows and the display range, then rebuilds the whole panel: a header row, one row
    /// per item, and the owner summary.
    /// </summary>
    void Refresh()
    {
        rows = ScheduleLogic.Rows(project, steps, System.DateTime.Now);
        var range = ScheduleLogic.Range(rows, DateTime.Today);
        rangeStart = range.Item1;
        rangeEnd = range.Item2;
        // 予定完了日・最終終了日も表示期間に含める。
        foreach (var end in new[] { ScheduleLogic.Parse(project.EndDate),
                                    ScheduleLogic.Parse(project.FinalEndDate) })
        {
            // Only dates that parse can widen the range. For example, a range of days 0 to 40 with
            // EndDate on day 55 ends at day 55.
            if (end is { } d && d < rangeStart) rangeStart = d;
            if (end is { } d2 && d2 > rangeEnd) rangeEnd = d2;
        }
        // Keeps the range from being inverted, so the day count never goes below one.
        if (rangeEnd < rangeStart) rangeEnd = rangeStart;
        RangeText.Text = $"表示期間　{rangeStart:yyyy-MM-dd} ～ {rangeEnd:yyyy-MM-dd}";
        SchedulePanel.Children.Clear();
        SchedulePanel.Children.Add(GridRow("項目名", "責任者", "区分", null));
        foreach (var row in rows)
            SchedulePanel.Children.Add(GridRow(row.Name,
                row.Kind == "step" && string.IsNullOrWhiteSpace(row.Owner) ? "★決めてください" : Empty(row.Owner), Empty(row.Rank), row));
        if (rows.Count == 0)
            SchedulePanel.Children.Add(new TextBlock { Text = "表示する項目はありません。", Foreground = Resource("InkSub") });
        // Each entry holds a name, a count and an urgent count. The urgent note is added only when
        // that count is above zero.
        var load = ScheduleLogic.OwnerCounts(rows);
        OwnerSummaryText.Text = load.Count == 0 ? "持ち件数はありません。" :
            string.Join(" ／ ", load.Select(x => $"{x.Item1} {x.Item2}件" +
                (x.Item3 > 0 ? $"（うち急ぎ{x.Item3}件）" : "")));
    }

    /// <summary>
    /// A null row means the header, which shows the date scale; data rows show a bar chart and open
    /// Edit when clicked. All rows share four fixed column widths, and the last one is ChartWidth.
    /// </summary>
    UIElement GridRow(string name, string owner, string rank, ScheduleRow row)
    {
        bool head = row == null;
        var grid = new Grid { MinWidth = 1040, MinHeight = head ? 38 : 48 };
        foreach (double width in new[] { 230, 130, 60, ChartWidth })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        AddText(grid, name, 0, head);
        AddText(grid, owner, 1, head, missingOwner: row?.Kind == "step" && string.IsNullOrWhiteSpace(row.Owner));
        AddText(grid, rank, 2, head);
        if (head)
        {
            var chartHead = DateScale();
            Grid.SetColumn(chartHead, 3);
            grid.Children.Add(chartHead);
        }
        else
        {
            var chart = Chart(row);
            Grid.SetColumn(chart, 3);
            grid.Children.Add(chart);
            grid.Cursor = Cursors.Hand;
            // A bar's own handlers mark the mouse-up as handled, so this row handler runs only for
            // clicks outside the bar.
            grid.MouseLeftButtonUp += (_, _) => Edit(row);
        }
        var border = new Border
        {
            BorderBrush = Resource("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid
        };
        return border;
    }

    /// <summary>
    /// A missing owner takes priority over the header style when choosing the colour.
    /// </summary>
    void AddText(Grid grid, string value, int column, bool head, bool missingOwner = false)
    {
        var text = new TextBlock
        {
            Text = value,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 12, 0),
            FontWeight = head || missingOwner ? FontWeights.Bold : FontWeights.Normal,
            Foreground = Resource(missingOwner ? "NgInk" : head ? "InkSub" : "Ink")
        };
        Grid.SetColumn(text, column);
        grid.Children.Add(text);
    }

    /// <summary>
    /// Builds the header canvas: tick lines with M/d labels, goal lines with captions, and a today
    /// marker when today is inside the range.
    /// </summary>
    Canvas DateScale()
    {
        const double height = 38;
        var canvas = new Canvas { Width = ChartWidth, Height = height,
            Background = Brushes.Transparent };
        // The day count is inclusive, so a 30-day difference gives 31. The minimum of 1 keeps
        // every later division safe.
        int days = Math.Max(1, (rangeEnd - rangeStart).Days + 1);
        int every = TickEvery(days);
        for (int i = 0; i < days; i += every)
        {
            double x = i / (double)days * ChartWidth;
            var date = rangeStart.AddDays(i);
            canvas.Children.Add(new Line { X1 = x, X2 = x, Y1 = 22, Y2 = height,
                Stroke = Resource("Line"), StrokeThickness = 1 });
            // Labels are left out in the last 46 px so they are not clipped at the right edge.
            if (x <= ChartWidth - 46)
            {
                var label = new TextBlock { Text = date.ToString("M/d"), FontSize = 11,
                    Foreground = Resource("InkSub") };
                Canvas.SetLeft(label, x + 3);
                Canvas.SetTop(label, 5);
                canvas.Children.Add(label);
            }
        }
        AddGoalLines(canvas, days, height, showText: true);
        if (DateTime.Today >= rangeStart && DateTime.Today <= rangeEnd)
        {
            // Today is at midnight, so its marker falls on the start of its day slot.
            double x = (DateTime.Today - rangeStart).TotalDays / days * ChartWidth;
            canvas.Children.Add(new Line { X1 = x, X2 = x, Y1 = 22, Y2 = height,
                Stroke = Resource("Accent"), StrokeThickness = 2 });
            var label = new TextBlock { Text = "今日", FontSize = 11, FontWeight = FontWeights.Bold,
                Foreground = Resource("Accent") };
            // The label is kept at least 30 px from the right edge.
            Canvas.SetLeft(label, Math.Min(x + 3, ChartWidth - 30));
            Canvas.SetTop(label, 22);
            canvas.Children.Add(label);
        }
        return canvas;
    }

    /// <summary>
    /// A 100-day range uses 14, which puts ticks at days 0, 14, … 98, giving eight ticks.
    /// </summary>
    static int TickEvery(int days)
        => days <= 75 ? 7 : days <= 200 ? 14 : days <= 400 ? 30 : 90;

    /// <summary>
    /// Builds one row's canvas: faint day ticks, the status bar, its label, the today line, goal
    /// lines, and the drag handlers.
    /// </summary>
    Canvas Chart(ScheduleRow row)
    {
        const double height = 48;
        double width = ChartWidth;
        var canvas = new Canvas { Width = width, Height = height,
            Background = Brushes.Transparent };
        int days = Math.Max(1, (rangeEnd - rangeStart).Days + 1);
        // 目盛りの間隔は表示期間の長さに合わせる。
        int every = TickEvery(days);
        for (int i = 0; i < days; i += every)
        {
            double x = i / (double)days * width;
            var tick = new Line
            {
                X1 = x,
                X2 = x,
                Y1 = 0,
                Y2 = height,
                Stroke = Resource("Line"),
                StrokeThickness = 1
            };
            var date = rangeStart.AddDays(i);
            tick.ToolTip = date.ToString("yyyy-MM-dd");
            canvas.Children.Add(tick);
        }
        // A missing start falls back to the due date and then to rangeStart. A missing due equals
        // the start, which gives a one-day bar.
        var start = ScheduleLogic.Parse(row.Start) ?? ScheduleLogic.Parse(row.Due) ?? rangeStart;
        var due = ScheduleLogic.Parse(row.Due) ?? start;
        // The bar includes its due day and is at least 8 px wide. In a 31-day range, a start on
        // day 5 and due on day 9 give left = 5/31 × 620 = 100 and width = 5/31 × 620 = 100.
        double left = Math.Clamp((start - rangeStart).TotalDays / days * width, 0, width);
        double barWidth = Math.Max(8, ((due - start).TotalDays + 1) / days * width);
        var bar = new Border
        {
            Width = Math.Min(barWidth, width - left),
            Height = 24,
            Background = Hex(row.IsUrgent ? "#B42323" : row.Color),
            BorderBrush = row.IsOverdue ? Hex("#B42323") : Resource("LineStrong"),
            BorderThickness = new Thickness(row.IsOverdue ? 2 : 1),
            CornerRadius = new CornerRadius(6)
        };
        Canvas.SetLeft(bar, left);
        Canvas.SetTop(bar, 12);
        canvas.Children.Add(bar);
        var label = new TextBlock
        {
            Text = row.Status,
            FontWeight = FontWeights.Bold,
            Foreground = row.IsUrgent ? Brushes.White : Resource("Ink"),
            ToolTip = row.Start + " ～ " + row.Due
        };
        // The status label stays at least 60 px from the right edge so its text is not cut off.
        Canvas.SetLeft(label, Math.Min(left + 5, width - 60));
        Canvas.SetTop(label, 15);
        canvas.Children.Add(label);
        if (DateTime.Today >= rangeStart && DateTime.Today <= rangeEnd)
        {
            double x = (DateTime.Today - rangeStart).TotalDays / days * width;
            canvas.Children.Add(new Line { X1 = x, X2 = x, Y1 = 0, Y2 = height,
                Stroke = Resource("Accent"), StrokeThickness = 2, ToolTip = "今日" });
        }
        AddGoalLines(canvas, days, height, showText: false);
        // The same day count is passed in so that drag pixels per day match this canvas's date
        // mapping.
        EnableDrag(bar, label, row, days);
        return canvas;
    }

    /// <summary>
    /// Draws the project EndDate as a dashed line and FinalEndDate as a solid line. Dates that are
    /// missing or outside the range are skipped, and captions appear only when showText is true.
    /// </summary>
    void AddGoalLines(Canvas canvas, int days, double height, bool showText)
    {
        void one(string value, string caption, bool dashed)
        {
            var date = ScheduleLogic.Parse(value);
            if (date == null || date < rangeStart || date > rangeEnd) return;
            double x = (date.Value - rangeStart).TotalDays / days * ChartWidth;
            var line = new Line { X1 = x, X2 = x, Y1 = 0, Y2 = height,
                Stroke = Hex(dashed ? "#7A8797" : "#0B76C4"), StrokeThickness = dashed ? 1.5 : 2.5,
                ToolTip = $"{caption}　{date.Value:yyyy-MM-dd}" };
            if (dashed) line.StrokeDashArray = new DoubleCollection { 4, 3 };
            canvas.Children.Add(line);
            if (!showText) return;
            var label = new TextBlock { Text = caption, FontSize = 11,
                FontWeight = dashed ? FontWeights.Normal : FontWeights.Bold,
                Foreground = Hex(dashed ? "#7A8797" : "#0B76C4") };
            Canvas.SetLeft(label, Math.Min(x + 3, ChartWidth - 46));
            // Different top offsets let both captions sit at the same x without overlapping.
            Canvas.SetTop(label, dashed ? 5 : 21);
            canvas.Children.Add(label);
        }
        one(project.EndDate, "予定完了", true);
        one(project.FinalEndDate, "最終終了", false);
    }

    /// <summary>
    /// The first MouseMove handler only changes the cursor while no drag is active. The others run
    /// the drag: mouse-down records the snapshot, move shows a preview, and up either edits or
    /// applies.
    /// </summary>
    void EnableDrag(Border bar, TextBlock label, ScheduleRow row, int days)
    {
        double pixelsPerDay = ChartWidth / days;
        bar.MouseMove += (_, e) =>
        {
            if (dragMode != DragMode.None) return;
            bar.Cursor = ModeAt(e.GetPosition(bar).X, bar.ActualWidth) == DragMode.Move
                ? Cursors.SizeAll : Cursors.SizeWE;
        };
        bar.MouseLeftButtonDown += (_, e) =>
        {
            dragMode = ModeAt(e.GetPosition(bar).X, bar.ActualWidth); dragRow = row; dragBar = bar;
            dragLabel = label;
            dragPixelsPerDay = pixelsPerDay;
            // The start x is measured against the window, not the bar, because the bar itself
            // moves during the preview.
            dragFromX = e.GetPosition(this).X;
            dragOriginalLeft = Canvas.GetLeft(bar);
            dragOriginalWidth = bar.Width;
            dragOriginalStart = ScheduleLogic.Parse(row.Start) ?? ScheduleLogic.Parse(row.Due) ?? rangeStart;
            dragOriginalDue = ScheduleLogic.Parse(row.Due) ?? dragOriginalStart;
            dragMoved = false;
            // Capturing the mouse keeps move and up events coming to this bar even when the
            // pointer leaves it.
            bar.CaptureMouse();
            e.Handled = true;
        };
        bar.MouseMove += (_, e) =>
        {
            // Every bar has its own handlers, so only the bar that started the drag responds.
            if (dragMode == DragMode.None || dragBar != bar) return;
            int shift = ShiftDays(e.GetPosition(this).X);
            if (shift != 0) dragMoved = true;
            ShowWhileDragging(shift);
        };
        bar.MouseLeftButtonUp += (_, e) =>
        {
            if (dragMode == DragMode.None || dragBar != bar) return;
            int shift = ShiftDays(e.GetPosition(this).X);
            bar.ReleaseMouseCapture();
            var mode = dragMode;
            dragMode = DragMode.None;
            e.Handled = true;
            // A release with no day shift at any point counts as a click and opens the edit
            // prompts instead.
            if (!dragMoved && shift == 0) { Edit(row); return; }
            Apply(row, mode, shift);
        };
    }

    /// <summary>
    /// For a 100 px bar, x ≤ 7 resizes the start, x ≥ 93 resizes the due date, and anything between
    /// moves the bar. On bars under 14 px wide the start check wins because it is tested first.
    /// </summary>
    static DragMode ModeAt(double x, double barWidth)
        => x <= GripWidth ? DragMode.MoveStart : x >= barWidth - GripWidth ? DragMode.MoveDue : DragMode.Move;

    /// <summary>
    /// Rounds the pixel distance to whole days. At 20 px per day, 29 px gives 1.45, which rounds to
    /// 1, and 31 px gives 2.
    /// </summary>
    int ShiftDays(double currentX)
        => dragPixelsPerDay <= 0 ? 0
            : (int)Math.Round((currentX - dragFromX) / dragPixelsPerDay);

    /// <summary>
    /// Changes only the on-screen bar; the data stays untouched until mouse-up. The clamps keep the
    /// bar at least 8 px wide and inside the canvas.
    /// </summary>
    void ShowWhileDragging(int shift)
    {
        if (dragBar == null) return;
        double offset = shift * dragPixelsPerDay;
        double left = dragOriginalLeft;
        double width = dragOriginalWidth;
        switch (dragMode)
        {
            case DragMode.Move: left = dragOriginalLeft + offset; break;
            case DragMode.MoveStart:
                left = dragOriginalLeft + offset;
                width = dragOriginalWidth - offset;
                break;
            case DragMode.MoveDue: width = dragOriginalWidth + offset; break;
        }
        left = Math.Clamp(left, 0, ChartWidth - 8);
        width = Math.Clamp(width, 8, ChartWidth - left);
        Canvas.SetLeft(dragBar, left);
        dragBar.Width = width;
        if (dragLabel != null) Canvas.SetLeft(dragLabel, Math.Min(left + 5, ChartWidth - 60));
    }

    /// <summary>
    /// The shift is applied to the dates recorded at mouse-down, not to the preview, and
    /// ScheduleLogic.Move receives the mode as "start", "due" or "move".
    /// </summary>
    void Apply(ScheduleRow row, DragMode mode, int shift)
    {
        string change = mode switch
        {
            DragMode.MoveStart => "start",
            DragMode.MoveDue => "due",
            _ => "move"
        };
        var (start, due) = ScheduleLogic.Move(dragOriginalStart, dragOriginalDue, change, shift);
        SaveDates(row, start.ToString("yyyy-MM-dd"), due.ToString("yyyy-MM-dd"));
    }

    /// <summary>
    /// Step rows write to the project's per-step dictionaries keyed by row id, and task rows write
    /// to the task. Refresh then rebuilds every bar, including the one just dragged.
    /// </summary>
    void SaveDates(ScheduleRow row, string start, string due)
    {
        if (row.Kind == "step")
        {
            project.StepStarts[row.Id] = start;
            project.StepDues[row.Id] = due;
        }
        else if (row.Task != null)
        {
            row.Task.StartDate = start;
            row.Task.DueDate = due;
            row.Task.Touch();
        }
        Saved = true;
        Refresh();
    }

    /// <summary>
    /// Asks for owner, start and due in turn. Cancelling any prompt stops without changes, while
    /// blank answers are accepted and stored.
    /// </summary>
    void Edit(ScheduleRow row)
    {
        var owner = Ask("責任者（空なら未定）", row.Owner);
        if (owner == null) return;
        var start = AskDate("開始日（yyyy-MM-dd、空欄可）", row.Start);
        if (start == null) return;
        var due = AskDate("期限（yyyy-MM-dd、空欄可）", row.Due);
        if (due == null) return;
        if (row.Kind == "step")
        {
            project.StepOwners[row.Id] = owner;
            project.StepStarts[row.Id] = start;
            project.StepDues[row.Id] = due;
        }
        else if (row.Task != null)
        {
            row.Task.Assignee = owner;
            row.Task.StartDate = start;
            row.Task.DueDate = due;
            row.Task.Touch();
        }
        Saved = true;
        Refresh();
    }

    /// <summary>
    /// Returns null only when the dialog is cancelled; otherwise it returns the trimmed text.
    /// </summary>
    string Ask(string message, string initial)
    {
        var dialog = new TextInputWindow(message, initial) { Owner = this };
        return dialog.ShowDialog() != true ? null : dialog.Value.Trim();
    }

    /// <summary>
    /// Repeats the prompt until it is cancelled, left blank, or given text that ScheduleLogic.Parse
    /// accepts. Rejected text becomes the next prompt's starting value.
    /// </summary>
    string AskDate(string message, string initial)
    {
        while (true)
        {
            var value = Ask(message, initial);
            if (value == null || value.Length == 0 || ScheduleLogic.Parse(value) != null) return value;
            MessageBox.Show(this, "日付は yyyy-MM-dd で入力してください。",
                "入力を確認してください", MessageBoxButton.OK, MessageBoxImage.Warning);
            initial = value;
        }
    }

    /// <summary>
    /// Stops if Permission.EnsurePrintAllowed returns false or the print dialog is cancelled.
    /// </summary>
    void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!Permission.EnsurePrintAllowed(this)) return;
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true) return;
        var document = PrintDocument(dialog.PrintableAreaWidth);
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, TitleText.Text);
    }
    /// <summary>
    /// Setting the page and column width to the printable width keeps the document in one column.
    /// The table lists the rows from the last Refresh.
    /// </summary>
    FlowDocument PrintDocument(double width)
    {
        var document = new FlowDocument { FontFamily = new FontFamily("Yu Gothic UI"),
            FontSize = 11, PagePadding = new Thickness(40),
            ColumnWidth = width, PageWidth = width };
        document.Blocks.Add(new Paragraph(new Run(TitleText.Text)) { FontSize = 18, FontWeight = FontWeights.Bold });
        var table = new Table { CellSpacing = 0 };
        foreach (double w in new[] { 180, 150, 70, 100, 90 })
            table.Columns.Add(new TableColumn { Width = new GridLength(w) });
        var body = new TableRowGroup();
        table.RowGroups.Add(body);
        PrintRow(body, true, "項目", "期間", "区分", "責任者", "進み具合");
        foreach (var row in rows)
            PrintRow(body, false, row.Name, row.Start + " ～ " + row.Due, row.Rank, Empty(row.Owner), row.Status);
        document.Blocks.Add(table);
        document.Blocks.Add(new Paragraph(new Run("© サンプル工房　AI プロジェクト管理"))
            { Foreground = Resource("InkFaint"), Margin = new Thickness(0, 20, 0, 0) });
        return document;
    }
    /// <summary>
    /// The first value goes into the first column, so callers must pass five values in column
    /// order.
    /// </summary>
    void PrintRow(TableRowGroup group, bool head, params string[] values)
    {
        var row = new TableRow { FontWeight = head ? FontWeights.Bold : FontWeights.Normal };
        foreach (string value in values)
            row.Cells.Add(new TableCell(new Paragraph(new Run(value)))
            { BorderBrush = Resource("Line"), BorderThickness = new Thickness(1), Padding = new Thickness(4) });
        group.Rows.Add(row);
    }
    /// <summary>
    /// Blank values are shown as the 未定 placeholder.
    /// </summary>
    static string Empty(string value) => string.IsNullOrWhiteSpace(value) ? "未定" : value;
    /// <summary>
    /// FindResource throws when the key is missing, and the cast expects a Brush resource.
    /// </summary>
    Brush Resource(string key) => (Brush)FindResource(key);
    /// <summary>
    /// A string that cannot be parsed as a colour gives a gray brush instead of an exception.
    /// </summary>
    static SolidColorBrush Hex(string value)
    {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
        catch { return new SolidColorBrush(Colors.Gray); }
    }
}
