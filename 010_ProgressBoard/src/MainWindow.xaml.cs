using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandeRia;
using LandeRia.Storage;
using AltaRo;
using ProgressBoard.Application.Hierarchy;
using ProgressBoard.Application.Tasks;
using ProgressBoard.Controls;
using ProgressBoard.Secretary;
using ProgressBoard.Views;
using ProgressBoard.Views.Ai;
using ProgressBoard.Views.Project;
using System.Net.Http;
using DailyReports = ProgressBoard.Infrastructure.DailyReports;
using ProgressBoard.Application.Health;

namespace ProgressBoard
{
    public partial class MainWindow : Window, ICommonHeaderNavigator
    {
        internal const string AppName = "プロジェクト管理";
        private const string SaveFailedGeneric = "保存できませんでした。入れた内容は残しています。もう一度お試しください。";
        /// <summary>急ぎのタスク欄に並べる行の数。残りは件数だけを出す。</summary>
        private const int OversightMax = 8;

        private enum ConflictChoice { Reload, Cancel, Overwrite }

        private readonly ProgressDataService service = new();
        private readonly string dataPath = FindDataPath();
        private PersonalOrder personalOrder = PersonalOrder.Load();
        private readonly HierarchyNavigationMutationAdapter hierarchyMutations = new(Permission.CanWriteProjectsNow);
        private readonly Button SevenAskButton = new() { Content = "AIに相談" };
        private BoardData boardData = new();
        private ProgressStepSettings steps = new();
        private List<ProjectRow> allRows = [];
        private ProjectData? selectedProject;
        private string? selectedProjectName;
        private readonly HashSet<string> openProjects = new(StringComparer.Ordinal);
        private Panel? selectedPanelHome;
        private int selectedPanelHomeIndex;
        private IReadOnlyList<PileUp.Item> piled = [];
        private string lastSaveFailureReason = "";
        private string lastProjectSaveFailure = "";
        private bool savingBoard, creatingProject;
        private string trashCleanupProblem = "";
        private DateTime? trashCleanupDate;
        private IReadOnlyDictionary<Guid, DateOnly>? dailyReportDays;
        private readonly Dictionary<Guid, (string Folder, LastUpdateResult Result)> confirmedFolderActivity = new();
        private readonly HashSet<Guid> pendingFolderActivity = new(), unconfirmedFolderActivity = new();
        private CancellationTokenSource? folderActivityCancellation;
        private long folderActivityGeneration;
        private readonly Dictionary<Guid, (int L, int M, int S)> hierarchyCounts = new();
        private readonly Dictionary<Guid, int> unreadCounts = new();
        private ReadMarks? readMarksCache;
        private Window? openSecretary;
        /// <summary>この一覧で見せてよい画面を、サインインした人の役割で決めたもの（App.TrustResolvedAdminAccess が作り直す）。</summary>
        internal ScreenAccessLogic? TabGate { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            Instance = this;
            CommonHeaderBar.Navigator = this;
            ShowActualVersion(this, AppContext.BaseDirectory);
            // The development workspace and 自分の順番 (a DevelopmentOnly screen) show only under the
            // development gate.
            if (DevelopmentAccessAllowed()) DevelopmentButton.Visibility = PersonalOrderButton.Visibility = Visibility.Visible;
            ConnectScreenAiChat();
            RefreshBoard();
            SetupFlowGuide();
        }

        /// <summary>共通ヘッダーの行き先を、この一覧の画面から開く。</summary>
        public void Open(CommonHeaderTarget target, Window owner)
        {
            switch (target)
            {
                case CommonHeaderTarget.MemberSchedule:
                    WithTaskJump(new CalendarView(boardData, steps, p => EditProjectAsync(p, owner), "社員の予定表") { Owner = owner }).ShowDialog();
                    BuildWeekStrip();
                    break;
                case CommonHeaderTarget.MonthlySchedule: OpenMonthCalendar(); break;
                case CommonHeaderTarget.Secretary: OpenSecretary(owner); break;
                case CommonHeaderTarget.Master: OpenMaster(owner); break;
                case CommonHeaderTarget.Admin: OpenAdmin(owner); break;
                case CommonHeaderTarget.AiNotesReview: OpenAiNotesReview(owner); break;
            }
        }

        /// <summary>右の急ぎのタスク欄の幅。この PC のこの人の分だけ覚えておく。</summary>
        private static string InboxWidthFile() => Path.Combine(A03LocalUserData.Root(), "IXVOFEN", "A03_一覧の右欄の幅.txt");

        private void LoadInboxWidth()
        {
            try
            {
                if (double.TryParse(File.ReadAllText(InboxWidthFile()).Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double width) && width >= InboxColumn.MinWidth)
                    InboxColumn.Width = new GridLength(width);
            }
            catch (Exception) { /* 覚えた幅が無ければ、既定の幅で開く。 */ }
        }

