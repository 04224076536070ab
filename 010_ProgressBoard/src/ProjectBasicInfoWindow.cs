/*
 * Shows one project's basic information, its L tasks, a status timeline, chat, files and AI panels
 * in a HierarchyWorkspaceView. The window builds that view in code and points every view callback
 * at delegates that the caller passes in, so edits happen outside the window and the window only
 * redraws afterwards. ShowProject rebuilds every panel from the project data each time it runs,
 * and every action that may have changed data calls it again. A successful edit sets the changed
 * flag, which OnClosing reports through DialogResult when the window was opened modally.
 * ProjectChangeNotice is a static event that lets windows showing the same project tell each other
 * to redraw.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using ProgressBoard.Views.Ai;
using ProgressBoard.Views.Calendar;
using ProgressBoard.Views.Common;
using ProgressBoard.Views.Hierarchy;
using ProgressBoard.Views.Project;
using ProgressBoard.Views.Share;
using JalvoVo;

namespace ProgressBoard;

public partial class ProjectBasicInfoWindow : Window, IProjectOwnedWindow
{
    /// <summary>
    /// When true, the timeline shows every M task. When false, it shows only the M tasks where the
    /// current person is responsible or a participant. The starting value comes from IsCreator, and
    /// the filter button flips it.
    /// </summary>
    private bool showAll;

    private readonly ProjectData project;
    private readonly ProgressStepSettings steps;
    /// <summary>
    /// These caller-supplied operations do the real editing. The window awaits them and redraws
    /// only when they return true.
    /// </summary>
    private readonly Func<Task<bool>> editBasicInfo;
    private readonly Action<ProjectWorkspaceRoute> openWorkspace;
    private readonly Action<Guid> openMajor;
    private readonly Func<Task<bool>> addMajor;
    /// <summary>
    /// This one may be null, unlike the checked delegates. Explorer_Click then falls back to
    /// opening majors and documents itself.
    /// </summary>
    private readonly Action<ProjectExplorerNode> openExplorerNode;
    private readonly Action<string> openCalendar;
    private readonly Action openNotebookLm;

    private readonly HierarchyWorkspaceView view;
    private readonly ProjectBoardUi boardUi;
    private readonly MemberChatUi chatUi;
    /// <summary>
    /// This may be null. EditMajorShare then skips saving, and ProjectBoardUi and MemberChatUi
    /// receive the null as well.
    /// </summary>
    private readonly Func<Task<bool>> persist;

    /// <summary>
    /// This is set only after an edit succeeds, and OnClosing reads it to report the change to the
    /// opener.
    /// </summary>
    private bool changed;

    private IReadOnlyList<HierarchyMajorStatus> currentStatus = Array.Empty<HierarchyMajorStatus>();

    public Guid OwnedProjectId => project.ProjectId;

    /// <summary>
    /// openExplorerNode, openMiddle, openProjectSchedule, persist and restoreTask may be null.
    /// Every other argument throws ArgumentNullException when null. InitializeComponent must run
    /// first because WorkspaceHost comes from the markup.
    /// </summary>
    public ProjectBasicInfoWindow(ProjectData project, ProgressStepSettings steps, Func<Task<bool>> editBasicInfo, Action<ProjectWorkspaceRoute> openWorkspace, Action openNotebookLm, Action<Guid> openMajor, Func<Task<bool>> addMajor, Action<ProjectExplorerNode> openExplorerNode, Action<string> openCalendar, Action<Guid, Guid>? openMiddle = null, Action? openProjectSchedule = null, Func<Task<bool>>? persist = null, Func<ProjectTaskRef, Task<(bool Ok, string Message)>>? restoreTask = null)
    {
        InitializeComponent();
        this.project = project ?? throw new ArgumentNullException(nameof(project));
        this.steps = steps ?? throw new ArgumentNullException(nameof(steps));
        this.editBasicInfo = editBasicInfo ?? throw new ArgumentNullException(nameof(editBasicInfo));
        this.openWorkspace = openWorkspace ?? throw new ArgumentNullException(nameof(openWorkspace));
        this.openNotebookLm = openNotebookLm ?? throw new ArgumentNullException(nameof(openNotebookLm));
        this.openMajor = openMajor ?? throw new ArgumentNullException(nameof(openMajor));
        this.addMajor = addMajor ?? throw new ArgumentNullException(nameof(addMajor));
        this.openExplorerNode = openExplorerNode;
        this.openCalendar = openCalendar ?? throw new ArgumentNullException(nameof(openCalendar));
        this.persist = persist;
        // 基本情報の見える場所は、プロジェクト全体と同じ工程表の置き場にする。
        view = new HierarchyWorkspaceView(
            HierarchyLevel.Project,
            new HierarchyControlIds(
                "S008V-EDIT-LINK",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "S008V-MAJOR-NEW|S007-MAJOR",
                "S008V-MAJOR-OPEN",
                "",
                "S008V-DOC|CTRL-SCR-007-006",
                "S008V-SCHEDULE|S007-SCHEDULE",
                "",
                "S008V-BACK|CTRL-SCR-007-014",
                "S008V-EDIT|CTRL-SCR-007-002,S007-BASIC",
                "AI-SCR-007|AI-SCR-008V",
                "AI-CHAT-SCR-007-INPUT|AI-CHAT-SCR-008V-INPUT",
                "AI-CHAT-SCR-007-SEND|AI-CHAT-SCR-008V-SEND",
                "AI-WORKSPACE-SCR-008V-INPUT,AI-WORKSPACE-SCR-007-INPUT,AI-CHAT-SCR-007-INPUT",
                "AI-WORKSPACE-SCR-008V-OPEN|AI-WORKSPACE-SCR-007-OPEN",
                "S008V-MEMBER|S007-MEMBER"));
        WorkspaceHost.Content = view;
        // Admin rights are checked again each time the window is activated, so the trash button
        // follows the current permission. The click handler checks once more before opening.
        void UpdateTrashButton()
        {
            if (view.ProjectTrashButton == null) return;
            view.ProjectTrashButton.IsEnabled = Permission.IsAdminNow(null);
            view.ProjectTrashButton.ToolTip = view.ProjectTrashButton.IsEnabled ? "削除済みのファイルやタスクを管理者が戻します。" : "戻せるのは管理者だけです。";
        }
        Activated += (_, _) => UpdateTrashButton();
        UpdateTrashButton();
        view.ExplorerToggle.Content = "‹ 一覧をしまう";
        view.ExplorerToggle.Click += (_, _) => view.SetExplorerVisible(false);
        // 中を知っている人は全部、そうでない人は自分の担当についた行だけ。
        showAll = IsCreator();
        // Flipping the filter needs a full redraw, because ShowProject also rewrites the button
        // text and the empty-list message.
        view.StatusFilterButton.Click += (_, _) => { showAll = !showAll; ShowProject(); };
        // The print window gets the unfiltered status from AllStatusForPrint, whatever showAll is.
        // Its history folder sits beside the data file, or under "." when the data path has no
        // directory.
        view.StatusPrintButton.Click += (_, _) => new ProjectTimelinePrintWindow(project.Name, AllStatusForPrint(), DateTime.Today,
            ProjectScopeTimelineWindow.SmallsOf(project, steps), project.Customer, TimelinePrintHistory.FolderFor(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".", project.ProjectId)) { Owner = this }.ShowDialog();
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "プロジェクトの基本情報", () => MainWindow.CurrentPerson);
        view.ProjectLinkClicked = EditBasicInfo;
        view.SaveClicked = EditBasicInfo;
        view.MembersClicked = ShowMembers;
        view.CreateChildClicked = AddMajor;
        // The caller's action may change the project, so the window redraws after it returns.
        view.ChildOpened = majorId => { openMajor(majorId); ShowProject(); };
        view.ShareClicked = EditMajorShare;
        // Notices about other projects are ignored, and so are notices this window raised itself.
        // EditBasicInfo raises with this window as sender after it has already redrawn.
        Action<Guid, object?> onChanged = (id, sender) =>
        {
            if (id != this.project.ProjectId || ReferenceEquals(sender, this)) return;
            ShowProject();
        };
        ProjectChangeNotice.Changed += onChanged;
        // The event is static, so the handler is removed on close. Otherwise the closed window
        // would stay referenced and keep redrawing.
        Closed += (_, _) => ProjectChangeNotice.Changed -= onChanged;
        view.MiddleOpened = (majorId, middleId) =>
        {
            // Without a middle-level opener, the whole major is opened instead.
            if (openMiddle != null) openMiddle(majorId, middleId);
            else openMajor(majorId);
            ShowProject();
        };
        // This runs the same unfiltered print dialog as the print button.
        view.ScheduleClicked = () => new ProjectTimelinePrintWindow(project.Name, AllStatusForPrint(), DateTime.Today,
            ProjectScopeTimelineWindow.SmallsOf(project, steps), project.Customer, TimelinePrintHistory.FolderFor(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".", project.ProjectId)) { Owner = this }.ShowDialog();
        // Both helpers are created after the view callbacks are set. ShowProject calls them with
        // ?. and asks each to show itself on every redraw.
        boardUi = new ProjectBoardUi(this, view, project, steps, persist);
        chatUi = new MemberChatUi(this, view, project, steps, null, () => MemberChatUi.ProjectPeople(project), persist);
        view.UrlRegisterClicked = () => NotReady("URL登録");
        view.SharedFolderClicked = () =>
        {
            // A project whose ID is Guid.Empty is not registered yet, so the shared folder is
            // refused and nothing opens.
            if (project.ProjectId == Guid.Empty)
            { MessageBox.Show("共有フォルダは、プロジェクトを登録してから使えます。", "共有フォルダ", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            SharedFolderWindow.Open(this, project, Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".");
        };
        view.ProjectTrashClicked = () =>
        {
            if (!Permission.IsAdminNow()) { MessageBox.Show(this, "一時保存から戻せるのは管理者だけです。", "一時保存", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // A restore may bring back tasks or files, so the window redraws after the trash
            // dialog closes.
            new ProjectTrashWindow(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".", project, steps: steps, restoreTask: restoreTask) { Owner = this }.ShowDialog();
            ShowProject();
        };
        view.FileRegisterClicked = () =>
        {
            // As with the shared folder, documents need a registered project ID.
            if (project.ProjectId == Guid.Empty) { MessageBox.Show("資料は、プロジェクトを登録してから登録できます。", "資料", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            openWorkspace(ProjectWorkspaceNavigation.ForCover(project.ProjectId, ProjectCoverAction.Documents));
            ShowProject();
        };
        view.CloseClicked = Close;
        // The overall percent is computed for today when the workspace opens. Explorer_Click is
        // passed on, so explorer clicks there are routed the same way as here.
        view.AiWorkspaceRequested = prompt => new ProjectAiWorkspaceWindow(
            project,
            steps,
            AiWorkspaceTaskInfo.ForProject(project, ProjectMainProgressProjection.Build(project, steps, DateOnly.FromDateTime(DateTime.Today)).OverallPercent),
            prompt,
            Explorer_Click).ShowHidingOwner(this);
        // The returned string is shown as the reply. A sent request gives the answer and a refused
        // one gives SafeMessage. Cancellation, timeout and any other exception each map to a fixed
        // message saying the input is kept. CancellationToken.None means this window never cancels
        // the request itself.
        view.AiSendRequested = async question =>
        {
            try
            {
                var result = await ProjectAiChatComposition.Current.SendAsync(
                    project,
                    question,
                    System.Threading.CancellationToken.None);
                return result.Sent ? result.Answer : result.SafeMessage;
            }
            catch (OperationCanceledException)
            {
                return "AI送信を取り消しました。入力は残しています。";
            }
            catch (TimeoutException)
            {
                return "AI応答が時間切れです。入力は残しています。";
            }
            catch
            {
                return "AIを利用できません。入力は残しています。";
            }
        };
        var notebookLm = new Button
        {
            Content = "NotebookLM",
            Padding = new Thickness(8, 3, 8, 3)
        };
        AutomationProperties.SetAutomationId(notebookLm, "PM-NLM-PROJECT");
        // Setting the style by resource reference makes the button follow later changes to that
        // resource.
        notebookLm.SetResourceReference(StyleProperty, "NwsButton");
        notebookLm.Click += (_, _) => openNotebookLm();
        view.AiBox.AddHeaderButton(notebookLm);
        // First render. Every handler above redraws through the same method.
        ShowProject();
    }

    /// <summary>
    /// Builds everything again from the project and steps. Today's date drives both the progress
    /// and the timeline, so a window left open redraws with the new day's figures.
    /// </summary>
    private void ShowProject()
    {
        Title = project.Name + "｜プロジェクトの基本情報";
        boardUi?.Show();
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
        view.ProjectMemberCount = ProjectMembersView.Names(project).Count;
        var overall = ProjectMainProgressProjection.Build(project, steps, DateOnly.FromDateTime(DateTime.Today)).OverallPercent;
        // Share labels keyed by major ID, so both the timeline and the L task cards can look them
        // up.
        var shares = ProjectProgressShare.SharesOf(hierarchy.Majors).ToDictionary(x => x.Id, ProjectProgressShare.Label);
        // 登録した人だけが変える。
        var canEditShare = IsCreator();
        view.CanEditShare = canEditShare;
        view.StatusTimeline.MajorShareText = id => shares.TryGetValue(id, out var share) ? share : "";
        // Non-creators get no click handler, so share labels are read-only for them.
        // EditMajorShare still checks permission again by itself.
        view.StatusTimeline.MajorShareClicked = canEditShare ? EditMajorShare : null;
        // The key carries the project ID, so timeline view state is kept apart for each project.
        view.StatusTimeline.ViewStateKey = $"ProjectStatusTimeline:{project.ProjectId}";
        // 概要がまだ空のときは、空白ではなく、なぜ空かを書く。
        var summary = string.IsNullOrWhiteSpace(project.BasicInfo?.Summary)
                ? "概要はまだ入力されていません。［基本情報を編集］から入力してください。"
                : project.BasicInfo.Summary.Trim();
        // Deleted majors sort after live ones (false before true) and then by DisplayOrder. The
        // header counts only live majors, but the last argument compares all majors, deleted ones
        // included. For example, 3 live and 1 deleted major show "3 /" in the header while 4 is
        // compared with MajorLimit.
        view.Show("プロジェクトの基本情報", project.Name,
            HierarchyScreenData.ProjectInfo(project),
            null,
            summary,
            "プロジェクトの概要",
            $"Lタスク一覧（{hierarchy.Majors.Count(x => !x.Deleted)} / {ProjectHierarchyCompatibility.MajorLimit}）",
            "＋ Lタスク新規登録",
            hierarchy.Majors.OrderBy(x => x.Deleted).ThenBy(x => x.DisplayOrder).Select(x =>
                    HierarchyChildItem.WithState(
                        x.MajorId,
                        x.Deleted ? "（削除済み）L　" + x.Name : "L　" + x.Name,
                        x is { Deleted: false } && shares.TryGetValue(x.MajorId, out var share) ? share : "",
                        x.State,
                        ProjectHierarchyCompatibility.HasForcedDescendant(project, steps, new ProjectTaskRef(x.MajorId, Guid.Empty, Guid.Empty)))
                        .WithCard(
                            project,
                            "L",
                            x.Name,
                            x.Responsible,
                            x.Participants.Count,
                            x.DueDate,
                            string.IsNullOrWhiteSpace(x.Importance) ? project.Importance : x.Importance,
                            0,
                            x.State,
                            x.CreatedAt)
                        with
                        {
                            // The note appears when at least one middle lies outside its major's
                            // planned period.
                            PeriodNote = x.Middles.Any(m => PlannedPeriod.MiddleOutside(x, m)) ? "期間外作業あり" : "",
                            Deleted = x.Deleted,
                        }).ToList(),
            "Project", HierarchyScreenData.Files(project), hierarchy.Majors.Count >= ProjectHierarchyCompatibility.MajorLimit);
        view.StatusProgressBar.Value = overall;
        view.StatusProgressText.Text = $"全体 {overall}%";
        var status = ProjectStatusTimeline.Build(project, steps, DateOnly.FromDateTime(DateTime.Today));
        // Names match after trimming, with ordinal, case-sensitive comparison against the
        // responsible person or any participant. An empty current person matches nothing. For
        // example, " A " matches a middle whose participant is "A" but not one whose participant
        // is "a".
        if (!showAll)
        {
            var me = (MainWindow.CurrentPerson ?? "").Trim();
            var mine = hierarchy.Majors.SelectMany(x => x.Middles).Where(m =>
                me.Length > 0 && (string.Equals(m.Responsible.Trim(), me, StringComparison.Ordinal)
                    || m.Participants.Any(p => string.Equals(p.Trim(), me, StringComparison.Ordinal)))).Select(m => m.MiddleId).ToHashSet();
            // Majors are kept even when all their middles are filtered out. Only each major's
            // middle list shrinks.
            status = status.Select(l => l with { Middles = l.Middles.Where(m => mine.Contains(m.MiddleId)).ToList() }).ToList();
        }
        view.StatusTimeline.NoMiddlesText = showAll ? "Mタスクはまだありません。" : "自分が責任者・参加者のMタスクはありません（「全部表示にする」で全部見られます）。";
        view.StatusFilterButton.Content = showAll ? "自分の分だけにする" : "全部表示にする";
        view.StatusFilterButton.ToolTip = showAll ? "いまは全部を表示しています" : "いまは自分が責任者・参加者のMタスクだけを表示しています";
        // This keeps the filtered list that was handed to the timeline on the last redraw.
        currentStatus = status;
        // The creator comes first, followed by each major's responsible person. Names are trimmed,
        // blanks dropped and duplicates removed, keeping the first place each name appears.
        var chatPeople = string.Join("、", new[] { project.Creator }.Concat(hierarchy.Majors.Select(x => x.Responsible)).Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).Distinct());
        view.SetProjectChats(chatPeople, string.Join("、", MemberChatUi.ProjectPeople(project)), 0, 0);
        view.StatusTimeline.Show(status, DateTime.Today);
        view.ShowAiMessage("AI：現在地 プロジェクトの基本情報｜" + project.Name + "。この場所の表示内容と許可済み資料を前提に回答します。");
        // The explorer is redrawn with the project node selected, and its clicks go to
        // Explorer_Click.
        ProjectExplorerBuilder.Render(view.ExplorerPanel, project, steps, ProjectExplorerSelection.Project(project.ProjectId), Explorer_Click, "SCR-008");
        chatUi?.Show();
    }

    /// <summary>
    /// This ignores showAll, so printouts always cover every M task.
    /// </summary>
    private IReadOnlyList<HierarchyMajorStatus> AllStatusForPrint() => ProjectStatusTimeline.Build(project, steps, DateOnly.FromDateTime(DateTime.Today));

    /// <summary>Lタスクの持ち分を手で決める／自動に戻す。基礎データの作成者だけです。</summary>
    private async void EditMajorShare(Guid majorId)
    {
        // The hierarchy is read again because the ID comes from the displayed list, which may be
        // out of date. An ID that is no longer there returns silently.
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
        var major = hierarchy.Majors.SingleOrDefault(x => x.MajorId == majorId);
        if (major == null) return;
        var editor = (MainWindow.CurrentPerson ?? "").Trim();
        // This check compares the current person's trimmed name. It differs from IsCreator, which
        // also accepts a matching user ID.
        if (!TaskStateUi.IsProjectCreator(project, editor))
        {
            MessageBox.Show(this, "Lタスクの持ち分を直せるのは、基本情報の作成者だけです。", "持ち分", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var current = ProjectProgressShare.SharesOf(hierarchy.Majors).Single(x => x.Id == majorId);
        var dialog = new TextInputWindow(
            $"「{major.Name}」の持ち分（％）を入れてください。いまは {ProjectProgressShare.Label(current)}。\n空にすると自動（残りを等分）に戻ります。手で決めた持ち分の合計は{ProjectProgressShare.ManualTotalLimit}％までです。",
            major.SharePercent?.ToString() ?? "") { Title = "持ち分", Owner = this };
        if (dialog.ShowDialog() != true) return;
        // The || short-circuits, so message comes from whichever step failed, parsing or setting.
        // An empty input parses to automatic, as the prompt states.
        if (!ProjectProgressShare.TryParseInput(dialog.Value, out var percent, out var message)
            || !ProjectHierarchyCompatibility.TrySetMajorShare(project, steps, majorId, percent, out message, editor))
        {
            MessageBox.Show(this, message, "持ち分", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The flag is set before saving, so a failed save still counts as a change when the window
        // closes. The window redraws whether or not the save worked.
        changed = true;
        if (persist is not null && !await persist())
            MessageBox.Show(this, "保存できませんでした。画面を開き直して、もう一度お試しください。", "持ち分", MessageBoxButton.OK, MessageBoxImage.Warning);
        ShowProject();
    }

    private async void EditBasicInfo()
    {
        // Only a true result sets the flag, redraws and notifies other windows. The redraw comes
        // first so this window already shows the new data.
        if (await editBasicInfo())
        {
            changed = true;
            ShowProject();
            // 同じ案件を見ているほかの窓にも新しい基本情報を見せる。
            ProjectChangeNotice.Raise(project.ProjectId, this);
        }
    }

    private async void AddMajor()
    {
        // Unlike EditBasicInfo, adding a major raises no change notice.
        if (await addMajor())
        {
            changed = true;
            ShowProject();
        }
    }

    private void ShowMembers()
    {
        // 「参加メンバーはどれ？」を、もう一度探し直さずに答える（要件IDEA001-7）。
        var members = ProjectMembersView.Names(project);
        // The names come from ProjectMembersView, the same source as the member count in
        // ShowProject.
        var text = members.Count == 0
            ? "参加メンバーはまだ登録されていません。"
            : string.Join("\n", members);
        // Answering Yes opens the basic-info editor. That method is async void, so ShowMembers
        // returns without waiting for it.
        if (MessageBox.Show(this, text + "\n\n参加メンバーを直しますか？（基本情報の編集を開きます）", "参加メンバー", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            EditBasicInfo();
    }

    private bool IsCreator()
    {
        // A signed-in user ID wins when it is above 0 and matches CreatorUserId. Otherwise the
        // trimmed creator name is compared, ordinal and case-sensitive. An empty current name
        // gives false.
        var userId = App.User?.Id ?? 0;
        if (userId > 0 && project.BasicInfo?.CreatorUserId == userId) return true;
        var me = (MainWindow.CurrentPerson ?? "").Trim();
        return me.Length > 0 && string.Equals((project.Creator ?? "").Trim(), me, StringComparison.Ordinal);
    }
    private void NotReady(string name) => MessageBox.Show(this, name + "は準備中です。", "プロジェクトの基本情報", MessageBoxButton.OK, MessageBoxImage.Information);
    private void Explorer_Click(ProjectExplorerNode node)
    {
        // Category nodes are groupings only, so clicking them does nothing.
        if (node.Kind == ProjectExplorerNodeKind.Category)
            return;
        // A caller-supplied handler takes every node that is not a category.
        if (openExplorerNode is not null)
        {
            openExplorerNode(node);
            ShowProject();
            return;
        }
        // Without that handler, a node with a major ID opens the major. Documents nodes open the
        // documents cover, and other kinds do nothing.
        if (node.MajorId != Guid.Empty) { openMajor(node.MajorId); ShowProject(); return; }
        if (node.Kind == ProjectExplorerNodeKind.Documents)
        {
            openWorkspace(ProjectWorkspaceNavigation.ForCover(project.ProjectId, ProjectCoverAction.Documents));
            ShowProject();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A change is reported only while the thread is modal and no DialogResult is set yet, so a
        // result already chosen is never overwritten.
        if (changed && ComponentDispatcher.IsThreadModal)
        {
            // このウィンドウを開く操作を呼んだ画面を再読み込みするために、変更があったことを知らせる。
            // DialogResult は「モーダルで開かれたとき」だけ設定できます。先頭画面から開かれた場合は、
            // ここで例外にしても画面を閉じられず、その上で保存後の再読み込みも通りません。
            if (!DialogResult.HasValue)
            {
                try { DialogResult = true; }
                catch (InvalidOperationException) { /* 開き方で決まる付随情報であり、閉じることを妨げない */ }
            }
        }
        // Runs in every case, so the Closing event still fires and handlers can cancel.
        base.OnClosing(e);
    }
}

/// <summary>
/// A process-wide notice that windows subscribe to by project ID. Handlers run synchronously inside
/// Raise.
/// </summary>
public static class ProjectChangeNotice
{
    /// <summary>指定した案件の基本情報が変わったときに知らせる。</summary>
    public static event Action<Guid, object?>? Changed;

    public static void Raise(Guid projectId, object? sender = null)
    {
        // An unregistered project (Guid.Empty) raises nothing, so no window refreshes for it.
        if (projectId == Guid.Empty) return;
        Changed?.Invoke(projectId, sender);
    }
}
