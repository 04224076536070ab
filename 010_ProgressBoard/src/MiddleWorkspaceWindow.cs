using System.Windows;
using JalvoVo;
using ProgressBoard.Views.Ai;
using ProgressBoard.Views.Hierarchy;
using ProgressBoard.Views.NotebookLm;
using ProgressBoard.Views.Project;

namespace ProgressBoard;

/// <summary>Mタスクの画面（画面10）：概要（編集・メンバー・状態）とSタスク一覧。Lタスクの画面と同じ作り。</summary>
public sealed class MiddleWorkspaceWindow : Window, IProjectOwnedWindow
{
    private readonly ProjectExplorerPaneController explorerPane;
    private readonly ProjectData project;
    private readonly ProgressStepSettings steps;
    private readonly Guid majorId;
    private readonly Guid middleId;
    private readonly Func<Guid, Task<bool>> addSmallTask;
    private readonly Action<ProjectScheduleScope> openSchedule;
    private readonly Action<ProjectExplorerNode>? openExplorerNode;
    private readonly Func<Task<bool>>? persistMiddle;
    private readonly Action<Guid, Window>? openSmallTask;
    private readonly Func<ProjectData, Task<bool>>? persistOutsource;
    private readonly HierarchyWorkspaceView view;
    private readonly TaskStateUi? stateUi;
    private readonly TaskExtrasUi? extrasUi;
    private Action? deleteTask;

    public Guid OwnedProjectId => project.ProjectId;