        private void SaveInboxWidth()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(InboxWidthFile())!);
                File.WriteAllText(InboxWidthFile(), InboxColumn.ActualWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception) { /* 幅を覚えられなくても、閉じるのは止めない。 */ }
        }

        private string BesideData(string name) => Path.Combine(Path.GetDirectoryName(dataPath) ?? ".", name);

        /// <summary>今週の7日と、その日の自分の予定の数（カレンダーと同じ予定から数える）。押すと月間カレンダーを開く。</summary>
        private void BuildWeekStrip()
        {
            WeekStrip.Children.Clear();
            List<CalendarEvent> events;
            try { events = CalendarLogic.Merge(CalendarLogic.Load(BesideData("カレンダー.json")), CalendarLogic.MakeAutomatic(boardData, steps)); }
            catch (Exception) { events = []; }
            var japanese = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");
            foreach (DateTime day in CalendarLogic.WeekDays(DateTime.Today))
            {
                int count = CalendarLogic.CountFor(events, CurrentPerson, day);
                bool today = CalendarLogic.IsToday(day, DateTime.Today);
                var cell = new StackPanel { Margin = new Thickness(1) };
                cell.Children.Add(new TextBlock
                {
                    Text = day.ToString("d(ddd)", japanese), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                    FontWeight = today ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = R(today ? "Brand" : CalendarLogic.IsWeekend(day) ? "InkFaint" : "Ink"),
                });
                cell.Children.Add(new TextBlock
                {
                    Text = count == 0 ? "―" : $"{count}件", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = R(count == 0 ? "InkFaint" : "InkSub"),
                });
                WeekStrip.Children.Add(cell);
            }
        }

        /// <summary>カレンダーで選んだ地域の天気を、週の帯の下に出す。取れなければその理由を出す。</summary>
        private async void LoadWeekStripWeatherAsync()
        {
            try
            {
                string region = CalendarExport.LoadSettings(BesideData("カレンダー設定.json")).WeatherRegion;
                if (string.IsNullOrWhiteSpace(region)) { WeekStripWeather.Text = ""; return; }
                var result = await new OpenMeteoCalendarWeatherProvider().GetAsync(region, CancellationToken.None);
                WeekStripWeather.Text = result.Available ? region + "　" + result.Text : result.Error;
            }
            catch (Exception)
            {
                WeekStripWeather.Text = "天気を取得できませんでした。";
            }
        }

        private bool IsMyProject(ProjectData project) => ProjectMemberNames(project).Contains(CurrentPerson);

        /// <summary>L・M・S の数。一覧を読み直すまで覚えておく。</summary>
        private (int L, int M, int S) CountsOf(ProjectData project)
        {
            if (hierarchyCounts.TryGetValue(project.ProjectId, out var counts)) return counts;
            var majors = ProjectHierarchyCompatibility.Read(project, steps).Majors;
            counts = (majors.Count, majors.Sum(l => l.Middles.Count), majors.Sum(l => l.Middles.Sum(m => m.SmallTasks.Count)));
            hierarchyCounts[project.ProjectId] = counts;
            return counts;
        }

        private void BringToFront()
        {
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>右上に重なる共通の表示の幅だけ、見出しの帯の右側を空ける。</summary>
        private void ApplyOverlayClearance()
        {
            double width = GridDescendants(Content, 3)
                .Where(x => x is TextBlock && System.Windows.Controls.Panel.GetZIndex(x) == int.MaxValue &&
                    x.VerticalAlignment == VerticalAlignment.Top && x.HorizontalAlignment == HorizontalAlignment.Right)
                .Select(x => x.ActualWidth + x.Margin.Right).DefaultIfEmpty(0).Max();
            CommonHeader.Margin = new Thickness(0, 0, width, 0);
        }

        private static TextBlock Caption(string text, string brushKey) =>
            new() { Text = text, Foreground = R(brushKey), Margin = new Thickness(4, 6, 4, 0), TextWrapping = TextWrapping.Wrap };

        /// <summary>急ぎのタスク欄の1行。押すとそのタスクを開き、閉じたら欄を読み直す。</summary>
        private UIElement OversightRow(TaskOversight.Row row)
        {
            var lines = new StackPanel();
            lines.Children.Add(new TextBlock
            {
                Text = row.Badge + "　" + row.Name, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = R(row.Kind == TaskOversight.Kind.Red ? "NgInk" : row.Kind == TaskOversight.Kind.Orange ? "WarnInk" : "Ink"),
            });
            lines.Children.Add(new TextBlock
            {
                Text = row.Project.Name + (row.DueDate.Length > 0 ? "　期日 " + row.DueDate : ""),
                FontSize = 11, Foreground = R("InkSub"), TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var button = new Button
            {
                Content = lines, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 4, 0, 0),
                ToolTip = row.Reasons.Count > 0 ? string.Join("\n", row.Reasons) : null,
            };
            button.Click += (_, _) =>
            {
                TryOpenTaskProgress(row.Project.ProjectId, TaskSeenMarks.IdOf(row.Task), this);
                ShowOversight();
            };
            return button;
        }

        /// <summary>今日が期日の自分のタスクを、一覧の上から滑らせて見せる。無い日は出さない。</summary>
        private void ShowTodayDrop()
        {
            IReadOnlyList<TaskOversight.Row> rows;
            try
            {
                string folder = Path.GetDirectoryName(dataPath) ?? ".";
                ReadMarks marks = ReadMarks.Load(folder, CurrentPerson);
                AltaRo.NwsNames names = AltaRo.NwsNames.Current(AppName);
                string today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                rows = TaskOversight.Collect(boardData.Projects, steps, CurrentPerson, DateOnly.FromDateTime(DateTime.Today),
                        id => TaskSeenMarks.SeenOf(marks, id), x => names.Normalize(x ?? ""), key => ProjectChatReadMarks.SeenOf(marks, key))
                    .Where(row => row.DueDate == today).ToList();
            }
            catch (Exception)
            {
                rows = [];
            }
            if (rows.Count == 0) { SlideToday(false); return; }
            var panel = new StackPanel();
            var head = new DockPanel();
            var close = new Button { Content = "閉じる", Padding = new Thickness(10, 2, 10, 2) };
            close.Click += (_, _) => SlideToday(false);
            DockPanel.SetDock(close, Dock.Right);
            head.Children.Add(close);
            head.Children.Add(new TextBlock { Text = $"今日が期日のタスク（{rows.Count}件）", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(head);
            foreach (var row in rows.Take(OversightMax)) panel.Children.Add(OversightRow(row));
            todayDrop.Child = panel;
            SlideToday(true);
        }

        /// <summary>操作の流れの案内。済・いまここ・これからを順に並べ、［閉じる］で隠す。</summary>
        private UIElement BuildFlowGuideContent(IReadOnlyList<(string Label, string Destination)> flow)
        {
            var panel = new StackPanel();
            var head = new DockPanel();
            var close = new Button { Content = "閉じる", Padding = new Thickness(10, 2, 10, 2) };
            close.Click += (_, _) => HideFlowGuide();
            DockPanel.SetDock(close, Dock.Right);
            head.Children.Add(close);
            head.Children.Add(new TextBlock { Text = "操作の流れ", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(head);
            foreach (var (label, state) in flow)
                panel.Children.Add(new TextBlock
                {
                    Text = "［" + state + "］" + label, Margin = new Thickness(0, 4, 0, 0),
                    Foreground = R(state == "いまここ" ? "Brand" : state == "済" ? "InkFaint" : "Ink"),
                    FontWeight = state == "いまここ" ? FontWeights.Bold : FontWeights.Normal,
                });
            return panel;
        }

        /// <summary>
        /// このプロジェクトのチャット（プロジェクト全体と各 L・M・S）で、自分がまだ見ていない数。
        /// 一覧を読み直すまで覚えておく。
        /// </summary>
        private int UnreadOf(ProjectData project)
        {
            if (unreadCounts.TryGetValue(project.ProjectId, out int count)) return count;
            var marks = readMarksCache ??= ReadMarks.Load(Path.GetDirectoryName(dataPath) ?? ".", CurrentPerson);
            var state = ProjectHierarchyCompatibility.Read(project, steps);
            int Unread(List<ProjectChatMessage> chat, ProjectTaskRef? task) =>
                ProjectChatReadMarks.Unread(chat, ProjectChatReadMarks.SeenOf(marks, ProjectChatReadMarks.Key(project, task)), CurrentPerson).Count();
            count = Unread(ProjectHierarchyCompatibility.ProjectChatShown(state), null);
            foreach (var major in state.Majors)
            {
                count += Unread(ProjectHierarchyCompatibility.TaskChatShown(state, major), new ProjectTaskRef(major.MajorId));
                foreach (var middle in major.Middles)
                {
                    count += Unread(ProjectHierarchyCompatibility.TaskChatShown(state, middle), new ProjectTaskRef(major.MajorId, middle.MiddleId));
                    foreach (var small in middle.SmallTasks)
                        count += Unread(ProjectHierarchyCompatibility.TaskChatShown(state, small), new ProjectTaskRef(major.MajorId, middle.MiddleId, small.SmallTaskId));
                }
            }
            unreadCounts[project.ProjectId] = count;
            return count;
        }

        /// <summary>受信箱のボタンに、自分あてのお知らせの件数と、期日を過ぎた件数を出す。</summary>
        private void ShowInboxCore()
        {
            IReadOnlyList<MyInboxHierarchy.Item> items;
            try
            {
                readMarksCache ??= ReadMarks.Load(Path.GetDirectoryName(dataPath) ?? ".", CurrentPerson);
                items = MyInboxHierarchy.CollectAll(boardData, readMarksCache, CurrentPerson, DateTime.Now, steps);
            }
            catch (Exception)
            {
                items = [];
            }
            InboxButton.Content = InboxButtonText(items.Count);
            int overdue = InboxOverdueCount(items);
            InboxOverdueBadge.Text = OverdueBadgeText(overdue);
            InboxOverdueBadge.Visibility = OverdueBadgeVisibility(overdue);
        }

        private FrameworkElement ProjectCard(ProjectRow row) => CompactRow(row, openProjects.Contains(row.Project.Name));

        /// <summary>資料の最終更新と、その案件に最後に出た日報の日の、新しいほうで止まり日数を数える。</summary>
        private LastUpdateResult WithActivity(LastUpdateResult folder, ProjectData project, DateTime now)
        {
            if (dailyReportDays is null || !dailyReportDays.TryGetValue(project.ProjectId, out var day)) return folder;
            DateTime reported = day.ToDateTime(TimeOnly.MinValue);
            return folder.LastWriteTime is { } written && written >= reported
                ? folder
                : new LastUpdateResult(reported, (now.Date - reported.Date).Days);
        }

        /// <summary>カレンダーから、予定のタスクを開き、プロジェクト日程を変え、車両・機材の台帳を引けるようにする。</summary>
        private CalendarView WithTaskJump(CalendarView view)
        {
            view.OpenTaskRequested = item => TryOpenTaskProgress(item.ProjectId, item.TaskId, view);
            view.ChangeScheduleRequested = async request => await ChangeScheduleAsync(request);
            view.ResourceCatalogSource = () => LoadResourceCatalogOrNull()!;
            return view;
        }

        /// <summary>
        /// 新規プロジェクトを、置き場のフォルダー・工程フォルダー・台帳の順に登録する。登録できなければ
        /// 理由を lastProjectSaveFailure に残す。
        /// </summary>
        private async Task<bool> SaveNewProjectAsync(ProjectData draft)
        {
            lastProjectSaveFailure = "";
            var result = await new ProjectRegistrationCommitService().CommitAsync(Path.GetDirectoryName(dataPath) ?? ".", draft,
                (project, _) => SaveNewProjectProjectionAsync(project), CancellationToken.None);
            if (!result.Saved)
                lastProjectSaveFailure = result.Code is "LEDGER_NOT_COMMITTED" or "LEDGER_COMMIT_FAILED" or "COMMIT_CANCELLED"
                    ? SaveFailedGeneric : result.Code;
            return result.Saved;
        }

        private void SlideToday(bool open)
        {
            if (todayDrop == null || todayMove == null) return;
            todayDrop.Measure(new Size(todayDrop.Width, double.PositiveInfinity));
            // The height is measured with unlimited height, and is at least 80 plus a 24 margin,
            // so the panel slides fully out of view even before it has been laid out.
            double hidden = Math.Max(todayDrop.DesiredSize.Height, 80) + 24;
            // The panel is made visible before an opening slide. On closing it is collapsed only
            // once the slide completes, so it stays visible while sliding out.
            if (open) todayDrop.Visibility = Visibility.Visible;
            var slide = new System.Windows.Media.Animation.DoubleAnimation { From = open ? -hidden : 0, To = open ? 0 : -hidden, Duration = TimeSpan.FromMilliseconds(open ? 650 : 400), EasingFunction = open ? new System.Windows.Media.Animation.BounceEase { Bounces = 1, Bounciness = 6, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } : new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn } };
            if (!open) slide.Completed += (_, _) => { if (todayDrop != null) todayDrop.Visibility = Visibility.Collapsed; };
            todayMove.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
        }

        private void OpenSecretary(Window owner)
        {
            // Only one secretary window exists at a time. A second request restores and activates
            // the open one.
            if (openSecretary is { } open)
            {
                if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }
            try
            {
                var secretary = CreateSecretaryWindow();
                openSecretary = secretary;
                // The field is cleared when the window closes, so the next request creates a fresh
                // window.
                secretary.Closed += (_, _) => openSecretary = null;
                secretary.OpenWorkspace = text => new ProjectAiWorkspaceWindow(new ProjectData { Name = "秘書" }, steps, new AiWorkspaceTaskInfo("秘書", CurrentPerson, "秘書", CurrentPerson, "", 0, "", Array.Empty<string>(), null, "本人"), text, null, null, secretary.WorkspaceFolder).ShowHidingOwner(secretary);
                secretary.Owner = owner;
                secretary.OpenDay = _ => WindowStack.ShowDialogHidingOwner(WithTaskJump(new CalendarView(boardData, steps, p => EditProjectAsync(p, secretary), "月表示")), secretary);
                secretary.ShowDialog();
                // The week strip and urgent list are rebuilt after the modal secretary closes,
                // because it may have changed tasks.
                BuildWeekStrip();
                ShowOversight();
            }
            catch (Exception ex)
            {
                ShowOpenFailure("秘書", ex);
            }
        }

        private void ReserveSpaceForCommonOverlay()
        {
            foreach (var overlay in GridDescendants(Content, 3)
                .Where(x => x is TextBlock &&
                    System.Windows.Controls.Panel.GetZIndex(x) == int.MaxValue &&
                    x.VerticalAlignment == VerticalAlignment.Top &&
                    x.HorizontalAlignment == HorizontalAlignment.Right))
            {
                overlay.SizeChanged += (_, __) => ApplyOverlayClearance();
                ApplyOverlayClearance();
            }
        }
        private void MainAiConsult_Click(object sender, RoutedEventArgs e) { if (selectedProject == null) { MessageBox.Show(this, "先に相談するプロジェクトを一覧から選んでください。", "AI相談", MessageBoxButton.OK, MessageBoxImage.Information); return; } new ProjectAiChatWindow(selectedProject) { Owner = this }.ShowDialog(); }
        private void FeatureWorkspace_Click(object sender, RoutedEventArgs e) { if (!DevelopmentAccessAllowed()) { MessageBox.Show(this, "この入口は開発用です。通常の業務画面からは開けません。", "開発用入口", MessageBoxButton.OK, MessageBoxImage.Information); return; } new ProgressBoard.Views.FeatureWorkspaceWindow { Owner = this }.ShowDialog(); }

        internal static bool DevelopmentAccessAllowed()
        {
            // Access requires the variable to be exactly "1", compared ordinally.
            return string.Equals(Environment.GetEnvironmentVariable("BRILEVIO_DEVELOPMENT_ACCESS"), "1", StringComparison.Ordinal);
        }

        private static void ShowActualVersion(DependencyObject parent, string startFolder)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                // Only the first footer found in the logical tree is filled in. The search is
                // depth-first and stops there.
                if (child is BrandFooter footer && footer.FindName("VersionText") is TextBlock version)
                {
                    string value = "Ver " + BrilevioVersion.Read(startFolder);
                    string? buildId = System.Reflection.Assembly.GetEntryAssembly()?
                        .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                        .SingleOrDefault(attribute => attribute.Key == "BrilevioBuildId")?.Value;
                    // The build id is appended only when the entry assembly carries exactly one
                    // non-blank BrilevioBuildId metadata value. SingleOrDefault throws if there
                    // are two.
                    version.Text = string.IsNullOrWhiteSpace(buildId) ? value : value + " / Build ID " + buildId;
                    return;
                }
                if (child is DependencyObject childObject) ShowActualVersion(childObject, startFolder);
            }
        }

        internal void RefreshAfterMobileImport()
        {
            // Skipped while the board is being saved, so an import cannot reload the ledger in the
            // middle of a write.
            if (!savingBoard) RefreshBoard();
        }


        /// <summary>
        /// A project counts as unconfirmed while its scan is pending as well as after a scan
        /// failed.
        /// </summary>
        private bool FolderActivityIsUnconfirmed(ProjectRow row) =>
            unconfirmedFolderActivity.Contains(row.Project.ProjectId) || pendingFolderActivity.Contains(row.Project.ProjectId);

        private string FolderActivityStatus(ProjectRow row)
        {
            Guid id = row.Project.ProjectId;
            if (pendingFolderActivity.Contains(id)) return "資料の最終更新を確認中";
            if (!unconfirmedFolderActivity.Contains(id)) return "";
            // When the current check failed, the last confirmed time is still shown, labelled as a
            // previous check.
            return confirmedFolderActivity.TryGetValue(id, out var confirmed) && confirmed.Result.LastWriteTime is { } time
                ? $"資料：前回確認 {time:yyyy/MM/dd HH:mm}（今は確認できません）"
                : "資料の最終更新を確認できません";
        }

        internal static string TrashCleanupProblemText(ProjectTrash.CleanupResult result)
        {
            // Empty when nothing failed. RefreshHealthStatus appends the text only when it is
            // non-empty.
            return result.Failed != 0
                ? $"一時保存の整理が {result.Failed} 件できませんでした。次に一覧を読み直した時にもう一度試します（資料は消えていません）。"
                : "";
        }

        internal void RefreshBoard(Guid? scanOnlyProjectId = null)
        {
            try
            {
                DateTime now = DateTime.Now;
                boardData = service.Load(dataPath);
                // The selection follows the project into the reloaded data, and is dropped when it is gone.
                selectedProject = boardData.Projects.FirstOrDefault(p => p.ProjectId == selectedProject?.ProjectId);
                selectedProjectName = selectedProject?.Name;
                // Trash cleanup runs at most once per calendar day. The date is recorded only when
                // nothing failed, so a failed cleanup is retried on the next refresh, as the
                // status text promises.
                if (trashCleanupDate != now.Date)
                {
                    ProjectTrash.CleanupResult cleanup;
                    try { cleanup = ProjectTrash.CleanupAllWithReport(Path.GetDirectoryName(dataPath) ?? ".", boardData.Projects, now); }
                    catch (Exception) { cleanup = new(0, 0, 1); }
                    trashCleanupProblem = TrashCleanupProblemText(cleanup);
                    if (cleanup.Failed == 0) trashCleanupDate = now.Date;
                    else DiagnosticLog.TryWrite(Path.Combine(Path.GetDirectoryName(dataPath) ?? ".", "一時保存の整理の記録.txt"), $"{now:yyyy-MM-dd HH:mm:ss}　整理できなかった件数={cleanup.Failed}　整理した件数={cleanup.Purged}　見送った件数={cleanup.Skipped}", "一時保存の整理の失敗");
                }
                folderActivityCancellation?.Cancel();
                // Each refresh bumps the generation and cancels the previous scan. The background
                // callback compares against this number so that only the latest scan may touch the
                // row state.
                long generation = ++folderActivityGeneration;
                var cancellation = folderActivityCancellation = new CancellationTokenSource();
                var projects = boardData.Projects.Select(p => (p.ProjectId, Folder: p.Folder ?? "")).ToArray();
                var currentIds = projects.Select(p => p.ProjectId).ToHashSet();
                // Cached results and failure marks for projects that are no longer in the ledger
                // are pruned here, so the sets only hold current project ids.
                foreach (Guid id in confirmedFolderActivity.Keys.Where(id => !currentIds.Contains(id)).ToArray()) confirmedFolderActivity.Remove(id);
                unconfirmedFolderActivity.RemoveWhere(id => !currentIds.Contains(id));
                // Every id added to pending below is cleared again when the scan reports back. A
                // refresh that finds nothing to scan leaves pending empty.
                pendingFolderActivity.Clear();
                // A project is rescanned when it is the single project asked for, when it has no
                // confirmed result yet, or when its folder differs from the one last confirmed.
                // All other projects reuse their cached result, so a normal refresh only scans
                // what is new or changed.
                var uncheckedProjects = projects
                    .Where(p => !scanOnlyProjectId.HasValue || scanOnlyProjectId == p.ProjectId || !confirmedFolderActivity.TryGetValue(p.ProjectId, out var confirmed) || !string.Equals(confirmed.Folder, p.Folder, StringComparison.Ordinal))
                    .ToArray();
                foreach (var p in uncheckedProjects)
                {
                    // A cached result for an old folder is dropped before the rescan, so the row
                    // cannot show the old folder's timestamp while the new one is pending.
                    if (confirmedFolderActivity.TryGetValue(p.ProjectId, out var confirmed) && !string.Equals(confirmed.Folder, p.Folder, StringComparison.Ordinal))
                        confirmedFolderActivity.Remove(p.ProjectId);
                    pendingFolderActivity.Add(p.ProjectId);
                }
                string boardFolder = Path.GetDirectoryName(dataPath) ?? ".";
                steps = ProgressStepSettings.Load(boardFolder);
                ProjectKind.LoadFrom(boardFolder);
                new RequestLogic().SyncMissingOwners(boardData, steps);
                // A failure to read the daily-report database leaves dailyReportDays null. The
                // board still loads without that data.
                try { dailyReportDays = DailyReports.SqliteDailyReportRevisionStore.LatestSubmittedByProject(ProgressBoard.Views.Project.DailyReportScope.DatabasePath()); }
                catch (Exception) { dailyReportDays = null; }
                // Same folder-match rule as in the scan callback, applied to cached results before
                // the background scan has reported.
                allRows = boardData.Projects
                    .Select(p => new ProjectRow(p, WithActivity(confirmedFolderActivity.TryGetValue(p.ProjectId, out var confirmed) && string.Equals(confirmed.Folder, p.Folder ?? "", StringComparison.Ordinal) ? confirmed.Result : new LastUpdateResult(null, null), p, now)))
                    .ToList();
                hierarchyCounts.Clear();
                // The today drop is queued at background priority only after the window has
                // loaded, so it runs after the current refresh finishes laying out.
                if (IsLoaded) Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)ShowTodayDrop);
                unreadCounts.Clear();
                readMarksCache = null;
                BuildWeekStrip();
                LoadWeekStripWeatherAsync();
                PopulatePeriodFilters();
                PopulateListFilters();
                // The "checking" suffix appears only while some project is being scanned. The scan
                // callback replaces this text when it reports back.
                AsOfText.Text = $"{now:yyyy-MM-dd HH:mm} 時点　／　data.json" + (uncheckedProjects.Length > 0 ? "　／　資料の最終更新を確認中" : "");
                ApplyView();
                ShowPileUp(now);
                ShowInbox();
                RefreshHealthStatus(true, null);
                RefreshFolderActivityLater(generation, uncheckedProjects, cancellation);
            }
            catch (LedgerMissingException ex)
            {
                RefreshHealthStatus(false, "プロジェクト管理のデータが見つかりません。");
                MessageBox.Show(this, ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                RefreshHealthStatus(false, "会社の置き場に届きません。");
                MessageBox.Show(this, "data.json の読み込みに失敗しました。\n" + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RefreshFolderActivityLater(long generation, IReadOnlyList<(Guid ProjectId, string Folder)> projects, CancellationTokenSource cancellation)
        {
            if (projects.Count == 0) return;
            Task.Run(() =>
            {
                var results = new List<(Guid ProjectId, string Folder, LastUpdateResult Result, bool Unavailable)>();
                foreach (var p in projects)
                {
                    // Cancellation is checked between folders, so a superseded scan stops after
                    // the folder it is currently reading.
                    cancellation.Token.ThrowIfCancellationRequested();
                    try
                    {
                        var result = service.GetLastUpdateVerified(p.Folder, DateTime.Now, cancellation.Token);
                        results.Add((p.ProjectId, p.Folder, result, false));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                    {
                        results.Add((p.ProjectId, p.Folder, null, true));
                    }
                }
                return results;
            }, cancellation.Token).ContinueWith(task =>
            {
                // The continuation runs on the thread pool. All shared state is changed only
                // inside the dispatcher callback below, on the UI thread.
                if (task.IsCanceled || Dispatcher.HasShutdownStarted) return;
                try
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                {
                    try
                    {
                        // A newer refresh may have started while this scan ran; its generation
                        // number no longer matches, so stale results are dropped instead of
                        // overwriting the newer state.
                        if (generation != folderActivityGeneration || Dispatcher.HasShutdownStarted) return;
                        pendingFolderActivity.Clear();
                        if (task.IsFaulted)
                        {
                            // Reading Exception marks the task's fault as observed.
                            _ = task.Exception;
                            foreach (var p in projects) unconfirmedFolderActivity.Add(p.ProjectId);
                        }
                        else
                        {
                            foreach (var result in task.Result)
                            {
                                var current = boardData.Projects.FirstOrDefault(p => p.ProjectId == result.ProjectId);
                                // Skip results whose project was removed or whose folder changed
                                // while the scan ran. The folder recorded at scan time must still
                                // match the ledger, or the timestamp would describe the wrong
                                // folder.
                                if (current == null || !string.Equals(current.Folder ?? "", result.Folder, StringComparison.Ordinal)) continue;
                                if (result.Unavailable)
                                {
                                    unconfirmedFolderActivity.Add(result.ProjectId);
                                }
                                else
                                {
                                    unconfirmedFolderActivity.Remove(result.ProjectId);
                                    confirmedFolderActivity[result.ProjectId] = (result.Folder, result.Result);
                                }
                            }
                        }
                        DateTime now = DateTime.Now;
                        // Rows take only a confirmed result whose folder still matches the ledger.
                        // Anything else gets an empty LastUpdateResult, so an unknown time shows
                        // as unknown rather than as an old one.
                        allRows = boardData.Projects
                            .Select(p => new ProjectRow(p, WithActivity(confirmedFolderActivity.TryGetValue(p.ProjectId, out var confirmed) && string.Equals(confirmed.Folder, p.Folder ?? "", StringComparison.Ordinal) ? confirmed.Result : new LastUpdateResult(null, null), p, now)))
                            .ToList();
                        AsOfText.Text = unconfirmedFolderActivity.Count > 0 ? "資料の最終更新を確認できません。［更新］で再確認してください。" : $"{now:yyyy-MM-dd HH:mm} 時点　／　data.json";
                        ApplyView();
                    }
                    catch (Exception)
                    {
                        if (generation != folderActivityGeneration || Dispatcher.HasShutdownStarted) return;
                        pendingFolderActivity.Clear();
                        foreach (var p in projects) unconfirmedFolderActivity.Add(p.ProjectId);
                        AsOfText.Text = "資料の最終更新を確認できません。［更新］で再確認してください。";
                        try { ApplyView(); } catch (Exception) { }
                    }
                }));
                }
                catch (Exception) when (Dispatcher.HasShutdownStarted) { }
            }, TaskScheduler.Default);
        }

        private void RefreshHealthStatus(bool projectStoreReadable, string? projectStoreFailure)
        {
            var status = Scr006HealthStatus.Evaluate(projectStoreReadable, projectStoreFailure, App.BrokerLogin != null, null);
            HealthStatusText.Inlines.Clear();
            HealthStatusText.Inlines.Add(new Run(status.Summary)
            {
                Foreground = status.IsFault ? Brushes.Firebrick : Brushes.ForestGreen,
                FontWeight = FontWeights.Bold
            });
            HealthStatusText.Inlines.Add(new Run($"　最終確認 {DateTime.Now:HH:mm}") { Foreground = Brushes.Gray });
            if (trashCleanupProblem.Length > 0)
                HealthStatusText.Inlines.Add(new Run("　" + trashCleanupProblem) { Foreground = Brushes.Firebrick });
        }

        // 放置警報を集めてガイド欄に告げる。既存ファイルは読むだけ
        private void ShowPileUp(DateTime now)
        {
            try
            {
                // Any failure to collect alerts is treated as no alerts, so the board still shows.
                piled = PileUp.CollectHierarchy(boardData.Projects ?? new(), steps,
                    ReadMarks.Load(Path.GetDirectoryName(dataPath) ?? ".", CurrentPerson), CurrentPerson, now);
            }
            catch (Exception)
            {
                piled = [];
            }
            PileUpBar.Visibility = PileUp.ShouldWarn(piled.Count) ? Visibility.Visible : Visibility.Collapsed;
            InboxAllButton.Visibility = piled.Count == 0 || PileUp.ShouldWarn(piled.Count)
                ? Visibility.Collapsed : Visibility.Visible;
            InboxAllButton.Visibility = Visibility.Collapsed;
            PileUpText.Text = PileUp.Notice(piled);
        }

        // どの入口からでも同じ一覧になるよう、受け取りは 1 箇所へまとめた
        private void ShowInbox()
        {
            ShowInboxCore();
            ShowOversight();
            HideOldInboxOnMain();
        }

        // 急ぎのタスクを抜き出して一覧へ出す
        // 表示だけを切り替える。条件作りは TaskOversight に閉じ込めてある
        private void ShowOversight()
        {
            if (OversightList == null)
                return;
            OversightList.Children.Clear();
            IReadOnlyList<TaskOversight.Row> rows;
            try
            {
                string folder = Path.GetDirectoryName(dataPath) ?? ".";
                ReadMarks marks = ReadMarks.Load(folder, CurrentPerson);
                AltaRo.NwsNames names = AltaRo.NwsNames.Current(AppName);
                rows = TaskOversight.RedOrange(TaskOversight.Collect(
                    boardData.Projects, steps, CurrentPerson, DateOnly.FromDateTime(DateTime.Today),
                    id => TaskSeenMarks.SeenOf(marks, id),
                    x => names.Normalize(x ?? ""),
                    key => ProjectChatReadMarks.SeenOf(marks, key)));
            }
            catch (Exception)
            {
                rows = [];
            }
            InboxCount.Text = rows.Count.ToString();
            // Red if any row is red, OK colour when there are none, otherwise warning colour.
            InboxCount.Foreground = R(rows.Any(x => x.Kind == TaskOversight.Kind.Red) ? "NgInk"
                : rows.Count == 0 ? "OkInk" : "WarnInk");
            ShowUnreadChats((from x in rows where x.Task != null select TaskSeenMarks.IdOf(x.Task)).ToHashSet());

            if (rows.Count == 0)
            {
                OversightList.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "急ぎのタスクはありません",
                    Foreground = R("OkInk"),
                    Margin = new Thickness(4, 6, 4, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }
            bool first = true;
            // At most OversightMax rows are shown, and the rest are summarised as a count. Only
            // the first row carries the guide mark.
            foreach (var row in rows.Take(OversightMax))
            {
                var element = OversightRow(row);
                if (first && element is System.Windows.Controls.Primitives.ButtonBase b) NextHereGuide.Mark(b, "メイン", "急ぎのタスクをここから見る");
                first = false;
                OversightList.Children.Add(element);
            }
            if (rows.Count > OversightMax)
                OversightList.Children.Add(Caption($"ほか {rows.Count - OversightMax} 件", "InkFaint"));
        }

        /// <summary>
        /// 未読のチャットがあるタスクのうち、急ぎの一覧に出ていないものを欄の頭に出す。
        /// </summary>
        private void ShowUnreadChats(HashSet<Guid> shown)
        {
            List<TaskOversight.Row> rows;
            try
            {
                ReadMarks marks = ReadMarks.Load(Path.GetDirectoryName(dataPath) ?? ".", CurrentPerson);
                AltaRo.NwsNames names = AltaRo.NwsNames.Current(AppName);
                rows = TaskOversight.Collect(boardData.Projects, steps, CurrentPerson, DateOnly.FromDateTime(DateTime.Today),
                        id => TaskSeenMarks.SeenOf(marks, id), x => names.Normalize(x ?? ""), key => ProjectChatReadMarks.SeenOf(marks, key))
                    .Where(x => x.UnreadChat > 0 && x.Task != null && !shown.Contains(TaskSeenMarks.IdOf(x.Task))).ToList();
            }
            catch (Exception)
            {
                rows = [];
            }
            if (rows.Count == 0) return;
            OversightList.Children.Add(Caption($"未読のチャット {rows.Count} 件", "InkSub"));
            foreach (var row in rows.Take(OversightMax)) OversightList.Children.Add(OversightRow(row));
        }

        /// <summary>古い受信箱は共通ログインで入った時は開けない（App.RefuseLegacyScreen）ので、メインの入口を畳む。</summary>
        private void HideOldInboxOnMain()
        {
            if (App.LegacyScreensAllowed) return;
            InboxButton.Visibility = Visibility.Collapsed;
            InboxOverdueBadge.Visibility = Visibility.Collapsed;
        }

        private void SetupFlowGuide()
        {
            CommonHeader.HelpButton.Click += (_, _) => ShowFlowGuide(force: true);
            ShowFlowGuide(force: false);
        }

        private (IReadOnlyList<(string Label, string Destination)> Steps, bool Done) BuildFlowSteps()
        {
            bool hasProject = false, hasTask = false, hasPartner = false;
            int waiting = 0;
            try
            {
                var projects = boardData.Projects ?? [];
                hasProject = projects.Count > 0;
                foreach (var p in projects)
                {
                    var (l, m, s) = CountsOf(p);
                    if (l > 0) hasTask = true;
                    if (m > 0 || s > 0) hasPartner = true;
                }
                // The waiting count is parsed from the displayed inbox count. A missing or
                // non-numeric text leaves it at 0.
                int.TryParse(InboxCount?.Text, out waiting);
            }
            catch (Exception) { }

            bool[] visible = [hasProject, hasTask, hasPartner];
            return (NextHereGuide.ClassifyFlowSteps([
                "①［＋ 新規プロジェクト登録］でプロジェクトを登録",
                "② L タスクを登録",
                "③ M・S タスクを登録",
            ], visible), NextHereGuide.AllDone(visible));
        }

        private void ShowFlowGuide(bool force)
        {
            if (FlowGuidePanel == null) return;
            // Automatic display is skipped once the guide is marked done. A forced display from
            // the help button ignores that mark.
            if (!force && !NextHereGuide.ShouldShow("メイン_操作の流れ")) return;
            var (steps, done) = BuildFlowSteps();
            // When every step is already done, the guide is marked done without being shown.
            if (!force && done) { NextHereGuide.MarkDone("メイン_操作の流れ"); return; }
            FlowGuidePanel.Child = BuildFlowGuideContent(steps);
            FlowGuidePanel.Visibility = Visibility.Visible;
        }

        private void HideFlowGuide()
        {
            if (FlowGuidePanel == null) return;
            FlowGuidePanel.Visibility = Visibility.Collapsed;
            FlowGuidePanel.Child = null;
        }
    }
}
