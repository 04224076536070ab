/*
 * Shows one small task (S level) of a project in a shared hierarchy workspace view, and wires the
 * view's buttons to schedule, daily reports, documents, AI chat and explorer navigation. When step
 * settings are passed in, the window re-reads the latest task from the project hierarchy, enables
 * Save, attaches the state and extras UIs and a session guard, and calls TaskSeenMarks.Mark on
 * close. Without them it shows the task given to the constructor and Save is disabled. ShowSmall
 * refills every field from CurrentTask; it runs at the end of construction and after a save, a
 * report or the documents dialog. Saving goes through ProjectHierarchyCompatibility and then the
 * optional persistSmall callback, and a failure leaves the input in place.
 */
using System.Windows;

namespace ProgressBoard;

public partial class SmallTaskWorkspaceWindow : Window, IProjectOwnedWindow
{
    public Guid OwnedProjectId => project.ProjectId;
    /// <summary>
    /// Setting a null action collapses the delete button and a non-null one shows it; the button's
    /// click handler does nothing while no action is set.
    /// </summary>
    public System.Action? DeleteTask
    {
        get => deleteTask;
        set
        {
            deleteTask = value;
            if (view.DeleteTaskButton is not null)
                view.DeleteTaskButton.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
    public SmallTaskWorkspaceWindow(ProjectData project, ProjectMajorEntry major, ProjectMiddleEntry middle, ProjectSmallTaskEntry task, System.Action<Guid> openSchedule, ProgressStepSettings? steps = null, System.Func<Task<bool>>? persistSmall = null, System.Action<ProjectExplorerNode>? openExplorerNode = null, System.Action<Window>? notebookAction = null)
    {
        // openSchedule is used directly by the Schedule button when steps is null, and as the
        // fallback action inside the timeline dialog otherwise.
        ArgumentNullException.ThrowIfNull(openSchedule);
        this.project = project;
        this.major = major;
        this.middle = middle;
        this.task = task;
        this.openSchedule = openSchedule;
        this.steps = steps;
        this.persistSmall = persistSmall;
        this.openExplorerNode = openExplorerNode;
        // InitializeComponent has to run before WorkspaceHost is assigned below, because that
        // element comes from the XAML.
        InitializeComponent();
        view = new(ProgressBoard.Views.Hierarchy.HierarchyLevel.Small, new("", "", "", "", "", "", "", "", "", "", "", "", "CTRL-SCR-013-DOCUMENTS",
            "CTRL-SCR-013-014", "", "CTRL-SCR-013-EXIT|S013-BACK", "", "", "AI-CHAT-SCR-013-INPUT", "AI-CHAT-SCR-013-SEND",
            "AI-WORKSPACE-SCR-013-INPUT", "AI-WORKSPACE-SCR-013-OPEN", ""));
        WorkspaceHost.Content = view;
        ProgressBoard.Views.NotebookLm.TaskNotebookButton.Attach(view, this, notebookAction, "PM-NLM-S-OPEN");
        // The explorer context reads project lazily and throws with a fixed code if it is null at
        // the time of the call.
        explorerPane = ProjectExplorerPaneController.Attach(this, view.ExplorerColumn, view.ExplorerSplitter, view.ExplorerToggle, ProjectExplorerActorContexts.For(() => project ?? throw new InvalidOperationException("EXPLORER_PROJECT_UNAVAILABLE")));
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "Sタスク", () => MainWindow.CurrentPerson);
        view.ProjectLinkClicked = Close;
        view.NameLinkClicked = view.ToggleEditPanel;
        view.MembersClicked = ShowMembers;
        // Without step settings the schedule callback opens at once. With them, a timeline dialog
        // hides this window; its rows come from ForSmall, and both of its row actions just close
        // it.
        view.ScheduleClicked = () =>
        {
            if (steps is null) { openSchedule(task.SmallTaskId); return; }
            WindowStack.ShowDialogHidingOwner(new ProgressBoard.Views.Project.ProjectScopeTimelineWindow(project.Name,
                "Sタスク " + CurrentTask().Name, "S", "",
                () => ProgressBoard.Views.Project.ProjectScopeTimelineWindow.ForSmall(project, steps, major.MajorId, middle.MiddleId, task.SmallTaskId),
                () => openSchedule(task.SmallTaskId), (_, w) => w.Close(), (_, w) => w.Close()), this);
        };
        view.BoardClicked = () => ExplainUnavailable("掲示板");
        view.UrlRegisterClicked = () => ExplainUnavailable("URL登録");
        view.HistoryClicked = () => ExplainUnavailable("Sタスク変更履歴");
        view.FileRegisterClicked = OpenDocuments;
        view.ReportInputClicked = () => ProgressBoard.Views.Project.DailyReportScope.OpenInputAsync(this, project,
            new ProjectTaskRef(major.MajorId, middle.MiddleId, task.SmallTaskId), task.Name, DailyReportSubmitted);
        view.ReportListClicked = () => ProgressBoard.Views.Project.DailyReportScope.OpenListAsync(this,
            new ProjectTaskRef(major.MajorId, middle.MiddleId, task.SmallTaskId), "Sタスク日報一覧｜" + task.Name);
        view.CloseClicked = Close;
        view.DeleteTaskClicked = () => DeleteTask?.Invoke();
        view.SaveClicked = SaveSmall;
        // Save is enabled only with step settings, which matches the early return in SaveSmall.
        view.SaveButton.IsEnabled = steps is not null;
        view.AiExpandClicked = () =>
            new ProjectAiChatWindow(project, null, Scoped(""), ProgressBoard.Application.Options.CompanyOptions.AiWorkspaceAllowed) { Owner = this }.ShowDialog();
        // With no steps this falls back to the chat dialog with the workspace allowed. Otherwise
        // the workspace info is built from the freshest task, and the ids are formatted with "D"
        // (hyphenated form).
        view.AiWorkspaceRequested = text =>
        {
            if (steps is null)
                new ProjectAiChatWindow(project, null, Scoped(text), allowWorkspace: true) { Owner = this }.ShowDialog();
            else
            {
                var latest = CurrentTask();
                new Views.Ai.ProjectAiWorkspaceWindow(project, steps, new Views.Ai.AiWorkspaceTaskInfo("Sタスク", latest.Name,
                        $"{project.Name} › {major.Name} › {middle.Name} › {latest.Name}",
                        latest.Responsible, latest.DueDate, latest.ProgressPercent, latest.ProblemSummary,
                        [$"TaskId: {task.SmallTaskId:D}", $"Sタスク: {latest.Name}", $"ProjectId: {project.ProjectId:D}", $"MajorId: {major.MajorId:D}", $"MiddleId: {middle.MiddleId:D}"],
                        ProjectExplorerSelection.SmallTask(task.SmallTaskId), "責任者"), text, Explorer_Click).ShowHidingOwner(this);
            }
        };
        // Any exception while sending becomes a fixed message, so the view always gets a string
        // back: the answer when the chat was sent, otherwise the service's SafeMessage.
        view.AiSendRequested = async question =>
        {
            try
            {
                var chat = await ProjectAiChatComposition.Current.SendAsync(project, Scoped(question), System.Threading.CancellationToken.None);
                return chat.Sent ? chat.Answer : chat.SafeMessage;
            }
            catch { return "AIを利用できません。入力は残しています。"; }
        };
        if (steps is not null)
        {
            // The lambda re-reads the task on every call, so responsible, participants and
            // creation time reflect the last save.
            stateUi = new(this, view, project, steps, new ProjectTaskRef(major.MajorId, middle.MiddleId, task.SmallTaskId), () =>
            { var latest = CurrentTask(); return (latest.Responsible, latest.Participants, latest.CreatedAt); }, persistSmall, ShowSmall);
        }
        else view.ShowState(ProjectTaskDisplayState.Normal, null);
        // Closing passes through GuardClose with SaveSmall as its save action; Closed marks the
        // task seen only after the window has actually closed.
        if (steps is not null)
        {
            Closed += (_, _) => TaskSeenMarks.Mark(project, steps, new ProjectTaskRef(major.MajorId, middle.MiddleId, task.SmallTaskId));
            Closing += (_, e) => view.GuardClose(this, e, SaveSmall);
            extrasUi = new(this, view, project, steps, new ProjectTaskRef(major.MajorId, middle.MiddleId, task.SmallTaskId), persistSmall, ShowSmall);
            Session = ProgressBoard.Views.Hierarchy.TaskSessionGuard.Attach(this, view, project, task.SmallTaskId, "Sタスク", CurrentTask().Name);
        }
        // The first fill runs last because ShowSmall calls Show on stateUi and extrasUi, which
        // must exist by then.
        ShowSmall();
    }
    readonly ProjectData project;
    readonly ProjectMajorEntry major;
    readonly ProjectMiddleEntry middle;
    readonly ProjectSmallTaskEntry task;
    readonly System.Action<Guid> openSchedule;
    readonly ProgressStepSettings? steps;
    readonly System.Func<Task<bool>>? persistSmall;
    readonly System.Action<ProjectExplorerNode>? openExplorerNode;
    readonly ProjectExplorerPaneController? explorerPane;
    System.Action? deleteTask;
    readonly ProgressBoard.Views.Hierarchy.HierarchyWorkspaceView view;
    ProgressBoard.Views.Hierarchy.TaskStateUi? stateUi;
    ProgressBoard.Views.Hierarchy.TaskExtrasUi? extrasUi;
    /// <summary>
    /// Prefixes each AI prompt with the task id and the task name captured at construction, one per
    /// line, followed by the user's text.
    /// </summary>
    string Scoped(string text) => $"TaskId: {task.SmallTaskId:D}\nSタスク: {task.Name}\n{text}";
    public ProgressBoard.Views.Hierarchy.TaskSessionGuard? Session { get; private set; }
    /// <summary>
    /// Runs as the report-submitted callback. It returns quietly when steps is null or recording
    /// fails. If persisting fails it warns that the report itself was saved and skips the refresh.
    /// </summary>
    async void DailyReportSubmitted(string subject)
    {
        if (steps is null) return;
        if (!ProjectHierarchyCompatibility.TryRecordDailyReport(project, steps,
                new ProjectTaskRef(major.MajorId, middle.MiddleId, task.SmallTaskId), subject,
                stateUi?.CurrentPerson() ?? MainWindow.CurrentPerson, out _)) return;
        if (persistSmall is not null && !await persistSmall())
        { System.Windows.MessageBox.Show(this, "日報は保存しました。Sタスクへの記録は保存できませんでした。", "Sタスク", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        ShowSmall();
    }
    /// <summary>
    /// Reads CurrentTask once and fills the title, inputs, period notice, the view, the AI location
    /// line and the explorer from it, so all of them show the same snapshot.
    /// </summary>
    private void ShowSmall()
    {
        var latest = CurrentTask();
        Title = latest.Name + "｜Sタスク";
        view.NameInput.Text = latest.Name;
        view.ResponsibleInput.Text = latest.Responsible;
        view.ParticipantsInput.Text = string.Join("、", latest.Participants);
        view.DueInput.Text = latest.DueDate;
        view.PlannedStartInput.Text = latest.PlannedStart;
        // The notice is shown only when the task's planned period lies outside the middle entry's
        // planned start and due date.
        view.PeriodNotice.Text = PlannedPeriod.SmallOutside(middle, latest) ? PlannedPeriod.OutsideMessage("M", middle.PlannedStart, middle.DueDate) : "";
        view.Show("Sタスク", project.Name, ProgressBoard.Views.Hierarchy.HierarchyScreenData.ProjectInfo(project),
            new ProgressBoard.Views.Hierarchy.HierarchySelfInfo("St", "Sマスタ名", latest.Name, latest.Responsible,
                latest.Participants, "S終了期日", latest.DueDate, latest.Importance, 0, latest.PlannedStart,
                steps is null ? "" : PlannedPeriod.EmptyStartNote(ProgressBoard.Views.Project.ProjectScopeTimelineWindow
                    .ForSmall(project, steps, major.MajorId, middle.MiddleId, task.SmallTaskId).FirstOrDefault()?.Start, false, ""),
                PlannedPeriod.SmallOutside(middle, latest) ? "期間外" : ""), latest.ProblemSummary, "Sタスク概要（手入力）", "", "", Array.Empty<ProgressBoard.Views.Hierarchy.HierarchyChildItem>(),
            "Sタスク", ProgressBoard.Views.Hierarchy.HierarchyScreenData.Files(project, task.SmallTaskId), true);
        view.ShowAiMessage($"AI：現在地 Sタスク｜{project.Name} › {major.Name} › {middle.Name} › {latest.Name}。この場所の表示内容と許可済み資料を前提に回答します。");
        if (steps is not null) ProjectExplorerBuilder.Render(view.ExplorerPanel, project, steps, ProjectExplorerSelection.SmallTask(task.SmallTaskId), Explorer_Click, "SCR-013");
        stateUi?.Show();
        extrasUi?.Show();
        // A task with an open problem gets a guide mark on the resolve button.
        if (latest.State?.ProblemOpen == true) NextHereGuide.Mark(view.ResolveButton, "Sタスク", "問題発生中 → 解決する");
        if (latest.Deleted)
        {
            Title = "（削除済み）" + Title;
            view.ShowDeleted();
        }
        // Called after every field has been filled, so the values just loaded become the saved
        // baseline.
        view.MarkFieldsSaved();
    }
    async void SaveSmall()
    {
        // The close-after-save flag is taken first, so it is consumed on every call, including
        // calls that return early.
        var closeAfter = view.TakeCloseAfterSave();
        if (steps is null) return;
        // Participants split on "、" or ",", are trimmed, and empty parts are dropped: "A、 B,,C"
        // gives A, B and C.
        var people = view.ParticipantsInput.Text.Split(['、', ','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Returns without saving when the user declines a planned period that lies outside the
        // middle entry's period.
        if (!PlannedPeriod.ConfirmOutsideBeforeSave(this, view.NameInput.Text, "M",
                view.PlannedStartInput.Text, view.DueInput.Text, middle.PlannedStart, middle.DueDate)) return;
        if (!ProjectHierarchyCompatibility.TryUpdateSmallTask(project, steps, major.MajorId, middle.MiddleId, task.SmallTaskId,
                view.NameInput.Text, view.ResponsibleInput.Text, people, view.OverviewInput.Text, view.DueInput.Text, out var reason,
                stateUi?.CurrentPerson() ?? MainWindow.CurrentPerson, view.PlannedStartInput.Text))
        { System.Windows.MessageBox.Show(this, reason, "Sタスク", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (persistSmall is not null && !await persistSmall())
        { System.Windows.MessageBox.Show(this, "保存できませんでした。入力は残しています。", "Sタスク", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        ShowSmall();
        // The window closes only after a successful update, a successful persist and a refresh.
        if (closeAfter) Close();
    }
    void OpenDocuments()
    {
        // Documents are kept beside the data file, and "." is used when GetDirectoryName returns
        // null.
        var folder = System.IO.Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
        new TaskImportantFilesWindow(project, task.SmallTaskId, task.Name, folder) { Owner = this }.ShowDialog();
        ShowSmall();
    }
    void ShowMembers()
    {
        var latest = CurrentTask();
        var people = latest.Participants.Count == 0 ? "メンバーはまだいません。" : string.Join("\n", latest.Participants);
        System.Windows.MessageBox.Show(this, people + "\n\n直すときは「Sマスタ名」の名前を押してください。", "メンバー", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    void ExplainUnavailable(string name) => System.Windows.MessageBox.Show(this, name + "はこの開き方では使えません。保存先と利用者を確認できないため、内容の表示・保存は行いません。\n\n共通ログインからプロジェクトを開き直してください。", "Sタスク", MessageBoxButton.OK, MessageBoxImage.Information);
    /// <summary>
    /// A host navigation callback takes priority. Without one, clicking this task's own node does
    /// nothing and any other node closes the window.
    /// </summary>
    void Explorer_Click(ProjectExplorerNode node)
    {
        if (openExplorerNode is not null) { openExplorerNode(node); return; }
        if (node.Kind == ProjectExplorerNodeKind.SmallTask && node.StableId == task.SmallTaskId) return;
        Close();
    }
    /// <summary>
    /// With step settings this looks up the major, then the middle, then the small task by id, and
    /// falls back to the constructor's task if any level is missing. Duplicate ids at a level make
    /// SingleOrDefault throw.
    /// </summary>
    private ProjectSmallTaskEntry CurrentTask()
    {
        if (steps is null) return task;
        return ProjectHierarchyCompatibility.Read(project, steps).Majors.SingleOrDefault(x => x.MajorId == major.MajorId)?
            .Middles.SingleOrDefault(x => x.MiddleId == middle.MiddleId)?.SmallTasks.SingleOrDefault(x => x.SmallTaskId == task.SmallTaskId) ?? task;
    }
}
