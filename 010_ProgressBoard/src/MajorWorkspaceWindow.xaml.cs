/*
 * Shows one top-level task of a project and its list of middle tasks: it builds a
 * HierarchyWorkspaceView at the Large level, connects the view's callbacks to handlers here, and
 * redraws the whole screen through ShowMajor after each change. The task is never cached;
 * CurrentMajor looks it up again by majorId on every call, so a redraw also picks up edits made in
 * child windows. An edit first goes through a ProjectHierarchyCompatibility Try method and then
 * through the optional persistMajor callback, and a failure at either step shows a warning and
 * stops. Middle tasks open in MiddleWorkspaceWindow children that receive this window's callbacks,
 * and this screen is redrawn once the child returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ProgressBoard.Views.Hierarchy;
using ProgressBoard.Views.NotebookLm;
using JalvoVo;
using ProgressBoard.Views.Ai;
using ProgressBoard.Views.Project;

namespace ProgressBoard;

/// <summary>Lタスクの画面：概要（編集・メンバー・状態）とMタスク一覧。</summary>
public partial class MajorWorkspaceWindow : Window, IProjectOwnedWindow
{
    private readonly ProjectExplorerPaneController explorerPane;
    private readonly ProjectData project;
    private readonly ProgressStepSettings steps;
    private readonly Guid majorId;
    /// <summary>
    /// Callbacks supplied by the opener; persistMajor and openExplorerNode are checked for null
    /// before use, while persistOutsource and notebookAction are only handed on.
    /// </summary>
    private readonly Func<Guid, Task<bool>> addMiddle;
    private readonly Func<Guid, Guid, Task<bool>> addSmallTask;
    private readonly Action<ProjectScheduleScope> openSchedule;
    private readonly Action<ProjectExplorerNode> openExplorerNode;
    private readonly Func<Task<bool>> persistMajor;
    private readonly Func<ProjectData, Task<bool>> persistOutsource;
    private readonly Action<Window> notebookAction;
    private readonly HierarchyWorkspaceView view;
    /// <summary>
    /// Backing field for DeleteTask; a null value means no delete handler, and the setter then
    /// collapses the delete button.
    /// </summary>
    private Action deleteTask;
    public Guid OwnedProjectId => project.ProjectId;
    /// <summary>
    /// 重要ファイルの登録ダイアログ表示（本番は通常ダイアログ、テストは差し替え）
    /// </summary>
    public Func<Window, bool?> ShowFilesDialog { get; set; } = window => window.ShowDialog();
    /// <summary>このLの「削除」ボタンに渡す処理（未設定なら隠す）。</summary>
    public Action DeleteTask
    {
        get => deleteTask;
        set
        {
            deleteTask = value;
            if (view.DeleteTaskButton != null)
                view.DeleteTaskButton.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
    /// <summary>同一タスクの最新版1画面制御。</summary>
    public TaskSessionGuard Session { get; private set; }
    /// <summary>
    /// These two are assigned late in the constructor, so ShowMajor and Person reach them with
    /// null-conditional calls.
    /// </summary>
    private ProgressBoard.Views.Hierarchy.TaskStateUi stateUi;
    private ProgressBoard.Views.Hierarchy.TaskExtrasUi extrasUi;

    public MajorWorkspaceWindow(ProjectData project, ProgressStepSettings steps, Guid majorId, Func<Guid, Task<bool>> addMiddle, Func<Guid, Guid, Task<bool>> addSmallTask, Action<ProjectScheduleScope> openSchedule, Action<ProjectExplorerNode> openExplorerNode = null, Func<Task<bool>> persistMajor = null, Func<ProjectData, Task<bool>> persistOutsource = null, Action<Window> notebookAction = null)
    {
        InitializeComponent();
        this.project = project;
        this.steps = steps;
        this.majorId = majorId;
        this.addMiddle = addMiddle;
        this.addSmallTask = addSmallTask;
        this.openSchedule = openSchedule;
        this.openExplorerNode = openExplorerNode;
        this.persistMajor = persistMajor;
        this.persistOutsource = persistOutsource;
        this.notebookAction = notebookAction;
        // The view must exist before anything below, because every later step reads its controls
        // or assigns its callbacks.
        view = new HierarchyWorkspaceView(HierarchyLevel.Large, new HierarchyControlIds("CTRL-SCR-009-001", "CTRL-SCR-009-002", "CTRL-SCR-009-006", "CTRL-CURRENT-MajorWorkspaceWindow-002", "CTRL-SCR-009-007", "CTRL-SCR-009-008", "CTRL-SCR-009-009", "CTRL-SCR-009-010", "CTRL-SCR-009-011", "S009-SAVE", "S009-MIDDLE", "", "S009-DOC|CTRL-SCR-009-005", "TASK-PROGRESS-SCR-009|S009-SCHEDULE", "", "CTRL-SCR-009-017", "", "AI-SCR-009", "AI-CHAT-SCR-009-INPUT", "AI-CHAT-SCR-009-SEND", "AI-WORKSPACE-SCR-009-INPUT", "AI-WORKSPACE-SCR-009-OPEN", ""));
        WorkspaceHost.Content = view;
        TaskNotebookButton.Attach(view, this, notebookAction, "PM-NLM-L-OPEN");
        // The project accessor throws InvalidOperationException only when it is read and project
        // is null, not while the pane is attached.
        explorerPane=ProjectExplorerPaneController.Attach(this,view.ExplorerColumn,view.ExplorerSplitter,view.ExplorerToggle,ProjectExplorerActorContexts.For(()=>project??throw new InvalidOperationException("EXPLORER_PROJECT_UNAVAILABLE")));
        ImproveButtons.AttachTo(this, "プロジェクト管理", "Lタスク", () => MainWindow.CurrentPerson);
        view.ProjectLinkClicked = () => Close();
        view.NameLinkClicked = view.ToggleEditPanel;
        view.MembersClicked = ShowMembers;
        // The screen is redrawn only when addMiddle reports that a middle task was actually added.
        view.CreateChildClicked = async () => { if (await addMiddle(majorId)) ShowMajor(); };
        view.ChildOpened = OpenMiddle;
        view.ShareClicked = EditMiddleShare;
        // In the timeline, the last two callbacks either close it or, if TaskOpenGuard.CanOpen
        // allows, open the chosen middle task with the timeline window as its owner.
        view.ScheduleClicked = () => WindowStack.ShowDialogHidingOwner(new ProjectScopeTimelineWindow(project.Name, "Lタスク " + CurrentMajor().Name, "L", "M", () => ProjectScopeTimelineWindow.ForMajor(project, steps, majorId), () => openSchedule(ProjectScheduleScope.ForMajor(project.ProjectId, majorId)),
            (_, w) => w.Close(), (middleId, w) => { if (TaskOpenGuard.CanOpen(w, project, steps, middleId)) OpenMiddle(middleId, w); }), this);
        view.FileRegisterClicked = () =>
        {
            // Files are resolved against the folder of the data file, and "." is used when
            // GetDirectoryName returns null.
            var basePath = System.IO.Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
            var dialog = new TaskImportantFilesWindow(project, majorId, CurrentMajor().Name, basePath);
            // WPF rejects an Owner window that has never been shown, so the owner is set only
            // while this window is visible; ShowFilesDialog can be replaced so tests need no real
            // dialog.
            if (IsVisible) dialog.Owner = this;
            ShowFilesDialog(dialog);
            // The screen is redrawn whatever the dialog returns, because the registered files may
            // have changed.
            ShowMajor();
        };
        view.ReportInputClicked = () => DailyReportScope.OpenInputAsync(this, project, new(majorId), CurrentMajor().Name, DailyReportSubmitted);
        view.ReportListClicked = () => DailyReportScope.OpenListAsync(this, new(majorId), "Lタスク日報一覧｜" + CurrentMajor().Name);
        view.CloseClicked = Close;
        view.DeleteTaskClicked = () => DeleteTask?.Invoke();
        view.SaveClicked = SaveMajor;
        view.AiExpandClicked = () => new ProjectAiChatWindow(project) { Owner = this }.ShowDialog();
        // The AI workspace gets a context snapshot: the rounded progress share of this task, its
        // overview text, and the project and task ids in "D" format, for example 8-4-4-4-12 hex
        // digits with hyphens. Explorer nodes clicked there are sent back through Explorer_Click.
        view.AiWorkspaceRequested = prompt => { var m = CurrentMajor(); new ProjectAiWorkspaceWindow(project, steps, new(Level: "Lタスク", Name: m.Name, Route: project.Name + " › " + m.Name, Responsible: m.Responsible, DueDate: m.DueDate, ProgressPercent: ProjectProgressShare.Round(ProjectProgressShare.OfMajor(project, m)), Overview: m.ProblemSummary, IdLines: new[] { $"ProjectId: {project.ProjectId:D}", $"MajorId: {majorId:D}" }, Selection:ProjectExplorerSelection.Major(majorId),ResponsibleLabel:"責任者"), prompt, node => Explorer_Click(node)).ShowHidingOwner(this); };
        // The view always gets a string back: the answer when the question was sent, SafeMessage
        // when it was not, and a fixed notice if any exception is thrown.
        view.AiSendRequested = async question =>
        {
            try
            {
                var result = await ProjectAiChatComposition.Current.SendAsync(project, question, System.Threading.CancellationToken.None);
                return result.Sent ? result.Answer : result.SafeMessage;
            }
            catch { return "AIを利用できません。入力は残しています。"; }
        };
        // The reader closure calls CurrentMajor each time, so stateUi always sees the current
        // responsible person, participants and creation time.
        stateUi = new(this, view, project, steps, new(majorId), () => { var m = CurrentMajor(); return (m.Responsible, (IReadOnlyList<string>)m.Participants, m.CreatedAt); }, persistMajor, ShowMajor);
        extrasUi = new(this, view, project, steps, new(majorId), persistMajor, ShowMajor);
        // The session is attached after the UI pieces, using the task name as it is when the
        // window opens.
        this.Session = TaskSessionGuard.Attach(this, view, project, majorId, "Lタスク", CurrentMajor().Name);
        this.Closed += (_, _) => TaskSeenMarks.Mark(project, steps, new(majorId));
        // GuardClose decides whether closing may go ahead, with SaveMajor as its save action.
        this.Closing += (_, e) => view.GuardClose(this, e, SaveMajor);
        ShowMajor();
    }

    /// <summary>子タスクの削除処理：開いた側が結び付ける。</summary>
    public Func<ProjectTaskRef, Window, Task> DeleteChildTask { get; set; }

    /// <summary>
    /// Rebuilds every field from a fresh read of the task and ends with MarkFieldsSaved, so the
    /// values just shown become the baseline for unsaved-change checks.
    /// </summary>
    private void ShowMajor()
    {
        var major = CurrentMajor();
        Title = major.Name + "｜Lタスク";
        view.NameInput.Text = major.Name;
        view.ResponsibleInput.Text = major.Responsible;
        view.ParticipantsInput.Text = string.Join("、", major.Participants);
        view.DueInput.Text = major.DueDate;
        view.PlannedStartInput.Text = major.PlannedStart;
        // The notice appears only when at least one middle task lies outside this task's planned
        // start-to-due range.
        view.PeriodNotice.Text = major.Middles.Any(m => PlannedPeriod.MiddleOutside(major, m)) ? "期間外作業あり：L の予定（" + PlannedPeriod.RangeText(major.PlannedStart, major.DueDate) + "）の外の M があります。" : "";
        // ToDictionary throws if SharesOf returns duplicate ids, and the lookup below needs an
        // entry for every middle task that is not deleted; deleted ones skip the lookup.
        var shares = ProjectProgressShare.SharesOf(major.Middles).ToDictionary(x => x.Id);
        view.CanEditShare = CanEditMiddleShare(major);
        // Importance falls back from middle to top-level task to project when blank. The start
        // note uses this task's timeline entry, or null if it has none. OrderBy on Deleted puts
        // deleted children last and keeps their order otherwise. The final flag turns true once
        // the count, which includes deleted middles, reaches MiddleLimit.
        view.Show("Lタスク", project.Name,HierarchyScreenData.ProjectInfo(project),
          new("Lt", "Lマスタ名", major.Name,
            major.Responsible, major.Participants, "L終了期日", major.DueDate, string.IsNullOrWhiteSpace(major.Importance) ? project.Importance : major.Importance, 0,
            major.PlannedStart, PlannedPeriod.EmptyStartNote(ProjectStatusTimeline.Build(project, steps, DateOnly.FromDateTime(DateTime.Today)).SingleOrDefault(x => x.MajorId == majorId)?.Start, major.Middles.Any(m => PlannedPeriod.MiddleOutside(major, m)), "M"),
            major.Middles.Any(m => PlannedPeriod.MiddleOutside(major, m)) ? "期間外作業あり" : ""),
          major.ProblemSummary, "Lタスク概要（手入力）",
          "Mタスク一覧", "＋ Mタスク新規登録",
          major.Middles.OrderBy(m => m.Deleted).Select(x => HierarchyChildItem.WithState(x.MiddleId, x.Deleted ? "（削除済み）" + x.Name : x.Name, x.Deleted ? "" : ProjectProgressShare.Label(shares[x.MiddleId]), x.State, ProjectHierarchyCompatibility.HasForcedDescendant(project, steps,new ProjectTaskRef(majorId, x.MiddleId))).WithCard(project, "M", x.Name, x.Responsible, x.Participants.Count, x.DueDate, string.IsNullOrWhiteSpace(x.Importance) ? (string.IsNullOrWhiteSpace(major.Importance) ? project.Importance : major.Importance) : x.Importance, x.Priority, x.State, x.CreatedAt) with { PeriodNote = PlannedPeriod.MiddleOutside(major, x) ? "期間外" : (x.SmallTasks.Any(s => PlannedPeriod.SmallOutside(x, s)) ? "期間外作業あり" : ""), Deleted = x.Deleted }).ToList(),
          "Lタスク", HierarchyScreenData.Files(project, majorId),
          major.Middles.Count >= ProjectHierarchyCompatibility.MiddleLimit);
        ProjectExplorerBuilder.Render(view.ExplorerPanel, project, steps, ProjectExplorerSelection.Major(majorId), Explorer_Click, "SCR-009");
        stateUi?.Show();
        extrasUi?.Show();
        // The guide points at the report button only when no daily report exists for today.
        if (!ProjectHierarchyCompatibility.HasDailyReportToday(project, steps, new (majorId)))
            NextHereGuide.Mark(view.ReportInputButton, "Lタスク", "日報入力");
        // The deleted prefix goes on after the normal title, giving for example "（削除済み）Name｜Lタスク".
        if (major.Deleted) { Title = "（削除済み）" + Title; view.ShowDeleted(); }
        view.MarkFieldsSaved();
    }

    private async void SaveMajor()
    {
        // The close-after-save request is taken before validation, so a failed save returns
        // without closing.
        bool closeAfter = view.TakeCloseAfterSave();
        // Participants split on the ideographic comma or a plain comma, trimmed, with empty
        // entries dropped; "a、 b,,c" becomes a, b, c.
        var participants = view.ParticipantsInput.Text.Split(new[] {'、', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A validation failure shows its error and returns, leaving the inputs as typed.
        if (!ProjectHierarchyCompatibility.TryUpdateMajor(project, steps, majorId, view.NameInput.Text, view.ResponsibleInput.Text, participants, view.OverviewInput.Text, view.DueInput.Text, out var error, Person(), view.PlannedStartInput.Text)) { MessageBox.Show(this, error, "Lタスク", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (persistMajor != null && !await persistMajor()) { MessageBox.Show(this, "保存できませんでした。入力は残しています。", "Lタスク", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The screen is redrawn, and the window closed if that was requested, only after both
        // update and persist have succeeded.
        ShowMajor();
        if (closeAfter)
            Close();
    }

    private async void DailyReportSubmitted(string subject)
    {
        // If recording the report fails, the method returns without a message.
        if (!ProjectHierarchyCompatibility.TryRecordDailyReport(project, steps, new ProjectTaskRef(majorId), subject, Person(), out _)) return;
        if (persistMajor != null && !await persistMajor()) { MessageBox.Show(this, "日報は保存しました。Lタスクへの記録は保存できませんでした。", "Lタスク", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        ShowMajor();
    }
    /// <summary>
    /// Uses stateUi's current person, then MainWindow.CurrentPerson, then an empty string, trimmed.
    /// </summary>
    private string Person() { var v = stateUi?.CurrentPerson() ?? MainWindow.CurrentPerson ?? ""; return v.Trim(); }
    /// <summary>このLタスクの下のMタスクの持ち分を直してよいのは、責任者か基本情報の作成者だけ。</summary>
    private bool CanEditMiddleShare(ProjectMajorEntry major)
    {
        // With no person set, editing is refused; otherwise the trimmed responsible name must
        // match exactly by ordinal compare, or the person must be the project creator.
        var person = Person();
        if (person.Length == 0) return false;
        return string.Equals((major.Responsible ?? "").Trim(), person, StringComparison.Ordinal) || ProgressBoard.Views.Hierarchy.TaskStateUi.IsProjectCreator(project, person);
    }

    private async void EditMiddleShare(Guid middleId)
    {
        // Prompts and notices go through stateUi, so nothing is done before it exists.
        if (stateUi == null) return;
        var major = CurrentMajor();
        var middle = major.Middles.SingleOrDefault(x => x.MiddleId == middleId);
        if (middle == null) return;
        if (!CanEditMiddleShare(major))
        {
            stateUi.Notify("持ち分", "Mタスクの持ち分を直せるのは、このLタスクの責任者と基本情報の作成者だけです。");
            return;
        }
        // Single throws unless exactly one share carries this id.
        var current = ProjectProgressShare.SharesOf(major.Middles).Single(x => x.Id == middleId);
        var input = stateUi.AskText("持ち分", $"「{middle.Name}」の持ち分（％）を入れてください。いまは {ProjectProgressShare.Label(current)}。\n空にすると自動（残りを等分）に戻ります。手で決めた持ち分の合計は{ProjectProgressShare.ManualTotalLimit}％までです。");
        // A null input means the prompt was cancelled.
        if (input == null) return;
        // Parsing is tried first and setting the share second, and the error shown comes from
        // whichever step failed.
        if (!ProjectProgressShare.TryParseInput(input, out var percent, out var error) || !ProjectHierarchyCompatibility.TrySetMiddleShare(project, steps, majorId, middleId, percent, out error, Person()))
        { stateUi.Notify("持ち分", error); return; }
        // On a persist failure the user is told, but the screen is still redrawn.
        if (persistMajor != null && !await persistMajor()) { stateUi.Notify("持ち分", "保存できませんでした。画面を開き直して、もう一度お試しください。"); }
        ShowMajor();
    }

    private void ShowMembers()
    {
        var major = CurrentMajor();
        var text = major.Participants.Count == 0 ? "メンバーはまだいません。" : string.Join("\n", major.Participants);
        MessageBox.Show(this, text + "\n\n直すときは「Lマスタ名」の名前を押してください。", "メンバー", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void NotReady(string name) => MessageBox.Show(this, name + "は準備中です。", "Lタスク", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// When the opener supplies openExplorerNode, every click goes to it. Otherwise project,
    /// top-level task and documents nodes close this window, middle or small task nodes open their
    /// middle task if it has an id, and other kinds do nothing.
    /// </summary>
    private void Explorer_Click(ProjectExplorerNode node)
    { if(openExplorerNode!=null){openExplorerNode(node);return;}if(node.Kind==ProjectExplorerNodeKind.Project||node.Kind==ProjectExplorerNodeKind.Major||node.Kind==ProjectExplorerNodeKind.Documents)Close();else if(node.Kind==ProjectExplorerNodeKind.Middle||node.Kind==ProjectExplorerNodeKind.SmallTask)if(node.MiddleId!=Guid.Empty)OpenMiddle(node.MiddleId);}
    private void OpenMiddle(Guid id) => OpenMiddle(id, this);
    private void OpenMiddle(Guid id, Window owner)
    {
        // Single throws if the id is not among this task's middle tasks.
        var middle = CurrentMajor().Middles.Single(x => x.MiddleId == id);
        MiddleWorkspaceWindow child = null;
        var activeMajor = CurrentMajor();
        var activeMiddle = middle;
        // Fixes this task's majorId, so the child only needs to pass its own middle id when adding
        // a small task.
        var subtaskOwner = new Func<Guid, Task<bool>>(async middleId => await addSmallTask(majorId, middleId));
        var openProjectSchedule = openSchedule;
        var openProjectNode = openExplorerNode;
        var persistProjectMajor = persistMajor;
        var persistProjectOutsource = persistOutsource;
        var notebook = notebookAction;
        child = new MiddleWorkspaceWindow(project, steps, activeMajor, activeMiddle, subtaskOwner, openProjectSchedule, openProjectNode,
                persistProjectMajor, null, null, null, persistProjectOutsource, notebook) { Owner = owner };
        // Delete actions are passed on only when the opener set DeleteChildTask; the child's own
        // delete targets the pair (majorId, id) and hands over the child window.
        if (DeleteChildTask is { } deleteChild)
        {
            child.DeleteTask = () => deleteChild(new ProjectTaskRef(majorId,id), child);
            child.DeleteChildTask = deleteChild;
        }
        WindowStack.ShowDialogHidingOwner(child, owner);
        // The redraw runs once the child window call returns, so changes made in the child appear
        // here.
        ShowMajor();
    }
    private ProjectMajorEntry CurrentMajor() => ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.MajorId == majorId);
}