    /// <summary>このMの「削除」ボタンに渡す処理（未設定なら隠す）。</summary>
    public Action? DeleteTask
    {
        get => deleteTask;
        set
        {
            deleteTask = value;
            // The delete button is hidden whenever no delete action is set.
            if (view.DeleteTaskButton != null)
                view.DeleteTaskButton.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>子タスクの削除処理：開いた側が結び付ける。</summary>
    public Func<ProjectTaskRef, Window, Task>? DeleteChildTask { get; set; }

    /// <summary>同一タスクの最新版1画面制御。</summary>
    public TaskSessionGuard Session { get; }

    /// <summary>
    /// addSmallTask receives the middle id; openSmallTask, when given, opens a small task instead of
    /// this window opening SmallTaskWorkspaceWindow itself.
    /// </summary>
    public MiddleWorkspaceWindow(ProjectData project, ProgressStepSettings steps, ProjectMajorEntry major, ProjectMiddleEntry middle,
        Func<Guid, Task<bool>> addSmallTask, Action<ProjectScheduleScope> openSchedule, Action<ProjectExplorerNode>? openExplorerNode = null,
        Func<Task<bool>>? persistMiddle = null, Action<Guid, Window>? openSmallTask = null, Action<Window>? openFiles = null,
        Action<Window>? openReports = null, Func<ProjectData, Task<bool>>? persistOutsource = null, Action<Window>? notebookAction = null)
    {
        this.project = project ?? throw new ArgumentNullException(nameof(project));
        this.steps = steps ?? throw new ArgumentNullException(nameof(steps));
        // Only the ids are kept. The major and middle entries are read again through CurrentMajor
        // and CurrentMiddle, so every fill shows the latest project data.
        majorId = major.MajorId;
        middleId = middle.MiddleId;
        this.addSmallTask = addSmallTask ?? throw new ArgumentNullException(nameof(addSmallTask));
        this.openSchedule = openSchedule ?? throw new ArgumentNullException(nameof(openSchedule));
        this.openExplorerNode = openExplorerNode;
        this.persistMiddle = persistMiddle;
        this.openSmallTask = openSmallTask;
        this.persistOutsource = persistOutsource;
        Width = 1180; Height = 780; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        view = new HierarchyWorkspaceView(HierarchyLevel.Middle, new HierarchyControlIds(
            ProjectLink: "CTRL-SCR-010-001", NameLink: "CTRL-SCR-010-002", CreateChild: "S010-SMALL", ChildOpen: "S010-SMALL-OPEN",
            FileRegister: "S010-DOC|CTRL-SCR-010-005", Schedule: "TASK-PROGRESS-SCR-010|S010-SCHEDULE", Close: "CTRL-SCR-010-017",
            Save: "S010-SAVE", AiExpand: "AI-SCR-010", AiInput: "AI-CHAT-SCR-010-INPUT", AiSend: "AI-CHAT-SCR-010-SEND",
            AiWorkspaceInputAlias: "AI-WORKSPACE-SCR-010-INPUT", AiWorkspaceOpen: "AI-WORKSPACE-SCR-010-OPEN"));
        Content = view;
        TaskNotebookButton.Attach(view, this, notebookAction, "PM-NLM-M-OPEN");
        explorerPane = ProjectExplorerPaneController.Attach(this, view.ExplorerColumn, view.ExplorerSplitter, view.ExplorerToggle,
            ProjectExplorerActorContexts.For(() => project));
        ImproveButtons.AttachTo(this, "プロジェクト管理", "Mタスク", () => MainWindow.CurrentPerson);
        var self = new ProjectTaskRef(majorId, middleId);
        // The project link closes this window.
        view.ProjectLinkClicked = Close;
        view.NameLinkClicked = view.ToggleEditPanel;
        view.MembersClicked = ShowMembers;
        // The screen is refreshed only when the add reports success.
        view.CreateChildClicked = async () => { if (await addSmallTask(middleId)) ShowMiddle(); };
        view.ChildOpened = OpenSmall;
        view.ScheduleClicked = () => WindowStack.ShowDialogHidingOwner(new ProjectScopeTimelineWindow(project.Name, "Mタスク " + CurrentMiddle().Name, "M", "S",
            () => ProjectScopeTimelineWindow.ForMiddle(project, steps, majorId, middleId), () => openSchedule(ProjectScheduleScope.ForMiddle(project.ProjectId, majorId, middleId)),
            (_, w) => w.Close(), (smallId, w) => OpenSmall(smallId, w)), this);
        view.FileRegisterClicked = () =>
        {
            if (openFiles != null) { openFiles(this); ShowMiddle(); return; }
            var dialog = new TaskImportantFilesWindow(project, middleId, CurrentMiddle().Name, Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".");
            // WPF throws when Owner is set to a window that has not been shown yet. The owner is
            // therefore set only while this window is visible.
            if (IsVisible) dialog.Owner = this;
            dialog.ShowDialog();
            ShowMiddle();
        };
        view.ReportInputClicked = () => DailyReportScope.OpenInputAsync(this, project, self, CurrentMiddle().Name, DailyReportSubmitted);
        view.ReportListClicked = () =>
        {
            if (openReports != null) openReports(this);
            else DailyReportScope.OpenListAsync(this, self, "Mタスク日報一覧｜" + CurrentMiddle().Name);
        };
        view.CloseClicked = Close;
        view.DeleteTaskClicked = () => DeleteTask?.Invoke();
        view.SaveClicked = SaveMiddle;
        view.AiExpandClicked = () => new ProjectAiChatWindow(project) { Owner = this }.ShowDialog();
        view.AiWorkspaceRequested = prompt =>
        {
            var m = CurrentMiddle();
            new ProjectAiWorkspaceWindow(project, steps, new(Level: "Mタスク", Name: m.Name, Route: project.Name + " › " + CurrentMajor().Name + " › " + m.Name,
                Responsible: m.Responsible, DueDate: m.DueDate, ProgressPercent: m.ProgressPercent, Overview: m.ProblemSummary,
                IdLines: new[] { $"ProjectId: {project.ProjectId:D}", $"MajorId: {majorId:D}", $"MiddleId: {middleId:D}" },
                Selection: ProjectExplorerSelection.Middle(middleId), ResponsibleLabel: "責任者"), prompt, Explorer_Click).ShowHidingOwner(this);
        };
        // Any failure returns a single message instead of throwing. Cancellation and timeout are
        // not told apart here.
        view.AiSendRequested = async question =>
        {
            try
            {
                var result = await ProjectAiChatComposition.Current.SendAsync(project, question, CancellationToken.None);
                return result.Sent ? result.Answer : result.SafeMessage;
            }
            catch { return "AIを利用できません。入力は残しています。"; }
        };
        stateUi = new(this, view, project, steps, self, () => { var m = CurrentMiddle(); return (m.Responsible, (IReadOnlyList<string>)m.Participants, m.CreatedAt); }, persistMiddle, ShowMiddle);
        extrasUi = new(this, view, project, steps, self, persistMiddle, ShowMiddle);
        Session = TaskSessionGuard.Attach(this, view, project, middleId, "Mタスク", CurrentMiddle().Name);
        // Seen marks for this middle are recorded once the window has closed.
        Closed += (_, _) => TaskSeenMarks.Mark(project, steps, self);
        Closing += (_, e) => view.GuardClose(this, e, SaveMiddle);
        // ShowMiddle runs last, after stateUi and extrasUi exist, so their Show calls are part of
        // the first fill.
        ShowMiddle();
    }

    /// <summary>開くたびに読み直す（Lタスクの画面と同じく、最新のプロジェクトを見る）。</summary>
    private ProjectMajorEntry CurrentMajor() => ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.MajorId == majorId);

    /// <summary>
    /// The middle must still exist exactly once under its major, and the major once in the project.
    /// Single throws when either is missing or duplicated.
    /// </summary>
    private ProjectMiddleEntry CurrentMiddle() => CurrentMajor().Middles.Single(x => x.MiddleId == middleId);

    private void ShowMiddle()
    {
        var major = CurrentMajor();
        var middle = CurrentMiddle();
        Title = middle.Name + "｜Mタスク";
        view.NameInput.Text = middle.Name;
        view.ResponsibleInput.Text = middle.Responsible;
        view.ParticipantsInput.Text = string.Join("、", middle.Participants);
        view.DueInput.Text = middle.DueDate;
        view.PlannedStartInput.Text = middle.PlannedStart;
        var smallOutside = middle.SmallTasks.Any(s => PlannedPeriod.SmallOutside(middle, s));
        // A middle outside its major's period takes priority over small tasks outside the middle's
        // period. When neither applies, the notice is empty.
        view.PeriodNotice.Text = PlannedPeriod.MiddleOutside(major, middle) ? PlannedPeriod.OutsideMessage("L", major.PlannedStart, major.DueDate)
            : smallOutside ? "期間外作業あり：M の予定（" + PlannedPeriod.RangeText(middle.PlannedStart, middle.DueDate) + "）の外の S があります。" : "";
        // Importance is inherited. A blank middle value falls back to the major's, and a blank
        // major value falls back to the project's. Small tasks with blank importance inherit the
        // result the same way.
        var importance = string.IsNullOrWhiteSpace(middle.Importance) ? (string.IsNullOrWhiteSpace(major.Importance) ? project.Importance : major.Importance) : middle.Importance;
        // Small tasks are sorted by Deleted. OrderBy puts false before true and is stable, so
        // deleted ones go last and the rest keep their stored order. The limit flag counts every
        // small task, deleted ones included.
        view.Show("Mタスク", project.Name, HierarchyScreenData.ProjectInfo(project),
            new HierarchySelfInfo("Mt", "Mマスタ名", middle.Name, middle.Responsible, middle.Participants, "M終了期日", middle.DueDate,
                importance, middle.Priority, middle.PlannedStart,
                PlannedPeriod.EmptyStartNote(ProjectScopeTimelineWindow.ForMiddle(project, steps, majorId, middleId).FirstOrDefault()?.Start, smallOutside, "S"),
                PlannedPeriod.MiddleOutside(major, middle) ? "期間外" : smallOutside ? "期間外作業あり" : ""),
            middle.ProblemSummary, "Mタスク概要（手入力）",
            "Sタスク一覧", "＋ Sタスク新規登録",
            middle.SmallTasks.OrderBy(s => s.Deleted).Select(x => HierarchyChildItem.WithState(x.SmallTaskId, x.Deleted ? "（削除済み）" + x.Name : x.Name,
                    x.Deleted ? "" : x.ProgressPercent + "％", x.State, false)
                .WithCard(project, "S", x.Name, x.Responsible, x.Participants.Count, x.DueDate, string.IsNullOrWhiteSpace(x.Importance) ? importance : x.Importance, middle.Priority, x.State, x.CreatedAt)
                with { PeriodNote = PlannedPeriod.SmallOutside(middle, x) ? "期間外" : "", Deleted = x.Deleted }).ToList(),
            "Mタスク", HierarchyScreenData.Files(project, middleId),
            middle.SmallTasks.Count >= ProjectHierarchyCompatibility.SmallTaskLimit);
        ProjectExplorerBuilder.Render(view.ExplorerPanel, project, steps, ProjectExplorerSelection.Middle(middleId), Explorer_Click, "SCR-010");
        stateUi?.Show();
        extrasUi?.Show();
        if (!ProjectHierarchyCompatibility.HasDailyReportToday(project, steps, new ProjectTaskRef(majorId, middleId)))
            NextHereGuide.Mark(view.ReportInputButton, "Mタスク", "日報入力");
        if (middle.Deleted) { Title = "（削除済み）" + Title; view.ShowDeleted(); }
        // Fields are marked saved last, so the values just filled in become the baseline for
        // unsaved-change checks.
        view.MarkFieldsSaved();
    }

    private async void SaveMiddle()
    {
        // The close-after-save request is read first. When validation or persisting fails, the
        // method returns and the window stays open.
        bool closeAfter = view.TakeCloseAfterSave();
        // Names may be separated by "、" or ",". Empty entries are dropped and each name is
        // trimmed, so "A、 B,,C" gives A, B and C.
        var participants = view.ParticipantsInput.Text.Split(new[] { '、', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!ProjectHierarchyCompatibility.TryUpdateMiddle(project, steps, majorId, middleId, view.NameInput.Text, view.ResponsibleInput.Text, participants,
                view.OverviewInput.Text, view.DueInput.Text, out var error, Person(), view.PlannedStartInput.Text))
        { MessageBox.Show(this, error, "Mタスク", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (persistMiddle != null && !await persistMiddle()) { MessageBox.Show(this, "保存できませんでした。入力は残しています。", "Mタスク", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // An outsourced middle also hands its registrations to the outsourcing ledger.
        if (CurrentMiddle().IsOutsource && persistOutsource != null) await persistOutsource(project);
        ShowMiddle();
        if (closeAfter) Close();
    }

    private async void DailyReportSubmitted(string subject)
    {
        // When the report cannot be recorded on the middle, nothing is persisted and the screen is
        // not refreshed.
        if (!ProjectHierarchyCompatibility.TryRecordDailyReport(project, steps, new ProjectTaskRef(majorId, middleId), subject, Person(), out _)) return;
        if (persistMiddle != null && !await persistMiddle()) { MessageBox.Show(this, "日報は保存しました。Mタスクへの記録は保存できませんでした。", "Mタスク", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        ShowMiddle();
    }

    /// <summary>
    /// The person comes from the state panel first, then from the main window, then falls back to
    /// an empty string. The result is trimmed.
    /// </summary>
    private string Person() => (stateUi?.CurrentPerson() ?? MainWindow.CurrentPerson ?? "").Trim();

    private void ShowMembers()
    {
        var middle = CurrentMiddle();
        var text = middle.Participants.Count == 0 ? "メンバーはまだいません。" : string.Join("\n", middle.Participants);
        MessageBox.Show(this, text + "\n\n直すときは「Mマスタ名」の名前を押してください。", "メンバー", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Explorer_Click(ProjectExplorerNode node)
    {
        // When an explorer callback is given, it handles every node. Without one, only small tasks
        // of this middle open here, and any other node closes this window.
        if (openExplorerNode != null) { openExplorerNode(node); return; }
        if (node.Kind == ProjectExplorerNodeKind.SmallTask && node.MiddleId == middleId) OpenSmall(node.StableId);
        else Close();
    }

    private void OpenSmall(Guid smallId) => OpenSmall(smallId, this);

    private void OpenSmall(Guid smallId, Window owner)
    {
        // When the opener supplies openSmallTask, that delegate opens the small task. This screen
        // is still refreshed afterwards.
        if (openSmallTask != null) { openSmallTask(smallId, owner); ShowMiddle(); return; }
        var major = CurrentMajor();
        var middle = CurrentMiddle();
        var small = middle.SmallTasks.Single(x => x.SmallTaskId == smallId);
        var child = new SmallTaskWorkspaceWindow(project, major, middle, small,
            id => openSchedule(ProjectScheduleScope.ForTask(project.ProjectId, majorId, middleId, id)), steps, persistMiddle, openExplorerNode) { Owner = owner };
        // The child's delete button is wired only when DeleteChildTask is set.
        if (DeleteChildTask is { } deleteChild)
            child.DeleteTask = () => deleteChild(new ProjectTaskRef(majorId, middleId, smallId), child);
        WindowStack.ShowDialogHidingOwner(child, owner);
        // The small task may have changed its progress or state.
        ShowMiddle();
    }
}
