/*
 * Runs a scheduling window with three layouts, all drawn from one in-memory list of calendar
 * events: a month grid, a staff-by-day table (which can list vehicles or equipment instead of
 * people) and a week table. The constructor loads events by syncing the stored schedule file with
 * entries built from the ledger. ShowMode then picks a layout and calls the matching Render
 * method, and each of those rebuilds its grid from scratch. Clicking a cell selects a date and
 * ShowSelected rebuilds the detail card, which is lent to an entry dialog or a small popup and put
 * back when that closes. Changes, cancellations and restores go through CommitSchedule, which
 * writes through the schedule store against the last read version and reloads on conflict. Weather
 * headers, the follow-up banner, ICS export and the AI chat panel all hang off the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ProgressBoard;

public partial class CalendarView : System.Windows.Window
{
    /// <summary>
    /// First day of the month shown in the month grid. Every assignment builds day 1 or moves by
    /// whole months from it, so it stays on day 1.
    /// </summary>
    private DateTime shownMonth;
    /// <summary>
    /// First column date of the staff table. The arrow buttons shift it by seven days however many
    /// day columns are currently shown.
    /// </summary>
    private DateTime peopleStart;
    /// <summary>
    /// Date whose events ShowSelected lists. Every assignment passes through
    /// CalendarLogic.SelectedDate first.
    /// </summary>
    private DateTime selectedDate;
    /// <summary>
    /// Anchor passed to CalendarLogic.WeekDays to produce the seven columns of the week table.
    /// </summary>
    private DateTime shownWeekStart;
    /// <summary>
    /// Person whose week cell was clicked last. ShowSelected uses it only while the week view is
    /// active; an empty string means the ordinary viewer filter applies.
    /// </summary>
    private string selectedWeekPerson = "";
    /// <summary>
    /// Current layout, held as its display name. ShowMode narrows any value to the three known
    /// names and falls back to the month view.
    /// </summary>
    private string viewMode = "月表示";
    private readonly string calendarPath;
    private readonly string settingsPath;
    private readonly string icsPath;
    /// <summary>
    /// All loaded events, including those ShownEvents hides from the grids. The whole list is
    /// replaced after a sync, a commit or a conflict reload.
    /// </summary>
    private List<CalendarEvent> events;
    private readonly BoardData data;
    private readonly Func<ProjectData, System.Threading.Tasks.Task<bool>> editProject;
    /// <summary>プロジェクト管理で登録されたメンバー一覧（編集工程と同じ名簿）</summary>
    private readonly List<string> members;
    private readonly ICalendarWeatherProvider weatherProvider;
    private readonly ProjectData? projectContext;
    private readonly bool dedicatedMode;
    /// <summary>
    /// Weather text per date for the day headers. It stays empty until a lookup succeeds, and
    /// DayHeader prints a dash placeholder for dates without an entry.
    /// </summary>
    private IReadOnlyDictionary<DateOnly, string> dailyWeather = new Dictionary<DateOnly, string>();
    /// <summary>
    /// Token source of the weather request in flight. It is cancelled when a newer request starts
    /// and when the window closes.
    /// </summary>
    private System.Threading.CancellationTokenSource? weatherRefreshLifetime;
    /// <summary>
    /// Token for AI chat sends. It is cancelled on window close, so a send still pending ends in
    /// the cancellation message.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource aiChatLifetime = new();
    /// <summary>
    /// Incremented on every weather refresh. A response is applied only if its captured number
    /// still equals this value, so an older reply cannot overwrite a newer one.
    /// </summary>
    private long weatherRefreshGeneration;
    private CalendarExportSettings settings;
    private readonly ProgressStepSettings steps;
    private readonly Application.Scheduling.ScheduleStore scheduleStore;
    private bool renderingLifetimeEnded;
    /// <summary>
    /// Version of the schedule file at the last read or commit. CommitSchedule hands it to the
    /// store, so a write based on an older read comes back as a conflict.
    /// </summary>
    private string? calendarVersion;
    /// <summary>
    /// Message shown at the top of the selected-day card after a save, change or cancel.
    /// ShowSelected does not clear it, so it stays on later redraws until another result replaces
    /// it.
    /// </summary>
    private string scheduleNotice = "";
    /// <summary>
    /// Set through the out parameter of CalendarLogic.Sync. While it is true, ShowUnreadableBanner
    /// shows the warning with a reread button.
    /// </summary>
    private bool scheduleFileUnreadable;

    /// <summary>予定の一部が読めなかった時の案内（カレンダーも月表示も同じ文言にする）</summary>
    public const string ScheduleUnreadableNotice = "予定の一部を読み込めません。元のファイルは変えていません。";
    /// <summary>設定を読み込んだ直後の表示を、保存し直さないための合図</summary>
    private bool restoringSettings;
    /// <summary>日をタップした時にその日の予定だけ開く小さな画面（なければ null）</summary>
    private System.Windows.Window? dayPopup;
    /// <summary>日のウインドウに添えるメンバー名（全従業員の月では null）</summary>
    private string? dayPopupPerson;
    /// <summary>日のウインドウの上に出す「誰の予定か」の見出し</summary>
    private TextBlock? dayPopupWho;
    /// <summary>読めない予定がある時の見出し横の案内</summary>
    private Border? unreadableBanner;

    /// <summary>mode は最初に出す表示（null なら前回の表示）。パスを省くと台帳と同じフォルダーの予定・設定・ICS を使う</summary>
    public CalendarView(BoardData data, ProgressStepSettings steps, Func<ProjectData, System.Threading.Tasks.Task<bool>>? editProject, string? mode,
        string? calendarPath = null, string? settingsPath = null, string? icsPath = null,
        ICalendarWeatherProvider? weatherProvider = null, ProjectData? projectContext = null, bool dedicatedMode = false)
    {
        // The default files sit in the same folder as the ledger file found by
        // MainWindow.FindDataPath. When that path has no directory part, the current folder is
        // used.
        static string Beside(string name) => Path.Combine(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".", name);
        calendarPath ??= Beside("カレンダー.json");
        settingsPath ??= Beside("カレンダー設定.json");
        icsPath ??= Beside("カレンダー.ics");
        // InitializeComponent must run before the handlers below, because they refer to named
        // elements such as DaysGrid and CommonHeader.
        InitializeComponent();
        // Header spacing is computed on Loaded, when the overlay's actual width is known.
        Loaded += (_, _) => ReserveSpaceForCommonOverlay();
        Closed += (_, _) => renderingLifetimeEnded = true;
        // On close, rendering is flagged as stopped so later size and visibility events do
        // nothing. Any pending weather request and AI send are also cancelled.
        Closed += (_, _) => { renderingLifetimeEnded = true; weatherRefreshLifetime?.Cancel(); aiChatLifetime.Cancel(); };
        SizeChanged += (_, _) =>
        {
            if (!RenderingStopped)
            {
                PlacePeopleAi();
            }
        };
        DaysGrid.SizeChanged += Calendar_SizeChanged;
        // The staff table is rebuilt on resize only when the number of day columns that fit
        // changes, for example from 9 to 10, not on every pixel of width.
        CalendarBodyGrid.SizeChanged += (_, _) =>
        {
            if (!RenderingStopped && viewMode == "社員の予定表" && PeopleDayCount() != shownPeopleDays)
            {
                RenderPeople();
            }
        };
        IsVisibleChanged += (_, e) =>
        {
            // When the window becomes visible in month view, the grid is rebuilt at Loaded
            // priority, after layout has run. Row heights then come from the measured DaysGrid
            // height instead of the 84-pixel fallback.
            if (!RenderingStopped && e.NewValue is true && viewMode == "月表示")
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
                {
                    if (!RenderingStopped && viewMode == "月表示")
                    {
                        Render();
                    }
                }));
            }
        };
        // The shared header's two navigation targets map to view switches. Any other target
        // returns false and is left unhandled here.
        CommonHeader.Handle = target => target switch
        {
            Controls.CommonHeaderTarget.MemberSchedule => SwitchFromHeader("社員の予定表"),
            Controls.CommonHeaderTarget.MonthlySchedule => SwitchFromHeader("月表示"),
            _ => false
        };
        this.calendarPath = calendarPath;
        this.settingsPath = settingsPath;
        this.icsPath = icsPath;
        this.data = data;
        this.editProject = editProject;
        this.steps = steps;
        // Sync merges the stored file with the events generated from the ledger and the step
        // settings. Its out flag reports whether any part of the file could not be read.
        events = CalendarLogic.Sync(calendarPath, data, steps, out scheduleFileUnreadable);
        // The roster is resolved once here; the members field is not reassigned anywhere else in
        // this class.
        members = ResolveCalendarMembers(ProjectManagementUsers.Load(), data);
        this.weatherProvider = weatherProvider ?? new OpenMeteoCalendarWeatherProvider();
        this.projectContext = projectContext;
        this.dedicatedMode = dedicatedMode;
        scheduleStore = new Application.Scheduling.ScheduleStore(calendarPath);
        // The version is captured right after loading, so the first commit is checked against the
        // file as it was read.
        calendarVersion = scheduleStore.CurrentVersion();
        // A settings file that cannot be loaded falls back to default settings instead of stopping
        // the window from opening.
        try { settings = CalendarExport.LoadSettings(settingsPath); }
        catch { settings = new CalendarExportSettings(); }
        // Every view starts at today: the month grid on the first day of the current month, and
        // the staff and week tables from today's date.
        shownMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        peopleStart = DateTime.Today;
        shownWeekStart = DateTime.Today;
        selectedDate = CalendarLogic.SelectedDate(DateTime.Today);
        FollowUpBanner.Visibility = Visibility.Collapsed;
        ConnectAiChat();
        bool monthMode = settings.ViewMode == "月表示";
        MonthViewButton.Style = (Style)FindResource(monthMode ? "ProgressHeaderEntry" : "ProgressHeaderAction");
        PeopleViewButton.Style = (Style)FindResource(monthMode ? "ProgressHeaderAction" : "ProgressHeaderEntry");
        // Start layout precedence: the mode argument first, then the saved view mode, then the
        // month view held in the field.
        viewMode = mode ?? settings.ViewMode ?? viewMode;
        // Dedicated mode hides the header grid and moves the body down 44 pixels. The first
        // ShowMode call is then forced to the month view, whatever mode was requested.
        if (dedicatedMode)
        {
            CalendarHeaderGrid.Visibility = Visibility.Collapsed;
            CalendarBodyGrid.Margin = new Thickness(0, 44, 0, 0);
        }
        ShowMode(dedicatedMode ? "月表示" : viewMode);
    }

    /// <summary>
    /// A new actor is built on each access, from the signed-in user's id (0 when there is no user)
    /// and the current person's name.
    /// </summary>
    private static Application.Scheduling.ScheduleActor Actor => new(App.User?.Id ?? 0, MainWindow.CurrentPerson);
    /// <summary>画面に出す予定</summary>
    private IEnumerable<CalendarEvent> ShownEvents => events.Where(Application.Scheduling.ScheduleSeriesLogic.IsShownInGrid);

    /// <summary>
    /// カレンダーで選べる従業員を決める。名簿の表示名（なければユーザー名）に、
    /// 台帳のプロジェクトに出てくる名前も加える。
    /// </summary>
    public static List<string> ResolveCalendarMembers(ProjectManagementUsers registry, BoardData data)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(data);
        // Each enabled user contributes its cleaned display name, or its user name when cleaning
        // leaves nothing. Blank results are dropped.
        var registered = registry.EnabledUsers()
            .Select(x =>
            {
                string name = ProjectManagementUsers.CleanName(x.DisplayName);
                return string.IsNullOrEmpty(name) ? x.UserName : name;
            })
            .Where(x => !string.IsNullOrWhiteSpace(x));
        // Project member names are added when cleaning leaves at least one character, but the raw
        // name is kept, not the cleaned one.
        var fromData = data.Projects.SelectMany(CalendarLogic.MembersOf)
            .Where(x => ProjectManagementUsers.CleanName(x).Length > 0);
        // Duplicates are removed with an ordinal comparison, so names differing only in case or
        // character width both stay, and the result is then sorted by current culture. A user
        // whose display name cleans to empty with user name x, plus a project member x, collapse
        // into one entry.
        return registered.Concat(fromData).Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>天気を取りに行き、社員の予定表・週表示の見出しを作り直す</summary>
    private async System.Threading.Tasks.Task RefreshWeatherAsync()
    {
        // Returns early when the weather text element is not yet available or no region string is
        // selected.
        if (WeatherText is null || WeatherLocationBox?.SelectedItem is not string region)
        {
            return;
        }
        // 遅い回答が後から届いて新しい表示へ重ならないように、
        // 更新ごとに前の取りに行きを止め、今届いた回答が今の選択と同じ所の時だけ使う
        weatherRefreshLifetime?.Cancel();
        weatherRefreshLifetime?.Dispose();
        weatherRefreshLifetime = new System.Threading.CancellationTokenSource();
        var token = weatherRefreshLifetime.Token;
        // Each call cancels the previous token and takes a new generation number. If a request for
        // region A (generation 3) is followed by one for region B (generation 4), A's late reply
        // fails the generation check.
        var generation = ++weatherRefreshGeneration;
        WeatherText.Text = region + "の天気を取得中";
        CalendarWeatherResult result;
        // Only cancellation of this call's own token is swallowed. Any other exception from the
        // provider propagates out of the task.
        try { result = await weatherProvider.GetAsync(region, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        // Three guards after the await: this token was cancelled, a newer refresh has started, or
        // the selected region changed meanwhile. Any one of them drops the result.
        if (token.IsCancellationRequested || generation != weatherRefreshGeneration ||
            !string.Equals(WeatherLocationBox.SelectedItem?.ToString(), region, StringComparison.Ordinal))
        {
            return;
        }
        dailyWeather = result.Daily;
        // When the result is not available, the provider's error text replaces the weather
        // summary.
        WeatherText.Text = result.Available ? region + "　" + result.Text : result.Error;
        // Only the staff and week tables show weather in their headers, so the month grid is not
        // rebuilt here.
        if (viewMode == "社員の予定表")
        {
            RenderPeople();
        }
        else if (viewMode == "週表示")
        {
            RenderWeek();
        }
    }

    private void WeatherLocation_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while settings are still null, which is the case for selection events raised
        // before the constructor loads them, and when nothing is selected.
        if (settings is null || WeatherLocationBox.SelectedItem is not string region)
        {
            return;
        }
        // The region is saved before the lookup, so the choice is remembered even if the lookup
        // then fails.
        settings.WeatherRegion = region;
        SaveSettings();
        _ = RefreshWeatherAsync();
    }

    private void WeatherRetry_Click(object sender, RoutedEventArgs e) => _ = RefreshWeatherAsync();

    /// <summary>
    /// True once the window has closed or the dispatcher is shutting down. The render and layout
    /// methods check it and return early.
    /// </summary>
    private bool RenderingStopped =>
        renderingLifetimeEnded || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished;

    /// <summary>月表示のマス目の高さが変わったら、出せる件数を決め直す</summary>
    private void Calendar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!RenderingStopped && viewMode == "月表示")
        {
            // 高さの変化だけで作り直す。差がわずかなら作り直さない
            if (Math.Abs(e.NewSize.Height - e.PreviousSize.Height) > 1)
            {
                Render();
            }
        }
    }

    /// <summary>社員の予定表に出す日数（見えている幅から決める）</summary>
    private int PeopleDayCount()
    {
        // After closing, the last computed count is returned, so the resize handler comparing
        // against shownPeopleDays sees no change.
        if (RenderingStopped)
        {
            return shownPeopleDays;
        }
        // Usable width is the body width minus 16 and 286 pixels. The person column and 24 more
        // are then taken off and the rest is divided by 106. With a 1600-pixel body and a
        // 180-pixel person column: (1298 - 180 - 24) / 106 = 10.3, floored to 10 days.
        double width = CalendarBodyGrid.ActualWidth - 16 - 286;
        // Before layout has given the body a width, seven days are assumed.
        if (CalendarBodyGrid.ActualWidth <= 0)
        {
            return 7;
        }
        // Uses the CalendarPersonWidth resource when it is a GridLength, otherwise 180 pixels.
        double personWidth = FindResource("CalendarPersonWidth") is GridLength person
            ? person.Value : 180;
        // The result is held between 7 and 14 days, so a narrow window still shows a full week.
        return Math.Clamp((int)Math.Floor((width - personWidth - 24) / 106), 7, 14);
    }

    private void Render()
    {
        if (RenderingStopped)
        {
            return;
        }
        // The previous cell buttons are cleared and one button is built per date that
        // CalendarLogic.MonthCells returns for the shown month, including dates outside that
        // month.
        MonthText.Text = $"{shownMonth:yyyy年M月}";
        DaysGrid.Children.Clear();
        foreach (var day in CalendarLogic.MonthCells(shownMonth.Year, shownMonth.Month))
        {
            // 日付と件数は上に固定し、予定は残りの場所へ出す
            var body = new StackPanel();
            var date = new TextBlock
            {
                Text = day.ToString("M月d日"),
                FontWeight = day.Date == DateTime.Today ? FontWeights.Bold : FontWeights.Normal,
                Foreground = (Brush)FindResource(CalendarVisual.DayInk(day, day.Month == shownMonth.Month))
            };
            var more = new TextBlock
            {
                Foreground = (Brush)FindResource("InkSub"),
                FontSize = (double)FindResource("FontSmall"), VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(more, Dock.Right);
            var head = new DockPanel();
            head.Children.Add(more);
            head.Children.Add(date);
            body.Children.Add(head);
            // マス目の高さが分かっている時はその高さから出せる数を決め、まだ測っていない最初は決まった高さで見る
            double headPx = (double)FindResource("FontBody");
            double hostPx = (DaysGrid.ActualHeight > 0 ? DaysGrid.ActualHeight / 6 : 84) - 22;
            double perLine = Math.Ceiling(headPx * 1.45);
            double perTag = Math.Ceiling(headPx * 1.45) + 5; // 枠の線と余白も入れて控えめに見る
            var todays = EventsOn(day).ToList();
            // 見えている高さでは一つも入らない時だけ、小さい文字に下げてから数える
            int visible = Math.Max(0, (int)Math.Floor((hostPx - perLine) / perTag));
            double compactSize = 0;
            // Compact fallback example: a 240-pixel grid gives hostPx 18, so the normal count is
            // 0. With a small font of 11, each compact tag needs 17 pixels, and Math.Max still
            // forces one tag to show.
            if (visible == 0 && todays.Count > 0)
            {
                compactSize = (double)FindResource("FontSmall");
                double compactFull = Math.Ceiling(compactSize * 1.35) + 2;
                visible = Math.Max(1, (int)Math.Floor((hostPx - perLine) / compactFull));
            }
            // FitCell splits the day's events into the ones shown and a hidden count, based on the
            // capacity worked out above.
            var fit = CalendarLogic.FitCell(todays, visible);
            foreach (var item in fit.Shown)
            {
                var tag = EventTag(item, Viewer);
                if (compactSize > 0)
                {
                    // 小さい文字の時は上下の余白ごと詰めないと、一つも入らない
                    TextElement.SetFontSize(tag, compactSize);
                    tag.Padding = new Thickness(tag.Padding.Left, 0, tag.Padding.Right, 0);
                    tag.Margin = new Thickness(tag.Margin.Left, 0, tag.Margin.Right, 0);
                }
                body.Children.Add(tag);
            }
            if (fit.Hidden > 0)
            {
                // 入りきらない分は右上に件数で出す
                more.Text = fit.Shown.Count == 0 ? $"{fit.Hidden}件" : $"ほか{fit.Hidden}件";
            }
            // マスの色は表示を絞る前の予定で決める
            var cell = EventsOn(day).ToList();
            // The cell colour comes from CalendarVisual.CellBackground for the day's full list,
            // the viewer, the date and the ledger. The button's Tag holds the date for Day_Click.
            var dayButton = new Button
            {
                Content = body, Tag = day, Style = (Style)FindResource("BrilevioButton"),
                Background = (Brush)FindResource(CalendarVisual.CellBackground(cell, Viewer, day, data)),
                Margin = (Thickness)FindResource("CalendarCellMargin"),
                Padding = (Thickness)FindResource("CalendarCellPadding"),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                // 上から重ねる
                VerticalContentAlignment = System.Windows.VerticalAlignment.Top
            };
            if (CalendarLogic.IsToday(day, DateTime.Today))
            {
                dayButton.BorderBrush = (Brush)FindResource("Brand");
                dayButton.BorderThickness = new Thickness(2);
                // 初めての人には、今日のマスがどれかを知らせる
                NextHereGuide.Mark(dayButton, "スケジュール月", "今日のマスを見る");
            }
            dayButton.Click += Day_Click;
            DaysGrid.Children.Add(dayButton);
        }
        // After the cells are rebuilt, the selected-day card, the insight count and the follow-up
        // banner are refreshed from the same data.
        ShowSelected();
        // Insights are computed against all requests and all proxy records, read anew on every
        // month render.
        var insights = AdminInsight.Find(data, Viewer, DateTime.Today, new RequestLogic(null, null).All(),
            new ProxyRecordStore(null).All());
        InsightButton.Visibility = Visibility.Visible;
        InsightButton.Content = $"気になるところ（{insights.Count}件）";
        ShowFollowUp();
    }

    private void SaveSettings()
    {
        // While settings are being restored, nothing is written, so applying loaded settings does
        // not save them straight back.
        if (restoringSettings)
        {
            return;
        }
        // In dedicated mode the forced month view is not copied into the settings, so the stored
        // view mode stays as it was.
        if (!dedicatedMode)
        {
            settings.ViewMode = viewMode;
        }
        CalendarExport.SaveSettings(settingsPath, settings);
    }

    /// <summary>
    /// Falls back to the everyone label when nothing is selected in the viewer box; ShowFollowUp
    /// and the filters treat that label as the all-staff view.
    /// </summary>
    private string Viewer => ViewerBox.SelectedItem?.ToString() ?? "みんな";

    /// <summary>自分用の画面に、急ぎの返事・代行回答のバナーを出す</summary>
    private void ShowFollowUp()
    {
        // The banner is hidden for the everyone view and for administrators.
        if (Viewer == "みんな" || RequestLogic.IsAdmin(Viewer))
        {
            FollowUpBanner.Visibility = Visibility.Collapsed;
            return;
        }
        var unanswered = FollowUpLogic.Unanswered(data, Viewer, DateTime.Today);
        var lateProxy = FollowUpLogic.LateAfterProxy(data, new ProxyRecordStore(null).All(), DateTime.Today);
        // A late proxy record counts for the viewer only when its assignee and the viewer's name
        // are equal after both are normalized with the same rules.
        var mine = lateProxy.Count(x => AltaRo.NwsNames.Current("プロジェクト管理").Normalize(x.Assignee) == AltaRo.NwsNames.Current("プロジェクト管理").Normalize(Viewer));
        var overdue = FollowUpLogic.OverdueHierarchy(data, Viewer, DateTime.Today).Count;
        // Shown when the unanswered count warrants an offer, when a proxied item of the viewer's
        // is late, or when a hierarchy task is overdue.
        FollowUpBanner.Visibility = (FollowUpLogic.ShouldOffer(unanswered.Count) || mine > 0 || overdue > 0)
            ? Visibility.Visible : Visibility.Collapsed;
        if (FollowUpBanner.Visibility != Visibility.Visible)
        {
            return;
        }
        string aiLabel = AltaRo.NwsNames.Current("プロジェクト管理").Apply("{AI主}");
        // The text takes the first reason that applies, in the order unanswered, then late proxy,
        // then overdue count.
        FollowUpText.Text = FollowUpLogic.ShouldOffer(unanswered.Count)
            ? $"{aiLabel}から　未回答が {unanswered.Count}件 たまっています。"
            : mine > 0
                ? "代行した分が遅れています。ご確認ください"
                : $"{aiLabel}から　期限を過ぎたタスクが {overdue}件 あります。";
        ProxyButton.Content = aiLabel + "にフォローしてもらう";
        // The proxy button appears whenever anything is unanswered, even when ShouldOffer is false
        // for that count.
        ProxyButton.Visibility = unanswered.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AnswerMyself_Click(object sender, RoutedEventArgs e)
    {
        // Lists unanswered items first, then overdue hierarchy tasks with their level, name and
        // due date, in one message box.
        var unanswered = FollowUpLogic.Unanswered(data, Viewer, DateTime.Today);
        var overdue = FollowUpLogic.OverdueHierarchy(data, Viewer, DateTime.Today);
        var lines = unanswered.Select(x => $"・{x.Project.Name}：{x.Task.Subject}")
            .Concat(overdue.Select(x => $"・{x.Project.Name}：{x.Level}タスク　{x.Name}（期限 {x.DueDate}）"));
        System.Windows.MessageBox.Show(this, string.Join("\n", lines), "未回答・期限切れのタスク",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>1件ずつ代案を見せて、確認してから書く（全部自動では書かない）</summary>
    private async void Proxy_Click(object sender, RoutedEventArgs e)
    {
        // One proxy store takes the records of every decision in this pass.
        var store = new ProxyRecordStore(null);
        foreach (var item in FollowUpLogic.Unanswered(data, Viewer, DateTime.Today))
        {
            var proposal = FollowUpLogic.Propose(item.Task, item.LastMessage.Text, DateTime.Today);
            string handle = proposal.HandleDate.Length == 0 ? "" : "\n対応日に " + proposal.HandleDate + " を入れます";
            var answer = System.Windows.MessageBox.Show(this,
                $"タスク：{item.Task.Subject}\n相手：{item.LastMessage.Speaker}「{item.LastMessage.Text}」\n代案：「{proposal.Text}」{handle}\n\nこれでOKなら［はい］、やめるなら［いいえ］、自分で書くなら［キャンセル］を押してください。",
                "代案（1件ずつ確認）", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Yes posts the proposal to the task. No records a dropped decision, and Cancel or
            // closing the box records a write-it-yourself decision. Only Yes goes through
            // PostProxy.
            string choice = answer switch
            {
                MessageBoxResult.No => "やめる",
                MessageBoxResult.Yes => "OK",
                _ => "自分で書く"
            };
            if (choice == "OK")
            {
                FollowUpLogic.PostProxy(item.Task, Viewer, proposal, choice, DateTime.Now, DateTime.Now, store);
            }
            else
            {
                store.Append(FollowUpLogic.DecisionRecord(item.Task, Viewer, proposal, choice, DateTime.Now));
            }
        }
        // Saves through the host's SaveBoard callback when one is set, otherwise writes the ledger
        // file directly. A file-changed exception shows a message instead of propagating.
        if (SaveBoard is { } save)
        {
            await save();
        }
        else
        {
            try
            {
                new ProgressDataService()
                    .Save(MainWindow.FindDataPath(), data, null, false);
            }
            catch (DataFileChangedException)
            {
                System.Windows.MessageBox.Show(this,
                    "ほかの方が台帳を更新したため、代案の内容を保存できませんでした。画面を開き直してから、もう一度お試しください。",
                    "代案", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        // The month grid is rebuilt whatever the save outcome was.
        Render();
    }

    /// <summary>自分用の画面から保存する時に使う。無ければ台帳へ直接保存する</summary>
    public Func<System.Threading.Tasks.Task<bool>>? SaveBoard { get; set; }

    /// <summary>
    /// Events for a day pass three stages: the grid visibility filter, the viewer filter, and then
    /// masking of content the viewer may not see.
    /// </summary>
    private IEnumerable<CalendarEvent> EventsOn(DateTime day) =>
        VisibilityLogic.MaskAll(CalendarLogic.FilterFor(ShownEvents.Where(x => CalendarLogic.IsOn(x, day)), Viewer), data, Viewer);

    /// <summary>担当者を名前の羅列にしない（誰のための予定かが一目で分かるように）</summary>
    private static string OwnersText(CalendarEvent item)
    {
        // An event with no owners is labelled as a shared schedule instead of by name.
        var owners = CalendarLogic.EventOwners(item);
        return owners.Count == 0 ? "全体予定" : string.Join("・", owners);
    }

    private Border EventTag(CalendarEvent item, string person)
    {
        string line = CalendarVisual.EventLine(item);
        bool isOwnTask = CalendarVisual.IsOwnTaskDue(item, person);
        var appearance = Application.Scheduling.ScheduleSeriesLogic.Appearance(item);
        // Text colour priority: the person's own due task or a late item uses NgInk, an item for
        // which IsOwnerEnd holds uses OwnerInk, and anything else uses the colour from the series
        // appearance.
        string ink = isOwnTask || item.IsLate ? "NgInk"
            : CalendarVisual.IsOwnerEnd(item, person, data) ? "OwnerInk" : appearance.InkResource;
        var text = new TextBlock
        {
            Text = item.Title, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (Brush)FindResource(ink), FontWeight = isOwnTask ? FontWeights.Bold : FontWeights.Normal,
        };
        // The left stripe uses the other-person mark when the appearance asks for it, otherwise
        // the event's line colour. The tooltip adds the creator when the entry came from someone
        // else.
        var tag = new Border
        {
            BorderBrush = (Brush)FindResource(appearance.ShowOtherMark ? "ScheduleOtherMark" : line), BorderThickness = (Thickness)FindResource("CalendarEventStripe"),
            Background = (Brush)FindResource(CalendarVisual.IsOwnerEnd(item, person, data) ? "OwnerBg" : "CardBg"), Padding = new Thickness(4, 2, 2, 2),
            Child = CalendarVisual.WithFromOtherBadge(text, appearance, true),
            Margin = new Thickness(0, 2, 0, 0),
            ToolTip = item.Title + "\n担当：" + OwnersText(item) +
                (appearance.FromOther ? "\n他人から登録：" + item.CreatorName : "")
        };
        return tag;
    }

    private void Day_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag holds the cell date set in Render.
        selectedDate = CalendarLogic.SelectedDate((DateTime)((Button)sender).Tag);
        ShowSelected();
        // Opens the entry dialog without a person heading, because the month grid is not per
        // person.
        OpenDayEntry(null);
    }

    /// <summary>選んだ日の予定を添えた日程登録の画面を開く（テストでは差し替える）</summary>
    public Func<PersonalScheduleEntryWindow, bool?> ShowDayEntryWindow { get; set; } =
        window => window.ShowDialog();

    /// <summary>開いている日程登録の画面。閉まっていたら null</summary>
    public PersonalScheduleEntryWindow? DayEntry { get; private set; }

    /// <summary>予定からタスクの画面を開く</summary>
    public Action<CalendarEvent>? OpenTaskRequested { get; set; }

    /// <summary>プロジェクト日程の変更・取消を受け持つ処理</summary>
    public Func<ProjectScheduleChangeRequest, System.Threading.Tasks.Task<(bool, string)>>? ChangeScheduleRequested { get; set; }

    /// <summary>車両・機材設備の台帳を取りに行く処理</summary>
    public Func<ProgressBoard.Resources.ResourceCatalog>? ResourceCatalogSource { get; set; }

    /// <summary>プロジェクト日程に、変更・取消の入口を付ける（登録した人と管理者だけ）</summary>
    private void AddProjectScheduleControls(StackPanel card, CalendarEvent item)
    {
        // Only project schedules with a schedule id, and only when a change handler is registered,
        // get these controls.
        if (ChangeScheduleRequested is null || item.ScheduleId == Guid.Empty || item.Kind != "プロジェクト日程")
        {
            return;
        }
        // The entry is looked up in the project's hierarchy by schedule id. If either the project
        // or the entry is missing, nothing is added.
        var project = data.Projects.FirstOrDefault(p => p.ProjectId == item.ProjectId);
        var entry = project is null ? null
            : ProjectHierarchyCompatibility.Read(project, steps).Schedules.FirstOrDefault(x => x.ScheduleId == item.ScheduleId);
        if (project is null || entry is null)
        {
            return;
        }
        bool isAdmin = Permission.IsAdminNow(null);
        // A cancelled entry shows when and why it was cancelled, with no buttons.
        if (entry.Cancelled)
        {
            card.Children.Add(new TextBlock
            {
                Text = "取消済み（" + entry.CancelledAt + "）" + (string.IsNullOrWhiteSpace(entry.CancelReason) ? "" : "　理由：" + entry.CancelReason),
                FontSize = 11, Foreground = (Brush)FindResource("InkSub"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            return;
        }
        // ProjectScheduleChange.CanModify decides from the entry, the current user id and admin
        // status; when it refuses, an explanation is shown instead of buttons.
        if (!ProjectScheduleChange.CanModify(entry, Actor.UserId, isAdmin))
        {
            card.Children.Add(new TextBlock
            {
                Text = "この予定を変更・取消できるのは、予定を登録した人と管理者だけです。",
                FontSize = 11, Foreground = (Brush)FindResource("InkSub"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            return;
        }
        var buttons = new WrapPanel();
        // Change opens a modal window. When it reports Saved, the events are resynced and redrawn.
        buttons.Children.Add(SeriesButton("変更", "S016-PS-CHANGE", () =>
        {
            var window = new Views.Project.ProjectScheduleChangeWindow(project, entry, ResourceCatalogSource?.Invoke(),
                Actor.UserId, Actor.DisplayName, isAdmin, ChangeScheduleRequested) { Owner = this };
            window.ShowDialog();
            if (window.Saved)
            {
                scheduleNotice = "予定を変更しました。";
                RefreshAfterProjectSchedule();
            }
        }));
        buttons.Children.Add(SeriesButton("取消", "S016-PS-CANCEL", async () =>
        {
            // Cancel asks first, then sends a request with the cancel flag set and the entry's
            // existing values. Any exception counts as a failure with a fixed message.
            if (!Views.Common.MessageDialogWindow.AskChoice(this, "予定の取消",
                $"「{entry.Title}」（{entry.Start:M/d HH:mm}〜）を取り消します。\n車両・機材設備の枠は空きます。予定は消さず「取消済み」として残ります。よろしいですか？",
                "取り消す", "やめる"))
            {
                return;
            }
            bool ok;
            string message;
            try
            {
                (ok, message) = await ChangeScheduleRequested!(new ProjectScheduleChangeRequest(
                    project.ProjectId, entry.ScheduleId, true, entry.Title,
                    new DateTimeOffset(entry.Start), new DateTimeOffset(entry.End), entry.EndImplied, entry.Note,
                    entry.Resources, Actor.UserId, Actor.DisplayName, isAdmin, ""));
            }
            catch (Exception)
            {
                ok = false;
                message = "取り消せませんでした。予定はそのままです。もう一度お試しください。";
            }
            // On success the events are resynced. On failure only the selected-day card is
            // redrawn, so the message shows at its top.
            scheduleNotice = ok ? "予定を取り消しました（枠は空きました）。" : message;
            if (ok)
            {
                RefreshAfterProjectSchedule();
            }
            else
            {
                ShowSelected();
            }
        }));
        card.Children.Add(buttons);
    }

    /// <summary>プロジェクト日程を変えた後は、予定を読み直して作り直す</summary>
    private void RefreshAfterProjectSchedule()
    {
        // Uses Sync rather than ReloadEvents, so the unreadable flag and its banner are brought up
        // to date as well.
        events = CalendarLogic.Sync(calendarPath, data, steps, out scheduleFileUnreadable);
        calendarVersion = scheduleStore.CurrentVersion();
        ShowUnreadableBanner();
        RenderCurrent();
    }

    /// <summary>選んだ日の予定を日程登録の画面に添えて開く。閉じたら予定の欄を元の場所に戻す</summary>
    private void OpenDayEntry(string? person = null)
    {
        // Does nothing while the window is not visible, unless the test override decides
        // otherwise.
        if (!(CanShowDayPopupOverride?.Invoke() ?? IsVisible)) { return; }
        // The selected-day card is lent out: a placeholder takes its slot and grid row, and the
        // card moves into a dock panel that the dialog shows beside its form.
        var parent = SelectedDayCard.Parent as Panel;
        if (parent is null) { return; }
        int index = parent.Children.IndexOf(SelectedDayCard);
        int row = Grid.GetRow(SelectedDayCard);
        var placeholder = new TextBlock
        {
            Text = "選んだ日の予定は、日程登録の画面の左に出しています。", TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8), Foreground = (Brush)FindResource("InkSub")
        };
        Grid.SetRow(placeholder, row);
        parent.Children.Remove(SelectedDayCard);
        parent.Children.Insert(index, placeholder);
        // The card is made visible here because the staff view keeps it collapsed.
        SelectedDayCard.Visibility = Visibility.Visible;
        var stack = new DockPanel();
        var who = new TextBlock
        {
            Text = person ?? "", FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6),
            Visibility = person is null ? Visibility.Collapsed : Visibility.Visible
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(who, "S016-PERSON-DAY-WHO");
        DockPanel.SetDock(who, Dock.Top);
        stack.Children.Add(who);
        var monthPerson = new Button
        {
            Content = "この人の月表示で見る", Style = (Style)FindResource("BrilevioButton"),
            Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Visibility = person is null ? Visibility.Collapsed : Visibility.Visible
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(monthPerson, "S016-PERSON-DAY-MONTH");
        DockPanel.SetDock(monthPerson, Dock.Bottom);
        stack.Children.Add(monthPerson);
        stack.Children.Add(SelectedDayCard);
        // The entry dialog gets the staff table's screen id in that view and the month screen id
        // otherwise.
        string screenId = viewMode == "社員の予定表" ? "SCR-016" : "SCR-055";
        var dialog = new PersonalScheduleEntryWindow(screenId, selectedDate, MemberActors(), Actor,
            SavePersonalEntry, projectContext);
        if (IsVisible) { dialog.Owner = this; }
        dialog.ShowExisting(stack);
        bool goMonth = false;
        // The month button only sets a flag and closes the dialog. The switch happens after the
        // dialog has returned and the card is back in place.
        monthPerson.Click += (_, _) => { goMonth = true; dialog.Close(); };
        DayEntry = dialog;
        bool? shown = null;
        try
        {
            // The cleanup in finally runs as soon as this call returns, so the default modal
            // ShowDialog keeps the card lent out until the dialog closes.
            shown = ShowDayEntryWindow(dialog);
        }
        finally
        {
            // Cleanup runs even if showing throws. The dialog releases the card and the card is
            // detached from whatever holds it. It is put back in its old slot only if it now has
            // no parent, and an InvalidOperationException during this is ignored.
            DayEntry = null;
            try
            {
                dialog.ReleaseExisting();
                DetachFromParent(SelectedDayCard);
                SelectedDayCard.Visibility = viewMode == "社員の予定表" ? Visibility.Collapsed : Visibility.Visible;
                if (LogicalTreeHelper.GetParent(SelectedDayCard) is null && VisualTreeHelper.GetParent(SelectedDayCard) is null)
                {
                    parent.Children.Remove(placeholder);
                    Grid.SetRow(SelectedDayCard, row);
                    // Math.Min keeps the insert index within range if the panel now has fewer
                    // children than when the card was taken.
                    parent.Children.Insert(Math.Min(index, parent.Children.Count), SelectedDayCard);
                }
            }
            catch (InvalidOperationException) { }
        }
        // Only a dialog that was shown, saved and produced a result sets the notice and redraws.
        if (shown == true && dialog.Saved && dialog.Result is { } result)
        {
            scheduleNotice = result.Message + "\n" + Application.Scheduling.ScheduleSeriesLogic.DescribeTargets(result.Affected ?? Array.Empty<CalendarEvent>());
            RenderCurrent();
        }
        // After switching to the month view, the grid is drawn once now and again at Loaded
        // priority, once layout has measured it.
        if (goMonth)
        {
            MonthView_Click(this, new RoutedEventArgs());
            ShowSelected();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
            {
                if (viewMode == "月表示")
                {
                    Render();
                }
            }));
        }
    }

    /// <summary>社員の予定表でマスを押した時、その人のその日の予定を開く</summary>
    public void OpenPersonDayPopup(string person, DateTime day)
    {
        // The clicked person is stored as the current user's viewer and selected in the viewer box
        // before the dialog opens, so the card lists that person's events.
        settings.SetViewerFor(MainWindow.CurrentPerson, person);
        ViewerBox.SelectedItem = person;
        selectedDate = CalendarLogic.SelectedDate(day);
        ShowSelected();
        OpenDayEntry(person);
    }

    /// <summary>テスト用：日の画面を開ける時だけ調べる処理の差し替え</summary>
    public Func<bool>? CanShowDayPopupOverride { get; set; }

    /// <summary>選んだ日の予定のウインドウを出す処理（テストでは差し替える）</summary>
    public Action<System.Windows.Window> ShowDayPopupWindow { get; set; } =
        window => window.Show();

    /// <summary>テスト・参照用：選ばれた日の予定のウインドウ。閉まっていたら null</summary>
    public System.Windows.Window? DayPopup => dayPopup;

    /// <summary>
    /// Checks the logical parent first, then the visual one. A panel simply removes the element; a
    /// decorator, content control or content presenter is cleared only if the element is still its
    /// current child.
    /// </summary>
    private static void DetachFromParent(System.Windows.FrameworkElement element)
    {
        var parent = LogicalTreeHelper.GetParent(element) ?? VisualTreeHelper.GetParent(element);
        switch (parent)
        {
            case Panel p: p.Children.Remove(element); break;
            case Decorator b: if (ReferenceEquals(b.Child, element)) b.Child = null; break;
            case ContentControl c: if (ReferenceEquals(c.Content, element)) c.Content = null; break;
            case ContentPresenter cp: if (ReferenceEquals(cp.Content, element)) cp.Content = null; break;
        }
        // すでに外れている・枠が別の物に替わっている時は、そのまま
    }

    /// <summary>選んだ日の予定を小さなウインドウで開く。閉じたら予定の欄を元の場所に戻す</summary>
    private void OpenDayPopup(string? person = null)
    {
        if (!(CanShowDayPopupOverride?.Invoke() ?? IsVisible)) { return; }
        dayPopupPerson = person;
        // A popup that is already open is reused: only its heading and title change, and it is
        // brought to the front.
        if (dayPopup is not null)
        {
            // 開いたままの時は見出しだけ付け替える
            if (dayPopupWho is not null)
            {
                dayPopupWho.Text = person ?? "";
                dayPopupWho.Visibility = person is null ? Visibility.Collapsed : Visibility.Visible;
            }
            dayPopup.Title = (person is null ? "選んだ日の予定" : person + "　の予定");
            dayPopup.Activate();
            return;
        }
        // 選んだ日の予定は、枠から借りて小さなウインドウに見せる。閉じたら必ず元に戻す
        var parent = SelectedDayCard.Parent as Panel;
        if (parent is null) { return; }
        int index = parent.Children.IndexOf(SelectedDayCard);
        int row = Grid.GetRow(SelectedDayCard);
        var placeholder = new TextBlock
        {
            Text = "選んだ日の予定は、小さな窓に出しています。", TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8), Foreground = (Brush)FindResource("InkSub")
        };
        Grid.SetRow(placeholder, row);
        parent.Children.Remove(SelectedDayCard);
        parent.Children.Insert(index, placeholder);
        SelectedDayCard.Visibility = Visibility.Visible;
        var stack = new DockPanel();
        dayPopupWho = new TextBlock
        {
            Text = person ?? "", FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6),
            Visibility = person is null ? Visibility.Collapsed : Visibility.Visible
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(dayPopupWho, "S016-PERSON-DAY-WHO");
        DockPanel.SetDock(dayPopupWho, Dock.Top);
        stack.Children.Add(dayPopupWho);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        var close = new Button
        {
            Content = "閉じる", Style = (Style)FindResource("BrilevioButtonPrimary"),
            Padding = new Thickness(14, 4, 14, 4), IsCancel = true
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(close, "S055-DAY-POPUP-CLOSE");
        DockPanel.SetDock(actions, Dock.Bottom);
        stack.Children.Add(actions);
        stack.Children.Add(SelectedDayCard);
        // The popup is modeless, 340 by 620, kept out of the taskbar and placed by hand.
        var popup = new System.Windows.Window
        {
            Title = (person is null ? "選んだ日の予定" : person + "　の予定"), Height = 620, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual, Padding = new Thickness(12, 56, 12, 34), Content = stack
        };
        if (IsVisible) { popup.Owner = this; }
        var monthPerson = new Button
        {
            Content = "この人の月表示で見る", Style = (Style)FindResource("BrilevioButton"),
            Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4),
            Visibility = person is null ? Visibility.Collapsed : Visibility.Visible
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(monthPerson, "S016-PERSON-DAY-MONTH");
        monthPerson.Click += (_, _) => { popup.Close(); MonthView_Click(this, new RoutedEventArgs()); ShowSelected(); };
        close.Click += (_, _) => popup.Close();
        actions.Children.Add(monthPerson);
        actions.Children.Add(close);
        popup.Width = 340;
        var work = SystemParameters.WorkArea;
        // 最大化・位置未定の時は作業領域を基準にして、画面の外へはみ出さないように置く
        var anchor = WindowState == WindowState.Maximized || double.IsNaN(Left)
            ? work : new Rect(Left, Top, ActualWidth, ActualHeight);
        // Right-aligned with the owner's right edge inside the work area. With a work area from 0
        // to 1920 and the window at Left 100 and width 1200: Left = min(1300, 1920) - 340 - 4 =
        // 956. Top is 150 below the window's top, but never lower than the work-area bottom minus
        // 620.
        popup.Left = Math.Max(work.Left, Math.Min(anchor.Right, work.Right) - popup.Width - 4);
        popup.Top = Math.Max(work.Top, Math.Min(anchor.Top + 150, work.Bottom - popup.Height));
        popup.SetResourceReference(BackgroundProperty, "PageBg");
        System.Windows.Automation.AutomationProperties.SetAutomationId(popup, "S055-DAY-POPUP");
        // On close the popup references are cleared, so the next click builds a new popup. The
        // card is then returned in the same way as in OpenDayEntry.
        popup.Closed += (_, _) =>
        {
            dayPopup = null;
            dayPopupWho = null;
            try
            {
                popup.Content = null;
                DetachFromParent(SelectedDayCard);
                SelectedDayCard.Visibility = viewMode == "社員の予定表" ? Visibility.Collapsed : Visibility.Visible;
                if (LogicalTreeHelper.GetParent(SelectedDayCard) is null && VisualTreeHelper.GetParent(SelectedDayCard) is null)
                {
                    parent.Children.Remove(placeholder);
                    Grid.SetRow(SelectedDayCard, row);
                    parent.Children.Insert(Math.Min(index, parent.Children.Count), SelectedDayCard);
                }
            }
            // 閉じた時にほかの場所へ動かしていて戻せなかった時は、戻さない
            catch (InvalidOperationException) { }
        };
        dayPopup = popup;
        // Shown through the replaceable delegate, whose default is a modeless Show, so the card
        // returns only from the Closed handler.
        ShowDayPopupWindow(popup);
    }

    /// <summary>読めない予定がある間は見出しの横に案内と「読み直す」を出す</summary>
    private void ShowUnreadableBanner()
    {
        // The banner goes into the panel that holds the insight button; if that button has no
        // panel parent, nothing is shown.
        if (InsightButton.Parent is not Panel bar)
        {
            return;
        }
        // The previously added banner is removed first, so repeated calls do not stack banners.
        if (unreadableBanner is not null)
        {
            bar.Children.Remove(unreadableBanner);
            unreadableBanner = null;
        }
        if (!scheduleFileUnreadable)
        {
            return;
        }
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var banner = new Border
        {
            Child = row, Padding = new Thickness(10, 4, 6, 4), CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        };
        banner.SetResourceReference(Border.BackgroundProperty, "WarnBg");
        System.Windows.Automation.AutomationProperties.SetAutomationId(banner, "S016-SCHEDULE-UNREADABLE");
        row.Children.Add(new TextBlock
        {
            Text = ScheduleUnreadableNotice + " 直らない時は、会社の管理者へご相談ください。",
            TextWrapping = TextWrapping.Wrap, MaxWidth = 460, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("WarnInk"), FontWeight = FontWeights.SemiBold,
        });
        var retry = new Button { Content = "読み直す", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        retry.SetResourceReference(FrameworkElement.StyleProperty, "ProgressHeaderAction");
        System.Windows.Automation.AutomationProperties.SetAutomationId(retry, "S016-SCHEDULE-REREAD");
        // Reread resyncs from the file, refreshes the version and this banner, then redraws
        // whichever layout is active.
        retry.Click += (_, _) =>
        {
            // もう一度読み、見えているマスも作り直す
            events = CalendarLogic.Sync(calendarPath, data, steps, out scheduleFileUnreadable);
            calendarVersion = scheduleStore.CurrentVersion();
            ShowUnreadableBanner();
            if (viewMode == "社員の予定表") { RenderPeople(); } else if (viewMode == "週表示") { RenderWeek(); } else { Render(); }
        };
        row.Children.Add(retry);
        bar.Children.Insert(0, banner);
        unreadableBanner = banner;
    }

    private void ShowSelected()
    {
        // Rebuilds the card: any schedule notice first, then one card per event, or a no-events
        // line.
        SelectedDateText.Text = selectedDate.ToString("yyyy年M月d日") + " の予定";
        SelectedEventsPanel.Children.Clear();
        if (scheduleNotice.Length > 0)
        {
            var notice = new TextBlock { Text = scheduleNotice, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("OkInk"), Margin = new Thickness(0, 0, 0, 8) };
            System.Windows.Automation.AutomationProperties.SetAutomationId(notice, "S016-SCHEDULE-NOTICE");
            SelectedEventsPanel.Children.Add(notice);
        }
        // 週表示で人のマスを押した時は、そのマスと同じ予定を出す
        List<CalendarEvent> todays = viewMode == "週表示" && selectedWeekPerson.Length > 0
            ? CalendarLogic.VisibleWeekCell(ShownEvents, selectedWeekPerson, selectedDate, data, Viewer).ToList()
            : EventsOn(selectedDate).ToList();
        // Cancelled events on the date are added when the actor may modify them, or, for project
        // schedules, when the user is an admin or created the entry (creator id above 0). The
        // actor can then restore them or see their status.
        todays.AddRange(events.Where(x => x.IsCancelled && CalendarLogic.IsOn(x, selectedDate) &&
            (Application.Scheduling.ScheduleSeriesLogic.CanModify(x, Actor) ||
             (x.Kind == "プロジェクト日程" && (Permission.IsAdminNow(null) || (x.CreatorUserId > 0 && x.CreatorUserId == Actor.UserId))))));
        foreach (var item in todays)
        {
            // 内容を伏せた予定は、概要欄でも中身を出さない
            bool restricted = item.Title.Contains("（内容は非公開）", StringComparison.Ordinal);
            string detail = $"{item.Date}\nプロジェクト：{(string.IsNullOrWhiteSpace(item.ProjectName) ? "プロジェクト未設定" : item.ProjectName)}\n種類：{item.Kind}\n内容：{item.Title}\n担当：{OwnersText(item)}";
            // Series entries add their time range, when a start time is set, and their creator,
            // unless the content is masked.
            if (Application.Scheduling.ScheduleSeriesLogic.IsSeriesEntry(item) && !restricted)
            {
                if (item.StartTime.Length > 0)
                {
                    detail += "\n時刻：" + item.StartTime + "～" + item.EndTime;
                }
                detail += "\n登録した人：" + item.CreatorName;
            }
            if (!string.IsNullOrWhiteSpace(item.Place))
            {
                detail += "\n場所：" + item.Place;
            }
            if (!string.IsNullOrWhiteSpace(item.Note))
            {
                detail += "\nメモ：" + item.Note;
            }
            if (restricted) { detail += "\n\nこのプロジェクトのメンバーではないため、内容は表示していません。"; }
            var appearance = Application.Scheduling.ScheduleSeriesLogic.Appearance(item);
            var text = new TextBlock
            {
                Text = (item.IsCancelled ? "【取消済み】\n" : "") + detail + (item.IsLate ? "\n期限より後の対応日です" : ""),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource(item.IsLate ? "NgInk" : item.IsCancelled ? "InkSub" : appearance.InkResource)
            };
            var card = new StackPanel();
            card.Children.Add(CalendarVisual.WithFromOtherBadge(text, appearance, false));
            if (Application.Scheduling.ScheduleSeriesLogic.IsSeriesEntry(item) && !restricted)
            {
                AddSeriesControls(card, item);
            }
            // タスクの日程として作られた予定かどうか
            bool taskStyle = MainWindow.WeekStripTask(item) is not null;
            // 内容を伏せた予定は、中身のタスクを開かない
            if (!restricted && OpenTaskRequested is not null && taskStyle)
            {
                var open = new Button
                {
                    Content = "そのタスクを開く", Style = (Style)FindResource("BrilevioButtonPrimary"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0)
                };
                System.Windows.Automation.AutomationProperties.SetAutomationId(open, "S016-OPEN-TASK");
                var target = item;
                // 日程登録の画面が開いていれば閉じてから、タスクの画面を開く
                void OpenTask()
                {
                    // Closing a dialog that is already closing can raise
                    // InvalidOperationException, which is ignored so the task screen still opens.
                    try { DayEntry?.Close(); } catch (System.InvalidOperationException) { }
                    OpenTaskRequested?.Invoke(target);
                }
                open.Click += (_, _) => OpenTask();
                card.Children.Add(open);
                text.Cursor = System.Windows.Input.Cursors.Hand;
                text.ToolTip = "押すと、このタスクの画面を開きます";
                text.MouseLeftButtonUp += (_, _) => OpenTask();
            }
            else if (restricted && taskStyle)
            {
                card.Children.Add(new TextBlock { Text = "メンバーではないため、このタスクは開けません。", FontSize = 11, Foreground = (Brush)FindResource("InkSub"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            }
            // Change and cancel controls for project schedules are added only for events whose
            // content is not masked.
            if (!restricted)
            {
                AddProjectScheduleControls(card, item);
            }
            if (!restricted && !string.IsNullOrWhiteSpace(item.ProjectName) && editProject is not null)
            {
                var open = new Button
                {
                    Content = "そのプロジェクトを開く", Style = (Style)FindResource("BrilevioButton"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0)
                };
                open.Click += async (_, _) =>
                {
                    // The project is found by id when the event carries one, otherwise by exact
                    // name match.
                    var target = item.ProjectId != Guid.Empty
                        ? data.Projects.FirstOrDefault(x => x.ProjectId == item.ProjectId)
                        : data.Projects.FirstOrDefault(x => x.Name == item.ProjectName);
                    if (target is not null)
                    {
                        await editProject(target);
                    }
                };
                card.Children.Add(open);
            }
            SelectedEventsPanel.Children.Add(new Border { Child = card, Style = (Style)FindResource("BrilevioCard") });
        }
        // The count includes cancelled entries appended above, so the empty line appears only when
        // nothing at all is listed.
        if (todays.Count == 0)
        {
            SelectedEventsPanel.Children.Add(new TextBlock { Text = "予定はありません。", Foreground = (Brush)FindResource("InkSub") });
        }
    }

    private enum SeriesAction { Change, Cancel, Restore }

    /// <summary>
    /// Restore is the fallback arm, so any value other than change or cancel reads as restore.
    /// </summary>
    private static string VerbOf(SeriesAction action) => action switch
    {
        SeriesAction.Change => "変更",
        SeriesAction.Cancel => "取消",
        _ => "復元"
    };

    /// <summary>
    /// Shared factory for small action buttons; the click callback runs with no arguments, and the
    /// automation id is set for UI tests.
    /// </summary>
    private Button SeriesButton(string label, string automationId, Action click)
    {
        var button = new Button
        {
            Content = label, Style = (Style)FindResource("BrilevioButton"),
            Margin = new Thickness(0, 6, 6, 0), Padding = new Thickness(10, 4, 10, 4), MinWidth = 0
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(button, automationId);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// 予定の変更・取消は「この日だけ」か「すべての日程」を必ず正しい内容で表示してから確定する。
    /// サービスは範囲全件を1つの操作として書き込むため、誤操作で広がらない
    /// </summary>
    private void AddSeriesControls(StackPanel card, CalendarEvent item)
    {
        // One actor is taken for the permission check; callers that pass the check get the
        // buttons, others get an explanation line.
        var actor = Actor;
        if (!Application.Scheduling.ScheduleSeriesLogic.CanModify(item, actor))
        {
            card.Children.Add(new TextBlock
            {
                Text = "この予定を変更・取消できるのは、登録した人と予定を入れられた本人です。",
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = (Brush)FindResource("InkSub"),
                Margin = new Thickness(0, 6, 0, 0)
            });
            return;
        }
        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("NgInk"), Margin = new Thickness(0, 4, 0, 0)
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(status, "S016-SCHEDULE-STATUS");
        var actions = new WrapPanel();
        // A cancelled entry offers only restore. Any other entry offers change and cancel, and
        // each button opens an inline confirmation panel.
        if (item.IsCancelled)
        {
            actions.Children.Add(SeriesButton("復元", "S016-SCHEDULE-RESTORE", () => BeginSeriesAction(card, actions, status, item, SeriesAction.Restore)));
        }
        else
        {
            actions.Children.Add(SeriesButton("変更", "S016-SCHEDULE-CHANGE", () => BeginSeriesAction(card, actions, status, item, SeriesAction.Change)));
            actions.Children.Add(SeriesButton("取消", "S016-SCHEDULE-CANCEL", () => BeginSeriesAction(card, actions, status, item, SeriesAction.Cancel)));
        }
        card.Children.Add(actions);
        card.Children.Add(status);
    }

    /// <summary>変更・取消できる対象だけを確認に出す（復元は取消済みの日だけ）</summary>
    private static Func<CalendarEvent, bool> Applicable(SeriesAction action) =>
        action == SeriesAction.Restore ? (CalendarEvent x) => x.IsCancelled : (CalendarEvent x) => !x.IsCancelled;

    private void BeginSeriesAction(StackPanel card, System.Windows.UIElement actions, TextBlock status, CalendarEvent item, SeriesAction action)
    {
        status.Text = "";
        // sameDay holds the targets of the whole series (AllDays scope), filtered to those the
        // action applies to. Its count decides whether the scope question is asked at all.
        List<CalendarEvent> sameDay =
            Application.Scheduling.ScheduleSeriesLogic.TargetsOf(events, item, Application.Scheduling.ScheduleScope.AllDays, Actor)
            .Where(Applicable(action)).ToList();
        // 確認の欄は、出た時に一度だけ見える所へ寄せる
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // LayoutUpdated fires repeatedly; the Tag marker limits this handler's scroll into view to
        // the first time the panel is loaded.
        void BringIntoView(object? s, EventArgs args)
        {
            if (panel.IsLoaded && panel.Tag is null)
            {
                panel.Tag = "shown";
                panel.BringIntoView();
            }
        }
        panel.LayoutUpdated += BringIntoView;
        panel.SizeChanged += (_, _) => panel.BringIntoView();
        // The original buttons are hidden while the panel is open. Back removes the panel, shows
        // the buttons again and clears the status.
        actions.Visibility = Visibility.Collapsed;
        card.Children.Insert(card.Children.IndexOf(status), panel);
        void Back()
        {
            card.Children.Remove(panel);
            actions.Visibility = Visibility.Visible;
            status.Text = "";
        }
        if (sameDay.Count <= 1)
        {
            // 対象が1件だけの時は、範囲を聞かずにこの日だけの確認へ進む
            ShowSeriesConfirm(panel, status, item, Application.Scheduling.ScheduleScope.ThisDay, action, Back);
            return;
        }
        // With two or more targets, the user picks this day only, all days, or back; picking a
        // scope clears the panel and shows the confirmation for that scope.
        panel.Children.Add(new TextBlock { Text = "どの日程を" + VerbOf(action) + "しますか。", FontWeight = FontWeights.Bold });
        var choices = new WrapPanel();
        choices.Children.Add(SeriesButton("この日だけ", "S016-SCOPE-THIS-DAY", () => { panel.Children.Clear(); ShowSeriesConfirm(panel, status, item, Application.Scheduling.ScheduleScope.ThisDay, action, Back); }));
        choices.Children.Add(SeriesButton("すべての日程", "S016-SCOPE-ALL-DAYS", () => { panel.Children.Clear(); ShowSeriesConfirm(panel, status, item, Application.Scheduling.ScheduleScope.AllDays, action, Back); }));
        choices.Children.Add(SeriesButton("戻る", "S016-SCOPE-BACK", Back));
        panel.Children.Add(choices);
    }

    private void ShowSeriesConfirm(StackPanel panel, TextBlock status, CalendarEvent item, Application.Scheduling.ScheduleScope scope, SeriesAction action, Action back)
    {
        // affected uses the chosen scope, so for this day only it is usually the single
        // occurrence, still filtered by the action.
        var affected = Application.Scheduling.ScheduleSeriesLogic.TargetsOf(events, item, scope, Actor).Where(Applicable(action)).ToList();
        if (action == SeriesAction.Change && scope == Application.Scheduling.ScheduleScope.ThisDay)
        {
            // この日だけの変更は、確認の欄を閉じて変更の画面を開く
            back();
            OpenScheduleChange(item, scope, affected);
            return;
        }
        panel.Children.Add(new TextBlock
        {
            Text = (scope == Application.Scheduling.ScheduleScope.AllDays
                ? "すべての日程を" + VerbOf(action) + "します。\n"
                : "この日の予定を" + VerbOf(action) + "します。\n") +
                Application.Scheduling.ScheduleSeriesLogic.DescribeTargets(affected),
            TextWrapping = TextWrapping.Wrap
        });
        TextBox? reason = null;
        // Cancellation adds a reason box, whose text is passed to ScheduleSeriesLogic.Cancel (an
        // empty string if there is no box).
        if (action == SeriesAction.Cancel)
        {
            panel.Children.Add(new TextBlock { Text = "取消の理由（必須）", Margin = new Thickness(0, 6, 0, 2) });
            reason = new TextBox { Style = (Style)FindResource("BrilevioTextBox") };
            System.Windows.Automation.AutomationProperties.SetAutomationId(reason, "S016-CANCEL-REASON");
            panel.Children.Add(reason);
        }
        // One operation id per confirmation panel. Every press of its execute button sends the
        // same id, so a second press after a failure carries the same id as the first.
        var operationId = Guid.NewGuid();
        var buttons = new WrapPanel();
        Button? execute = null;
        execute = SeriesButton(VerbOf(action) + "する", "S016-SCHEDULE-EXECUTE", () =>
        {
            if (action == SeriesAction.Change)
            {
                back();
                OpenScheduleChange(item, scope, affected);
                return;
            }
            // The button is disabled while the operation runs and enabled again only on failure,
            // so a confirmed action cannot be sent twice from this panel.
            execute!.IsEnabled = false;
            var operation = action == SeriesAction.Cancel
                ? Application.Scheduling.ScheduleSeriesLogic.Cancel(events, item.OccurrenceId, scope, reason?.Text ?? "", Actor, operationId, DateTime.Now)
                : Application.Scheduling.ScheduleSeriesLogic.Restore(events, item.OccurrenceId, scope, Actor, operationId, DateTime.Now);
            var result = CommitSchedule(operation);
            if (result.Outcome is Application.Scheduling.ScheduleOutcome.Committed or Application.Scheduling.ScheduleOutcome.Replayed)
            {
                // 確定した後は、確認の欄を残してさらに変更できないようにする
                scheduleNotice = result.Message + "\n" + Application.Scheduling.ScheduleSeriesLogic.DescribeTargets(result.Affected ?? Array.Empty<CalendarEvent>());
                RenderCurrent();
            }
            else
            {
                status.Text = result.Message;
                execute!.IsEnabled = true;
            }
        });
        buttons.Children.Add(execute);
        buttons.Children.Add(SeriesButton("戻る", "S016-SCHEDULE-BACK", back));
        panel.Children.Add(buttons);
    }

    private void OpenScheduleChange(CalendarEvent item, Application.Scheduling.ScheduleScope scope, IReadOnlyList<CalendarEvent> affected)
    {
        // The change window builds a patch and calls back with its own operation id. The callback
        // applies the patch to the current events for the chosen scope and commits it.
        var window = PersonalScheduleEntryWindow.ForChange(item, scope, affected,
            (patch, operationId) => CommitSchedule(
                Application.Scheduling.ScheduleSeriesLogic.Change(events, item.OccurrenceId, scope, patch, Actor, operationId, DateTime.Now)));
        window.Owner = this;
        if (window.ShowDialog() == true && window.Result is { } result)
        {
            scheduleNotice = result.Message + "\n" + Application.Scheduling.ScheduleSeriesLogic.DescribeTargets(result.Affected ?? Array.Empty<CalendarEvent>());
            RenderCurrent();
        }
    }

    /// <summary>同じ送り状は再実行しない。入力・バージョン・対象範囲が違う場合は衝突として止める</summary>
    private Application.Scheduling.ScheduleResult CommitSchedule(Application.Scheduling.ScheduleResult candidate)
    {
        // A result already marked Replayed is returned without writing, and events and version
        // stay as they are.
        if (candidate.Outcome == Application.Scheduling.ScheduleOutcome.Replayed)
        {
            return candidate;
        }
        // The store compares calendarVersion with the file's current version. On success the new
        // event list and version replace the cached ones.
        var result = scheduleStore.Commit(candidate, calendarVersion);
        if (result.Outcome == Application.Scheduling.ScheduleOutcome.Committed)
        {
            events = result.Events;
            calendarVersion = scheduleStore.CurrentVersion();
            try
            {
                Application.Mobile.A03MobileRuntime.AfterCalendarSaved(result.Events, result.ScheduleId);
            }
            catch (Exception)
            {
                // 端末向けの処理の失敗でカレンダーの保存を打ち消さない
            }
        }
        else if (result.Outcome == Application.Scheduling.ScheduleOutcome.Conflict)
        {
            // On conflict the events are reloaded and the message says nothing was saved; the
            // caller still receives the Conflict outcome and keeps its panel open.
            ReloadEvents();
            result = result with { Message = "ほかの人が先に予定を変えました。保存していません。最新の予定を読み直したので、内容を確かめてもう一度押してください。" };
        }
        return result;
    }

    /// <summary>保存した予定と自動で作る予定を読み直す</summary>
    private void ReloadEvents()
    {
        // The version is read before the file is loaded, so a write landing between the two makes
        // the next commit conflict rather than go unnoticed.
        calendarVersion = scheduleStore.CurrentVersion();
        events = CalendarLogic.Merge(CalendarLogic.Load(calendarPath), CalendarLogic.MakeAutomatic(data, steps));
    }

    /// <summary>今の表示方法で作り直し、選んだ日の予定も出し直す</summary>
    private void RenderCurrent()
    {
        // Redraws whichever layout is active, then rebuilds the selected-day card, so a new
        // schedule notice appears in both.
        if (viewMode == "社員の予定表")
        {
            RenderPeople();
        }
        else if (viewMode == "週表示")
        {
            RenderWeek();
        }
        else
        {
            Render();
        }
        ShowSelected();
    }

    /// <summary>共通の見出しから表示方法を切り替える</summary>
    private bool SwitchFromHeader(string mode)
    {
        ShowMode(mode);
        return true;
    }

    /// <summary>右上に重ねて出る共通の表示の幅だけ、見出しの右に余白を空ける</summary>
    private void ReserveSpaceForCommonOverlay()
    {
        // The overlay is recognised as a TextBlock with the maximum z-index, aligned top-right,
        // within three grid levels of the window content.
        var overlay = GridDescendants(Content, 3).FirstOrDefault(x => x is TextBlock &&
            Panel.GetZIndex(x) == int.MaxValue &&
            x.VerticalAlignment == System.Windows.VerticalAlignment.Top &&
            x.HorizontalAlignment == System.Windows.HorizontalAlignment.Right);
        if (overlay is null)
        {
            return;
        }
        // The header's right margin follows the overlay's width plus its own right margin, and is
        // updated whenever the overlay resizes.
        overlay.SizeChanged += (_, _) => ArrangeHeader();
        void ArrangeHeader() =>
            CalendarHeaderGrid.Margin = new Thickness(0, 0, overlay.ActualWidth + overlay.Margin.Right, 0);
        ArrangeHeader();
    }

    /// <summary>Grid の中の要素を、決めた深さまでたどって並べる</summary>
    internal static IEnumerable<FrameworkElement> GridDescendants(object? content, int depth)
    {
        // Descends only through Grid containers. With depth 3 it yields the content grid's
        // children, their children where those are grids, and one level further, each parent ahead
        // of its descendants.
        if (content is not Grid grid || depth <= 0)
        {
            return Array.Empty<FrameworkElement>();
        }
        return grid.Children.OfType<FrameworkElement>().SelectMany(x => GridDescendants(x, depth - 1).Prepend(x));
    }

    /// <summary>予定を入れられる相手（名簿の人に、分かれば共通ユーザーIDを添える）</summary>
    private IReadOnlyList<Application.Scheduling.ScheduleActor> MemberActors()
    {
        // Maps trimmed display names and user names to common user ids; on duplicates the first
        // entry wins.
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        try
        {
            foreach (var user in ProjectManagementUsers.Load(null).EnabledUsers())
            {
                if (!string.IsNullOrWhiteSpace(user.DisplayName)) { ids.TryAdd(user.DisplayName.Trim(), user.CommonUserId); }
                if (!string.IsNullOrWhiteSpace(user.UserName)) { ids.TryAdd(user.UserName.Trim(), user.CommonUserId); }
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // 名簿が読めない時は、止めずに共通ユーザーIDなしで出す
        }
        // Members missing from the map get id 0 from GetValueOrDefault, and so do all members when
        // the roster file cannot be read.
        return members.Select(x => new Application.Scheduling.ScheduleActor(ids.GetValueOrDefault(x), x)).ToList();
    }

    private void Previous_Click(object sender, RoutedEventArgs e)
    {
        shownMonth = shownMonth.AddMonths(-1);
        Render();
    }
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        shownMonth = shownMonth.AddMonths(1);
        Render();
    }
    private void Today_Click(object sender, RoutedEventArgs e)
    {
        shownMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        selectedDate = CalendarLogic.SelectedDate(DateTime.Today);
        Render();
    }
    private void Target_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection events raised before ExportButton exists are ignored.
        if (ExportButton is null)
        {
            return;
        }
        // Index 1 exports tasks and events; any other index exports events only. The choice is
        // saved and the export button is then collapsed.
        var target = TargetBox.SelectedIndex == 1 ? CalendarTarget.TaskAndEvent : CalendarTarget.EventOnly;
        settings ??= new CalendarExportSettings();
        settings.Target = target;
        SaveSettings();
        ExportButton.Visibility = Visibility.Collapsed;
    }

    private void Viewer_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is ignored; otherwise the viewer is stored for the current user and
        // the active grid is redrawn.
        if (ViewerBox.SelectedItem is null)
        {
            return;
        }
        settings ??= new CalendarExportSettings();
        settings.SetViewerFor(MainWindow.CurrentPerson, Viewer);
        SaveSettings();
        if (viewMode == "週表示")
        {
            RenderWeek();
            return;
        }
        Render();
    }
    private void MonthView_Click(object sender, RoutedEventArgs e) => ShowMode("月表示");
    private void PeopleView_Click(object sender, RoutedEventArgs e) => ShowMode("社員の予定表");
    /// <summary>社員の予定表の行に出すもの（-1 は社員、それ以外は車両・機材設備）</summary>
    private int peopleAxis = -1;
    /// <summary>
    /// The selected axis button gets the primary style and the table is rebuilt. RenderPeople casts
    /// 0 and 1 to ResourceKind, and -1 keeps the staff rows.
    /// </summary>
    private void SetPeopleAxis(int axis)
    {
        peopleAxis = axis;
        AxisPersonButton.SetResourceReference(StyleProperty, axis == -1 ? "BrilevioButtonPrimary" : "BrilevioButton");
        AxisVehicleButton.SetResourceReference(StyleProperty, axis == 0 ? "BrilevioButtonPrimary" : "BrilevioButton");
        AxisEquipmentButton.SetResourceReference(StyleProperty, axis == 1 ? "BrilevioButtonPrimary" : "BrilevioButton");
        RenderPeople();
    }
    private void AxisPerson_Click(object sender, RoutedEventArgs e) => SetPeopleAxis(-1);
    private void AxisVehicle_Click(object sender, RoutedEventArgs e) => SetPeopleAxis(0);
    private void AxisEquipment_Click(object sender, RoutedEventArgs e) => SetPeopleAxis(1);

    private void PreviousPeople_Click(object sender, RoutedEventArgs e) { peopleStart = peopleStart.AddDays(-7); RenderPeople(); }
    private void NextPeople_Click(object sender, RoutedEventArgs e) { peopleStart = peopleStart.AddDays(7); RenderPeople(); }
    private void TodayPeople_Click(object sender, RoutedEventArgs e) { peopleStart = DateTime.Today; RenderPeople(); }
    private void WeekView_Click(object sender, RoutedEventArgs e) => ShowMode("週表示");

    /// <summary>社員の予定表の日付見出しに付ける名前（8日目以降は付けない）</summary>
    private static readonly string[] PeopleDayControlIds =
    {
        "CTRL-SCR-016-008", "CTRL-SCR-016-009", "CTRL-SCR-016-010", "CTRL-SCR-016-011",
        "CTRL-SCR-016-012", "CTRL-SCR-016-013", "CTRL-SCR-016-014"
    };
    /// <summary>社員の予定表で最後に出した日数</summary>
    private int shownPeopleDays = 14;

    /// <summary>表示方法を切り替える</summary>
    private void ShowMode(string mode)
    {
        // Any value other than the staff or week name becomes the month view. The panels,
        // navigation bars and header ids are then switched to match.
        viewMode = mode == "社員の予定表" || mode == "週表示" ? mode : "月表示";
        CommonHeader.ScreenId = viewMode == "月表示" ? "SCR-055" : "SCR-016";
        MonthPanel.Visibility = viewMode == "月表示" ? Visibility.Visible : Visibility.Collapsed;
        PeoplePanel.Visibility = viewMode == "社員の予定表" ? Visibility.Visible : Visibility.Collapsed;
        WeekPanel.Visibility = viewMode == "週表示" ? Visibility.Visible : Visibility.Collapsed;
        MonthNavigation.Visibility = viewMode == "月表示" ? Visibility.Visible : Visibility.Collapsed;
        WeekNavigation.Visibility = viewMode == "週表示" ? Visibility.Visible : Visibility.Collapsed;
        PeopleNavigation.Visibility = viewMode == "社員の予定表" ? Visibility.Visible : Visibility.Collapsed;
        MonthlyActionsPanel.Visibility = viewMode == "月表示" ? Visibility.Visible : Visibility.Collapsed;
        // 社員の予定表は選んだ日の欄を持たないので、日のウインドウが出ていれば閉じる
        if (viewMode == "社員の予定表") { dayPopup?.Close(); }
        SelectedDayCard.Visibility = viewMode == "社員の予定表" ? Visibility.Collapsed : Visibility.Visible;
        CalendarActionsPanel.Visibility = viewMode == "月表示" ? Visibility.Collapsed : Visibility.Visible;
        if (viewMode is "週表示" or "社員の予定表")
        {
            NextHereGuide.Mark(RegisterScheduleButton, "メンバー工程週", "予定を登録する");
        }
        // AI の相談欄の宛先を表示方法に合わせる
        ScreenAiChat.ScreenId = viewMode == "月表示" ? "SCR-055" : "SCR-016";
        ScreenAiChat.Visibility = Visibility.Visible;
        if (viewMode != "社員の予定表") { PeopleAiChat.CloseBox(); }
        System.Windows.Automation.AutomationProperties.SetAutomationId(CloseScreenButton, viewMode == "月表示" ? "CTRL-SCR-055-EXIT" : "CTRL-SCR-016-EXIT");
        MonthViewButton.Style = (Style)FindResource(viewMode == "月表示" ? "ProgressHeaderEntry" : "ProgressHeaderAction"); PeopleViewButton.Style = (Style)FindResource(viewMode == "社員の予定表" ? "ProgressHeaderEntry" : "ProgressHeaderAction"); WeekViewButton.Style = (Style)FindResource(viewMode == "週表示" ? "ProgressHeaderEntry" : "ProgressHeaderAction");
        if (dedicatedMode)
        {
            MonthViewButton.Visibility = PeopleViewButton.Visibility = WeekViewButton.Visibility = Visibility.Collapsed;
        }
        // Settings are saved before rendering. The AI panel is placed twice: once now, and once
        // after layout has sized the rebuilt table.
        SaveSettings();
        if (viewMode == "社員の予定表") { RenderPeople(); } else if (viewMode == "週表示") { RenderWeek(); } else { Render(); }
        PlacePeopleAi();
        // 表を作り直した後の大きさで、もう一度置き直す
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)PlacePeopleAi);
    }
    private void PreviousWeek_Click(object sender, RoutedEventArgs e) { shownWeekStart = shownWeekStart.AddDays(-7); RenderWeek(); }
    private void NextWeek_Click(object sender, RoutedEventArgs e) { shownWeekStart = shownWeekStart.AddDays(7); RenderWeek(); }
    private void CurrentWeek_Click(object sender, RoutedEventArgs e) { shownWeekStart = DateTime.Today; RenderWeek(); }

    private void RenderWeek()
    {
        // Seven days from the anchor with offset 0; the header text shows the first and last of
        // them.
        var days = CalendarLogic.WeekDays(shownWeekStart, 0);
        MonthText.Text = $"表示期間　{days[0]:yyyy-MM-dd} ～ {days[^1]:yyyy-MM-dd}";
        WeekGrid.Children.Clear();
        WeekGrid.RowDefinitions.Clear();
        WeekGrid.ColumnDefinitions.Clear();
        // Fixed layout: a 96-pixel name column, seven 104-pixel day columns and a 104-pixel row
        // per person. Weekend headers use the muted background.
        WeekGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        for (int i = 0; i < 7; i++) WeekGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        WeekGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddWeekCell("社員", 0, 0, "MutedBg");
        for (int i = 0; i < 7; i++)
        {
            var day = days[i];
            string resource = CalendarLogic.IsWeekend(day) ? "MutedBg" : "CardBg";
            AddWeekCell(DayHeader(day), 0, i + 1, resource, null, day);
        }
        // The rows are the people WeekPeople returns for the roster, the shown events and the
        // viewer.
        var people = CalendarLogic.WeekPeople(members, ShownEvents, Viewer);
        for (int p = 0; p < people.Count; p++)
        {
            string person = people[p];
            WeekGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(104) });
            AddWeekCell(person, p + 1, 0, "CardBg", person: person);
            for (int i = 0; i < 7; i++)
            {
                var day = days[i];
                var cellEvents = CalendarVisual.ForPersonDay(ShownEvents, person, day, data);
                string resource = CalendarVisual.CellBackground(cellEvents, person, day, data);
                // Clicking a cell remembers the person and date, refreshes the card and opens the
                // small popup without a person heading.
                AddWeekCell(CalendarLogic.WeekCellText(cellEvents, 2), p + 1, i + 1, resource, () => { selectedWeekPerson = person; selectedDate = CalendarLogic.SelectedDate(day); ShowSelected(); OpenDayPopup(); }, day, person, cellEvents);
            }
        }
    }

    private void AddWeekCell(string text, int row, int column, string resource, Action? click = null, DateTime? day = null, string? person = null, IReadOnlyList<CalendarEvent>? cellEvents = null)
    {
        // 自分のタスク期限があるマスは赤く太く出す
        bool due = (cellEvents ?? Array.Empty<CalendarEvent>()).Any(x => CalendarVisual.IsOwnTaskDue(x, person ?? Viewer));
        // Text colour is NgInk when a due task is present, the day colour for header cells, and
        // plain ink otherwise.
        object content = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 88, FontSize = 12,
            Foreground = (Brush)FindResource(due ? "NgInk" : day is not null ? CalendarVisual.DayInk(day.Value, true) : "Ink"),
            FontWeight = due ? FontWeights.Bold : FontWeights.Normal
        };
        if (cellEvents is not null && cellEvents.Count > 0)
        {
            // 予定は2件まで札で出し、残りは件数にする
            var stack = new StackPanel();
            foreach (var item in cellEvents.Take(2))
            {
                stack.Children.Add(EventTag(item, person ?? Viewer));
            }
            if (cellEvents.Count > 2)
            {
                stack.Children.Add(new TextBlock { Text = $"ほか{cellEvents.Count - 2}件", Foreground = (Brush)FindResource("InkSub") });
            }
            content = stack;
        }
        var button = new Button
        {
            Content = content,
            Style = (Style)FindResource("BrilevioButton"),
            Background = (Brush)FindResource(resource), Margin = new Thickness(1),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Top
        };
        if (day is not null && CalendarLogic.IsToday(day.Value, DateTime.Today))
        {
            button.BorderBrush = (Brush)FindResource("Brand");
            button.BorderThickness = new Thickness(2);
        }
        // Cells without a click action are made not hit-testable, so headers and name cells do not
        // react to the mouse.
        if (click is null) { button.IsHitTestVisible = false; } else { button.Click += (_, _) => click(); }
        Grid.SetRow(button, row); Grid.SetColumn(button, column); WeekGrid.Children.Add(button);
    }

    private void RenderPeople()
    {
        if (RenderingStopped)
        {
            return;
        }
        // The count is stored so the body resize handler can tell when a rebuild is needed.
        int dayCount = PeopleDayCount();
        shownPeopleDays = dayCount;
        // Example: starting on 2 March with 10 days, the period text ends on 11 March, because the
        // last day is start plus count minus 1.
        MonthText.Text = $"表示期間　{peopleStart:yyyy-MM-dd} ～ {peopleStart.AddDays(dayCount - 1):yyyy-MM-dd}";
        PeopleSubText.Text = peopleStart == DateTime.Today
            ? $"メンバー工程（今日から{dayCount}日）　★マスは予定の題名（3件目からは「ほか○件」）。押すとその日の予定"
            : $"メンバー工程（{dayCount}日）　★マスは予定の題名（3件目からは「ほか○件」）。押すとその日の予定";
        PeopleGrid.Children.Clear();
        PeopleGrid.RowDefinitions.Clear();
        PeopleGrid.ColumnDefinitions.Clear();
        PeopleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)FindResource("CalendarPersonWidth") });
        for (int i = 0; i < dayCount; i++)
        {
            PeopleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        }
        PeopleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var firstDay = peopleStart;
        if (peopleAxis >= 0)
        {
            // 人の代わりに車両・機材設備を行へ出す
            var kind = (ProgressBoard.Resources.ResourceKind)peopleAxis;
            AddPeopleCell(kind == ProgressBoard.Resources.ResourceKind.Vehicle ? "車両" : "機材設備", 0, 0, "MutedBg");
            for (int i = 0; i < dayCount; i++)
            {
                string controlId = i < PeopleDayControlIds.Length ? PeopleDayControlIds[i] : "";
                AddPeopleCell(DayHeader(firstDay.AddDays(i)), 0, i + 1, "MutedBg", controlId: controlId);
            }
            ProgressBoard.Resources.ResourceCatalog? catalog = null;
            // A catalog that fails to load is treated as none, so ResourceWeek.Rows receives null.
            try { catalog = ProgressBoard.Resources.ResourceCatalog.Load(System.IO.Path.GetDirectoryName(MainWindow.FindDataPath()) ?? "."); }
            catch (Exception) { }
            // Rows and cells come from ResourceWeek for the selected kind; these cells get no
            // click action.
            var rows = ProgressBoard.Resources.ResourceWeek.Rows(catalog, ShownEvents, kind);
            PeopleSubText.Text = $"メンバー工程（{(kind == ProgressBoard.Resources.ResourceKind.Vehicle ? "車両" : "機材設備")}・{dayCount}日）　★マスは予定の題名と申請者（3件目からは「ほか○件」）";
            for (int n = 0; n < rows.Count; n++)
            {
                PeopleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddPeopleCell(rows[n].Name, n + 1, 0, "MutedBg",
                    controlId: $"A03-RESOURCE-126-WEEK-ROW-{n}");
                for (int i = 0; i < dayCount; i++)
                {
                    var day = firstDay.AddDays(i);
                    var cell = ProgressBoard.Resources.ResourceWeek.Cell(ShownEvents, rows[n].Key, day);
                    // A cell lists up to two titles, then the count of the rest. Five events show
                    // two titles and a remainder of 3.
                    string text = cell.Count == 0 ? ""
                        : string.Join("\n", cell.Take(2).Select(x => x.Title)) + (cell.Count > 2 ? $"\nほか{cell.Count - 2}件" : "");
                    AddPeopleCell(text, n + 1, i + 1, CountStyle(cell.Count), day: day);
                }
            }
            if (rows.Count == 0)
            {
                PeopleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddPeopleCell(kind == ProgressBoard.Resources.ResourceKind.Vehicle ? "登録された車両はありません（マスターの管理から登録）" : "登録された機材設備はありません（マスターの管理から登録）", 1, 0, "CardBg");
            }
            return;
        }
        AddPeopleCell("社員", 0, 0, "MutedBg");
        for (int i = 0; i < dayCount; i++)
        {
            string controlId = i < PeopleDayControlIds.Length ? PeopleDayControlIds[i] : "";
            AddPeopleCell(DayHeader(firstDay.AddDays(i)), 0, i + 1, "MutedBg", controlId: controlId);
        }
        for (int p = 0; p < members.Count; p++)
        {
            var person = members[p];
            PeopleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddPeoplePersonCell(person, p + 1);
            for (int i = 0; i < dayCount; i++)
            {
                var day = firstDay.AddDays(i);
                var cellEvents = CalendarVisual.ForPersonDay(ShownEvents, person, day, data);
                int count = cellEvents.Count;
                string text = count == 0 ? "" : string.Join("\n", cellEvents.Take(2).Select(x => x.Title)) + (count > 2 ? $"\nほか{count - 2}件" : "");
                // Member cells open that person's day dialog. A due task of that member turns the
                // text bold and red.
                AddPeopleCell(text, p + 1, i + 1, CalendarVisual.CellBackground(cellEvents, person, day, data), () => OpenPersonDayPopup(person, day), day, cellEvents.Any(x => CalendarVisual.IsOwnTaskDue(x, person)));
            }
        }
        // 協力会社へ出した分も一行ずつ見せる
        var outsources = ProgressBoard.Resources.ResourceWeek.OutsourceRows(ShownEvents);
        for (int n = 0; n < outsources.Count; n++)
        {
            // Outsource rows follow the member rows, so with 5 members the first outsource row is
            // grid row 6.
            int row = members.Count + 1 + n;
            PeopleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddPeopleCell(outsources[n].Name, row, 0, "MutedBg",
                controlId: $"A03-OUTSOURCE-125-WEEK-ROW-{n}");
            for (int i = 0; i < dayCount; i++)
            {
                var day = firstDay.AddDays(i);
                var cell = ProgressBoard.Resources.ResourceWeek.OutsourceCell(ShownEvents, outsources[n].Key, day);
                string text = cell.Count == 0 ? ""
                    : string.Join("\n", cell.Take(2).Select(x => x.Title)) + (cell.Count > 2 ? $"\nほか{cell.Count - 2}件" : "");
                AddPeopleCell(text, row, i + 1, CountStyle(cell.Count), day: day);
            }
        }
    }

    /// <summary>件数に合わせたマスの背景</summary>
    private string CountStyle(int count) => count switch
    {
        <= 0 => "CardBg",    // 0件は白のまま
        < 3 => "BrandLight", // 1～2件は薄い青
        _ => "BusyBg",       // 3件以上
    };

    /// <summary>日付見出し。天気が取れていれば添える</summary>
    private string DayHeader(DateTime day)
    {
        // With weather, the header has three lines: month/day, the abbreviated day name in
        // parentheses, and the weather. Without weather, the third line is a dash placeholder.
        return dailyWeather.TryGetValue(DateOnly.FromDateTime(day), out var weather)
            ? $"{day:M/d}\n({day:ddd})\n{weather}"
            : $"{day:M/d}\n({day:ddd})\n天気―";
    }

    private void AddPeopleCell(string text, int row, int column, string resource, Action? click = null, DateTime? day = null, bool due = false, string? controlId = null)
    {
        // Text colour priority: a due task first, then the day colour when a date is given, then
        // plain ink.
        var block = new TextBlock
        {
            Text = text, FontSize = 11, TextAlignment = System.Windows.TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (Brush)FindResource(due ? "NgInk" : day is not null ? CalendarVisual.DayInk(day.Value, true) : "Ink"),
            FontWeight = due ? FontWeights.Bold : FontWeights.Normal
        };
        var button = new Button
        {
            Content = block, Style = (Style)FindResource("BrilevioButton"), Background = (Brush)FindResource(resource), Margin = new Thickness(1), MinHeight = 42, Padding = new Thickness(2)
        };
        // An empty or blank control id sets no automation id, which is the case for staff-table
        // days after the seventh.
        if (!string.IsNullOrWhiteSpace(controlId))
        {
            System.Windows.Automation.AutomationProperties.SetAutomationId(button, controlId);
        }
        if (day is not null && CalendarLogic.IsToday(day.Value, DateTime.Today))
        {
            button.BorderBrush = (Brush)FindResource("Brand");
            button.BorderThickness = new Thickness(2);
        }
        if (click is null) { button.IsHitTestVisible = false; } else { button.Click += (_, _) => click(); }
        Grid.SetRow(button, row); Grid.SetColumn(button, column); PeopleGrid.Children.Add(button);
    }

    /// <summary>
    /// True only in the staff view when its own chat panel is visible; the AI inputs and log below
    /// switch on it.
    /// </summary>
    private bool PeopleMode => viewMode == "社員の予定表" && PeopleAiChat.Visibility == Visibility.Visible;

    /// <summary>社員の予定表では右の列に共通の AI 欄を置き、表はその左に収める</summary>
    private void PlacePeopleAi()
    {
        if (RenderingStopped)
        {
            return;
        }
        if (viewMode != "社員の予定表")
        {
            Grid.SetColumnSpan(PeoplePanel, 2);
            PeopleAiChat.Visibility = Visibility.Collapsed;
            return;
        }
        // With wide set to true, the staff table takes one column and the shared screen chat sits
        // beside it. The table's own chat panel stays collapsed and its box closed.
        bool wide = true;
        Grid.SetColumnSpan(PeoplePanel, wide ? 1 : 2);
        ScreenAiChat.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        PeopleAiChat.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        if (wide) { PeopleAiChat.CloseBox(); }
    }

    /// <summary>
    /// The input and log follow PeopleMode: the staff table's chat while it is visible, otherwise
    /// the shared screen chat.
    /// </summary>
    private TextBox CalendarAiInput => PeopleMode ? PeopleAiChat.Box.Input : ScreenAiChat.Input;
    private TextBox CalendarAiWorkspaceInput => CalendarAiInput;
    private TextBox MonthlyAiInput => ScreenAiChat.Input;
    private TextBox MonthlyAiWorkspaceInput => ScreenAiChat.Input;
    private TextBlock AiLog => PeopleMode ? PeopleAiChat.Box.Log : ScreenAiChat.Log;

    /// <summary>AI の相談欄を配線する。対象のプロジェクトは送る時に予定から決める</summary>
    private void ConnectAiChat()
    {
        // The shared panel sends as the month subject in the month view and as the shown-events
        // subject elsewhere. The staff panel always uses the latter.
        ScreenAiChat.SendClicked = () =>
        {
            if (viewMode == "月表示") { MonthlyAiSend_Click(this, new RoutedEventArgs()); return; }
            CalendarAiSend_Click(this, new RoutedEventArgs());
        };
        PeopleAiChat.Box.SendClicked = () => CalendarAiSend_Click(this, new RoutedEventArgs());
        ScreenAiChat.ShowMessage("AI：表示中の予定について相談できます。対象のプロジェクトは予定から決まります。");
        PeopleAiChat.Box.ShowMessage("AI：メンバー工程について相談できます。対象のプロジェクトは予定から決まります。");
    }

    private void CalendarTask_Click(object sender, RoutedEventArgs e) => CalendarAiResult.Text = "選択日のタスクを一覧から選んで開いてください。";

    private async void CalendarAiSend_Click(object sender, RoutedEventArgs e)
    {
        await SendAiAsync(CalendarAiInput, "表示中の予定");
    }

    private void CalendarAiWorkspace_Click(object sender, RoutedEventArgs e) => OpenAiWorkspace(CalendarAiInput);

    /// <summary>月表示の相談欄からの送信</summary>
    private async void MonthlyAiSend_Click(object sender, RoutedEventArgs e)
    {
        await SendAiAsync(MonthlyAiInput, "月間予定");
    }

    private void MonthlyAiWorkspace_Click(object sender, RoutedEventArgs e) => OpenAiWorkspace(MonthlyAiWorkspaceInput);

    /// <summary>相談の対象にするプロジェクト（渡されたものがなければ予定から決める）</summary>
    private ProjectData? ResolveAiProject()
    {
        // A project passed in takes precedence. Otherwise the first loaded event with a project id
        // decides, and that event can lie outside the current view.
        if (projectContext is not null)
        {
            return projectContext;
        }
        // No event with a project id, or no matching project, gives null, and the callers then
        // keep the input and ask the user to choose.
        var id = events.FirstOrDefault(x => x.ProjectId != Guid.Empty)?.ProjectId ?? Guid.Empty;
        return id == Guid.Empty ? null : data.Projects.SingleOrDefault(x => x.ProjectId == id);
    }

    /// <summary>対象のプロジェクトが決まってから AI へ送る。決まらない時・取り消した時は入力を残す</summary>
    private async Task SendAiAsync(TextBox input, string subject)
    {
        // The question is trimmed and prefixed with the subject before sending. The input box is
        // not cleared here, so its text survives both failures and success.
        string question = input.Text.Trim();
        var log = AiLog;
        if (question.Length == 0)
        {
            log.Text = "相談内容を入力してください。";
            input.Focus();
            return;
        }
        var project = ResolveAiProject();
        if (project is null)
        {
            log.Text = "相談対象のプロジェクトを予定から選んでください。入力内容は残しています。";
            return;
        }
        log.Text = "AI利用権限と対象プロジェクトを確認しています。";
        try
        {
            var result = await ProjectAiChatComposition.Current.SendAsync(
                project, subject + "について：" + question, aiChatLifetime.Token, null);
            // A sent result shows the answer; otherwise the result's safe message is shown. Only
            // cancellation is caught here.
            log.Text = result.Sent ? result.Answer : result.SafeMessage;
        }
        catch (OperationCanceledException)
        {
            log.Text = "AI相談を取り消しました。入力内容は残しています。";
        }
    }

    /// <summary>AI 相談の画面を開く</summary>
    private void OpenAiWorkspace(TextBox input)
    {
        // Same checks as SendAiAsync, but a non-empty question for a resolved project opens a
        // modal AI window seeded with the question.
        string question = input.Text.Trim();
        if (question.Length == 0)
        {
            AiLog.Text = "依頼内容を入力してください。";
            input.Focus();
            return;
        }
        var project = ResolveAiProject();
        if (project is null)
        {
            AiLog.Text = "対象プロジェクトを予定から選んでください。入力内容は残しています。";
            return;
        }
        new ProjectAiChatWindow(project, null, question, true) { Owner = this }.ShowDialog();
    }

    /// <summary>社員列のマス（頭文字の丸と名前）</summary>
    private void AddPeoplePersonCell(string person, int row)
    {
        // The name cell is a grid of a round badge with the name's avatar letter and the bold
        // name, trimmed with a tooltip.
        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition());
        double avatar = (double)FindResource("CalendarAvatarSize");
        var badge = new Border { Width = avatar, Height = avatar, CornerRadius = (CornerRadius)FindResource("CalendarAvatarRadius"), Background = (Brush)FindResource("Brand"), VerticalAlignment = VerticalAlignment.Center };
        badge.Child = new TextBlock { Text = MainWindow.AvatarLetter(person), Foreground = (Brush)FindResource("CardBg"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold };
        inner.Children.Add(badge);
        var name = new TextBlock { Text = person, ToolTip = person, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 1); inner.Children.Add(name);
        var stacking = new StackPanel();
        stacking.Children.Add(inner);
        // Every member row carries the same fixed unassigned-department line, indented to sit
        // under the name.
        stacking.Children.Add(new TextBlock { Text = "所属未登録", Margin = new Thickness(32, 2, 0, 0), FontSize = 11, Foreground = (Brush)FindResource("InkSub") });
        var button = new Button
        {
            Content = stacking, Style = (Style)FindResource("BrilevioButton"),
            Background = (Brush)FindResource("CardBg"), Margin = new Thickness(1), Padding = new Thickness(8),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left
        };
        // The name cell is display only and ignores clicks.
        button.IsHitTestVisible = false;
        Grid.SetRow(button, row); Grid.SetColumn(button, 0); PeopleGrid.Children.Add(button);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // 書き出す予定も、見る人に合わせて伏せる
        if (!CalendarExport.TryWriteIcs(icsPath, VisibilityLogic.MaskAll(CalendarLogic.FilterFor(ShownEvents, Viewer), data, Viewer), out var error))
        {
            // On failure the error passes through SafeReason before it is shown, and the message
            // states the export did not happen.
            System.Windows.MessageBox.Show(this, "予定ファイル（ICS）を書き出せませんでした。書き出したことにはしていません。\n" + CalendarExport.SafeReason(error!), "カレンダー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        System.Windows.MessageBox.Show(this, $"予定ファイル（ICS）を書き出しました。\n{icsPath}\n\nGoogleカレンダーとの自動同期ではありません。必要な場合は、このファイルをGoogleカレンダーで取り込んでください。", "カレンダー", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Insight_Click(object sender, RoutedEventArgs e)
    {
        // Insights are recomputed on click with the same inputs as in Render, so the list matches
        // the current data.
        var insights = AdminInsight.Find(data, Viewer, DateTime.Today, new RequestLogic(null, null).All(), new ProxyRecordStore(null).All());
        var detail = insights.Count == 0 ? "気になるところはありません。" : string.Join("\n", insights.Select(x => $"【{x.Heading}】{x.ProjectName} {x.Subject} {x.Owner}" + (x.Days > 0 ? $"（{x.Days}日）" : "")));
        System.Windows.MessageBox.Show(this, detail, "気になるところ", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Opens the entry dialog for the selected date with the screen id of the current layout;
        // saved results set the notice and redraw.
        var window = new PersonalScheduleEntryWindow(
            viewMode == "社員の予定表" ? "SCR-016" : "SCR-055", selectedDate, MemberActors(), Actor,
            SavePersonalEntry, projectContext) { Owner = this };
        if (window.ShowDialog() == true && window.Saved && window.Result is { } result)
        {
            scheduleNotice = result.Message + "\n" + Application.Scheduling.ScheduleSeriesLogic.DescribeTargets(result.Affected ?? Array.Empty<CalendarEvent>());
            RenderCurrent();
        }
    }

    /// <summary>
    /// Used as the entry dialogs' save callback: the draft becomes a create operation on the
    /// current events and goes through CommitSchedule, so it gets the same conflict handling.
    /// </summary>
    private Application.Scheduling.ScheduleResult SavePersonalEntry(
        Application.Scheduling.ScheduleDraft draft, Guid operationId) =>
        CommitSchedule(Application.Scheduling.ScheduleSeriesLogic.Create(events, draft, Actor, operationId, DateTime.Now));

}
