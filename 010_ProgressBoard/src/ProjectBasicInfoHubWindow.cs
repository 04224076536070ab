/*
 * Shows one project's basic information and its L-task list in a HierarchyWorkspaceView, and hands
 * every user action to callbacks supplied by the caller. The registered flag gates most actions.
 * Before registration, chosen files are only held in pendingFiles, and Register saves them through
 * DocumentFiles.Add once register() succeeds. ShowProject rebuilds the whole view from project and
 * steps, then refreshes the board, chat and state helper UIs. It runs after each action and
 * whenever another window raises ProjectChangeNotice for the same project.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ProgressBoard;
using ProgressBoard.Controls;

namespace ProgressBoard;

/// <summary>プロジェクトの基本情報とLタスク一覧を同じ場所に置く画面。改善ボタンも並べます。</summary>
public sealed class ProjectBasicInfoHubWindow : Window, IProjectOwnedWindow
{
    /// <summary>
    /// The single project this window shows; the caller's callbacks and TrySetMajorShare change it
    /// in place, so every refresh rereads it.
    /// </summary>
    private readonly ProjectData project;
    private readonly ProgressStepSettings steps;
    private readonly string dataFolder;
    /// <summary>
    /// Awaited by Register; only a true result flips the window into the registered state.
    /// </summary>
    private readonly Func<System.Threading.Tasks.Task<bool>> register;
    private readonly Func<System.Threading.Tasks.Task<bool>> editBasicInfo;
    private readonly Func<System.Threading.Tasks.Task<bool>> addMajor;
    private readonly Action<Guid> openMajor;
    private readonly Action openDocuments;
    private readonly Action<ProjectExplorerNode>? openExplorerNode;
    /// <summary>
    /// Optional save; when null, or while the project is unregistered, the save lambdas given to
    /// the helper UIs report success without saving anything.
    /// </summary>
    private readonly Func<System.Threading.Tasks.Task<bool>>? persist;
    /// <summary>
    /// Full paths chosen before registration, kept unique case-insensitively; Register clears the
    /// list after handing it to DocumentFiles.Add.
    /// </summary>
    private readonly List<string> pendingFiles = new();
    /// <summary>
    /// Built as a field initializer, so the view already exists when the constructor body wires its
    /// callbacks and places it in the shell.
    /// </summary>
    private readonly ProgressBoard.Views.Hierarchy.HierarchyWorkspaceView view = new(
            ProgressBoard.Views.Hierarchy.HierarchyLevel.ProjectHub,
            new ProgressBoard.Views.Hierarchy.HierarchyControlIds(
                "S008H-EDIT-LINK", "", "S008H-EXPLORER-TOGGLE", "", "", "", "", "", "",
                "S008H-MAJOR-NEW", "S008H-MAJOR-OPEN", "", "S008H-FILE", "", "",
                "S008H-BACK", "S008H-EDIT", "AI-SCR-008H", "AI-CHAT-SCR-008H-INPUT", "AI-CHAT-SCR-008H-SEND",
                "AI-WORKSPACE-SCR-008H-INPUT", "AI-WORKSPACE-SCR-008H-OPEN",
                "S008H-MEMBER"));
    private readonly ProgressBoard.Views.Hierarchy.ProjectBoardUi boardUi;
    private readonly ProgressBoard.Views.Hierarchy.MemberChatUi chatUi;
    private readonly ProgressBoard.Views.Hierarchy.ProjectStateUi stateUi;
    /// <summary>
    /// Starts from the constructor argument and becomes true only in Register after register()
    /// succeeds; nothing here sets it back to false.
    /// </summary>
    private bool registered;
    /// <summary>
    /// Stops a second Register from starting while the first is still awaiting register().
    /// </summary>
    private bool registering;
    /// <summary>この画面は、受け取ったプロジェクトだけを写します。</summary>
    public Guid OwnedProjectId => project.ProjectId;
    public bool Registered => registered;
    /// <summary>
    /// Only ever set while the project is registered, so edits to an unregistered project never
    /// report a change.
    /// </summary>
    public bool Changed { get; private set; }
    public IReadOnlyList<string> PendingFiles => pendingFiles;

    /// <summary>組み立て済みのワークスペース画面（試走の点検用に露出）。</summary>
    public ProgressBoard.Views.Hierarchy.HierarchyWorkspaceView View => view;
    /// <summary>メッセージを出します（差し替えできます）。</summary>
    public Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> Notify { get; set; } =
        (text, caption, buttons, image) => MessageBox.Show(text, caption, buttons, image);
    /// <summary>いま操作している人。</summary>
    public Func<string> CurrentPerson { get; set; } = () => MainWindow.CurrentPerson ?? "";
    public ProjectBasicInfoHubWindow(ProjectData project, ProgressStepSettings steps, bool registered,
        Func<System.Threading.Tasks.Task<bool>> register,
        Func<System.Threading.Tasks.Task<bool>> editBasicInfo, Func<System.Threading.Tasks.Task<bool>> addMajor,
        Action<Guid> openMajor, Action openDocuments,
        Action<ProjectExplorerNode>? openExplorerNode = null, string? dataFolderOverride = null,
        Func<System.Threading.Tasks.Task<bool>>? persist = null,
        Func<ProjectTaskRef, System.Threading.Tasks.Task<(bool Ok, string Message)>>? restoreTask = null)
    {
        this.persist = persist;
        // Default prompt: a TextInputWindow owned by this window that returns the entered text, or
        // null when the dialog is cancelled.
        AskText = (title, message, initial) =>
        {
            var w = new TextInputWindow(message, initial) { Title = title, Owner = this };
            return w.ShowDialog() == true ? w.Value : null;
        };
        this.project = project ?? throw new ArgumentNullException(nameof(project));
        this.steps = steps ?? throw new ArgumentNullException(nameof(steps));
        this.registered = registered;
        this.register = register ?? throw new ArgumentNullException(nameof(register));
        this.editBasicInfo = editBasicInfo ?? throw new ArgumentNullException(nameof(editBasicInfo));
        this.addMajor = addMajor ?? throw new ArgumentNullException(nameof(addMajor));
        this.openMajor = openMajor ?? throw new ArgumentNullException(nameof(openMajor));
        this.openDocuments = openDocuments ?? throw new ArgumentNullException(nameof(openDocuments));
        this.openExplorerNode = openExplorerNode;
        // Uses the override if given, otherwise the directory of the main data path; falls back to
        // "." when GetDirectoryName returns null.
        dataFolder = dataFolderOverride
                     ?? Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
        Width = 1280;
        Height = 820;
        MinWidth = 1000;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, "NwsWindow");
        var shell = new DockPanel(); var header = new CommonHeaderBar { ScreenId = "SCR-008" };
        DockPanel.SetDock(header, Dock.Top); shell.Children.Add(header); shell.Children.Add(view); Content = shell;
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "プロジェクトの基本情報",
            () => MainWindow.CurrentPerson);
        // Admin status is read again each time the window is activated, so the trash button
        // follows permission changes made while it was inactive.
        Activated += (_, _) => UpdateProjectTrashButton();
        UpdateProjectTrashButton();
        view.ExplorerToggle.Click += (_, _) => view.SetExplorerVisible(false);
        view.ProjectLinkClicked = EditBasicInfo;
        view.SaveClicked = EditBasicInfo;
        view.RegisterClicked = Register; view.MembersClicked = ShowMembers;
        view.CreateChildClicked = AddMajor; view.ChildOpened = OpenMajor; view.ShareClicked = EditMajorShare;
        view.FileRegisterClicked = RegisterFiles;
        view.UrlRegisterClicked = () => NotReady("URL登録");
        // Without registration the reason appears in the AI message area instead of a dialog; the
        // process folder handler below follows the same pattern.
        view.SharedFolderClicked = () =>
        {
            if (!this.registered)
                view.ShowAiMessage("共有フォルダは、プロジェクトを登録してから使えます。");
            else ProgressBoard.Views.Share.SharedFolderWindow.Open(this, this.project, dataFolder);
        };
        view.ProcessFolderClicked = () =>
        {
            if (!this.registered)
                view.ShowAiMessage("工程フォルダは、プロジェクトを登録してから使えます。");
            else ProgressBoard.Views.ProcessFolders.ProcessFolderWindow.Open(this, this.project, this.steps, dataFolder);
        };
        // Checks registration first, then admin rights; after the trash dialog closes the view is
        // rebuilt, because restored tasks or files change what is shown.
        view.ProjectTrashClicked = () =>
        {
            if (!this.registered)
            {
                view.ShowAiMessage("一時保存は、プロジェクトを登録してから使えます。");
                return;
            }
            if (!Permission.IsAdminNow())
            {
                MessageBox.Show(this, "一時保存から戻せるのは管理者だけです。", "一時保存",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            new ProgressBoard.Views.Common.ProjectTrashWindow(dataFolder, this.project, steps: this.steps,
                restoreTask: restoreTask) { Owner = this }.ShowDialog();
            ShowProject();
        };
        // The board, state and chat helpers all get the same save rule: call persist only when
        // registered and persist exists, otherwise complete with true.
        boardUi = new ProgressBoard.Views.Hierarchy.ProjectBoardUi(this, view, this.project, this.steps,
            () => this.registered && this.persist is not null ? this.persist() : System.Threading.Tasks.Task.FromResult(true));
        stateUi = new ProgressBoard.Views.Hierarchy.ProjectStateUi(
            this, view, this.project, this.steps,
            () => this.registered && this.persist is not null ? this.persist() : System.Threading.Tasks.Task.FromResult(true),
            ShowProject) { Changed = () => Changed = Changed || this.registered };
        // 上端の「閉じる」ボタン
        view.CloseClicked = Close;
        chatUi = new ProgressBoard.Views.Hierarchy.MemberChatUi(this, view, this.project, this.steps, null,
            () => ProgressBoard.Views.Hierarchy.MemberChatUi.ProjectPeople(this.project),
            () => this.registered && this.persist is not null ? this.persist() : System.Threading.Tasks.Task.FromResult(true));
        // Returns the text to show. An unregistered project gets a fixed reply without calling the
        // AI. A successful send returns Answer, otherwise SafeMessage, and any exception becomes a
        // fixed message.
        view.AiSendRequested = async question =>
        {
            if (!this.registered) return "AIチャットは、プロジェクトを登録してから使えます。入力は残しています。";
            try
            {
                var result = await ProjectAiChatComposition.Current.SendAsync(
                    this.project, question, System.Threading.CancellationToken.None);
                return result.Sent ? result.Answer : result.SafeMessage;
            }
            catch
            {
                return "AIを利用できません。入力は残しています。";
            }
        };
        view.AiWorkspaceRequested = prompt =>
        {
            if (!this.registered)
            {
                view.ShowAiMessage("AIワークスペースは、プロジェクトを登録してから使えます。");
                return;
            }
            // Passes the project's overall percent, computed for today's date, as the workspace's
            // task info.
            var window = new ProgressBoard.Views.Ai.ProjectAiWorkspaceWindow(this.project, this.steps,
                ProgressBoard.Views.Ai.AiWorkspaceTaskInfo.ForProject(this.project,
                    ProjectMainProgressProjection.Build(this.project, this.steps, DateOnly.FromDateTime(DateTime.Today)).OverallPercent),
                prompt, openExplorerNode);
            window.ShowHidingOwner(this);
        };
        // The first full render happens only after the three helper UIs exist, so their Show calls
        // run on this pass.
        ShowProject();
        // Reacts only to changes for this project raised by another sender; EditBasicInfo raises
        // with this as sender, so its own notice does not trigger a second refresh.
        Action<Guid, object> onChanged = (id, sender) =>
        {
            if (id == this.project.ProjectId && sender != this) ShowProject();
        };
        ProjectChangeNotice.Changed += onChanged;
        // Unsubscribes when the window closes so the static event no longer reaches it.
        Closed += (_, _) => ProjectChangeNotice.Changed -= onChanged;
    }
    /// <summary>一時保存のボタンは、管理者のときだけ押せる。</summary>
    private void UpdateProjectTrashButton()
    {
        // The view may not provide this button, in which case there is nothing to update.
        if (view.ProjectTrashButton is null) return;
        view.ProjectTrashButton.IsEnabled = Permission.IsAdminNow();
        view.ProjectTrashButton.ToolTip = view.ProjectTrashButton.IsEnabled
            ? "削除済みのファイルやタスクを管理者が戻します。"
            : "戻せるのは管理者だけです。";
    }
    private void ShowProject()
    {
        // An unregistered project gets a title suffix saying it is not registered yet.
        Title = registered ? project.Name + "｜プロジェクトの基本情報" : project.Name + "｜プロジェクトの基本情報（まだ登録していません）";
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
        view.ProjectMemberCount = ProjectMembersView.Names(project).Count;
        var summary = string.IsNullOrWhiteSpace(project.BasicInfo?.Summary)
            ? "概要はまだ入力されていません。［基本情報を編集］から入力してください。"
            : project.BasicInfo!.Summary.Trim();
        // Lタスクごとの持ち分
        var shares = ProjectProgressShare.SharesOf(hierarchy.Majors).ToDictionary(x => x.Id);
        view.CanEditShare = ProgressBoard.Views.Hierarchy.TaskStateUi.IsProjectCreator(
            project, CurrentPerson());
        // Rows list non-deleted majors first (false sorts before true), then follow DisplayOrder.
        // The heading counts only non-deleted majors, while the final flag compares all majors,
        // deleted included, with MajorLimit. A blank major importance falls back to the project's,
        // and PeriodNote is set when any middle task lies outside the major's planned period.
        view.Show(
            "プロジェクトの基本情報", project.Name,
            ProgressBoard.Views.Hierarchy.HierarchyScreenData.ProjectInfo(project), null,
            summary, "プロジェクトの概要",
            $"Lタスク一覧（{hierarchy.Majors.Count(x => !x.Deleted)} / {ProjectHierarchyCompatibility.MajorLimit}）",
            "＋ Lタスク新規登録",
            hierarchy.Majors.OrderBy(x => x.Deleted).ThenBy(x => x.DisplayOrder).Select(x =>
                ProgressBoard.Views.Hierarchy.HierarchyChildItem.WithState(
                        x.MajorId, x.Deleted ? "（削除済み）L　" + x.Name : "L　" + x.Name,
                        x.Deleted ? "" : ProjectProgressShare.Label(shares[x.MajorId]), x.State,
                        ProjectHierarchyCompatibility.HasForcedDescendant(project, steps,
                            new ProjectTaskRef(x.MajorId)))
                    .WithCard(project, "L", x.Name, x.Responsible,
                        x.Participants.Count, x.DueDate,
                        string.IsNullOrWhiteSpace(x.Importance) ? project.Importance : x.Importance, 0,
                        x.State, x.CreatedAt) with
                    {
                        PeriodNote = x.Middles.Any(m => PlannedPeriod.MiddleOutside(x, m))
                            ? "期間外作業あり" : "",
                        Deleted = x.Deleted,
                    }).ToList(),
            "Project", FileNames(), hierarchy.Majors.Count >= ProjectHierarchyCompatibility.MajorLimit);
        view.RegisterButton.Visibility = registered ? Visibility.Collapsed : Visibility.Visible;
        view.ShowAiMessage(registered
            ? "AI：現在地 プロジェクトの基本情報｜" + project.Name + "。この場所の表示内容と許可済み資料を前提に回答します。"
            : "AI：現在地 プロジェクトの基本情報｜" + project.Name + "（まだ登録していません）。登録すると相談できます。");
        // Redraws the explorer with the project node selected and routes clicks to Explorer_Click.
        ProjectExplorerBuilder.Render(view.ExplorerPanel, project, steps,
            ProjectExplorerSelection.Project(project.ProjectId), Explorer_Click, "SCR-008");
        boardUi?.Show();
        chatUi?.Show();
        stateUi?.Show();
        // Runs after stateUi.Show so that it hides the complete and force buttons last for an
        // unregistered project.
        if (!registered) { view.CompleteButton.Visibility = view.ForceButton.Visibility = Visibility.Collapsed; }
    }
    /// <summary>資料欄に出すファイル名の一覧。</summary>
    private IReadOnlyList<string> FileNames()
    {
        // Registered documents come first, then pending files; a pending "C:\docs\plan.pdf"
        // appears as "plan.pdf（登録するときに保存）".
        var names = new List<string>();
        // このプロジェクトのフォルダにある、登録済みの資料
        if (registered && project.ProjectId != Guid.Empty)
        {
            // Only for a registered project with a real Id; a failure of the listed kinds leaves
            // just the pending names.
            try { names.AddRange(DocumentFiles.List(dataFolder, project).Select(x => x.Name)); }
            // 資料フォルダを読めなくても画面は開く——資料一覧は空のまま。
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException)
            { }
        }
        // まだ登録していないプロジェクトが選んだファイル（登録するときに保存する）
        names.AddRange(pendingFiles.Select(x => Path.GetFileName(x) + "（登録するときに保存）"));
        return names;
    }
    /// <summary>プロジェクトを登録し、預かっていたファイルを保存します。</summary>
    private async void Register()
    {
        // 登録済み・登録中のときは、もう一度登録しない。
        if (registered || registering) return;
        // The button stays disabled while register() runs; finally re-enables it on every path.
        registering = true;
        view.RegisterButton.IsEnabled = false;
        try
        {
            if (!await register())
            {
                Notify("登録できませんでした。入力は残しています。", "プロジェクト登録", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Set before the files are saved, so a failed file save does not undo the
            // registration.
            registered = true; Changed = true;
            // 選んでおいたファイルを、プロジェクトのフォルダに保存する
            string addNote = "";
            if (pendingFiles.Count > 0)
            {
                // Example: with 3 pending files and Added = 2, the note reports 1 unsaved file
                // plus Reason; the pending list is cleared either way.
                var added = DocumentFiles.Add(dataFolder, project, pendingFiles);
                addNote = added.Added == pendingFiles.Count ? ""
                    : "\n\nファイルを " + (pendingFiles.Count - added.Added) + " 件保存できませんでした。" + added.Reason;
                pendingFiles.Clear();
            }
            ShowProject();
            Notify("「" + project.Name + "」を登録しました。一覧に出ます。" + addNote,
                "プロジェクト登録", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { registering = false; if (view.RegisterButton is not null) view.RegisterButton.IsEnabled = true; }
    }
    private async void EditBasicInfo()
    {
        // Only a confirmed edit refreshes and notifies the other windows; a cancelled edit changes
        // nothing.
        if (await editBasicInfo())
        {
            Changed |= registered; ShowProject();
            ProjectChangeNotice.Raise(project.ProjectId, this);
        }
    }
    private async void AddMajor()
    {
        // Refreshes only when the callback reports that a major was added.
        if (await addMajor()) { Changed |= registered; ShowProject(); }
    }
    /// <summary>Lタスクの持ち分（%）を直す。
    /// 空欄にすると自動（残りを等分）に戻る。</summary>
    private async void EditMajorShare(Guid majorId)
    {
        // The hierarchy is reread so the share is checked against the current majors; an unknown
        // Id returns silently.
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
        var major = hierarchy.Majors.SingleOrDefault(x => x.MajorId == majorId);
        if (major is null) return;
        if (!ProgressBoard.Views.Hierarchy.TaskStateUi.IsProjectCreator(project, CurrentPerson()))
        {
            Notify("Lタスクの持ち分を直せるのは、基本情報の作成者だけです。", "持ち分",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The prompt shows the current label and uses the manual SharePercent as initial text, or
        // an empty box when the share is automatic.
        var now = ProjectProgressShare.SharesOf(hierarchy.Majors).Single(x => x.Id == majorId);
        var text = AskText("持ち分",
            $"「{major.Name}」の持ち分（％）を入れてください。いまは {ProjectProgressShare.Label(now)}。\n" +
            $"空にすると自動（残りを等分）に戻ります。手で決めた持ち分の合計は{ProjectProgressShare.ManualTotalLimit}％までです。",
            major.SharePercent?.ToString() ?? "");
        if (text is null) return;
        // Both parsing and storing report failure through error, so one warning covers either
        // step.
        if (!ProjectProgressShare.TryParseInput(text, out var percent, out var error)
            || !ProjectHierarchyCompatibility.TrySetMajorShare(project, steps, majorId, percent, out error, CurrentPerson()))
        {
            Notify(error, "持ち分", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Saves only a registered project. A failed save warns the user, and the view is still
        // refreshed from the changed data in memory.
        if (registered)
        {
            Changed = true;
            if (persist is not null && !await persist())
                Notify("保存できませんでした。画面を開き直して、もう一度お試しください。",
                    "持ち分", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        ShowProject();
    }
    private void OpenMajor(Guid majorId)
    {
        // An unregistered project cannot open L-task screens; once registered, the view is rebuilt
        // after the callback returns.
        if (!registered) { Notify("Lタスクの画面は、プロジェクトを登録してから開けます。", "Lタスク", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        openMajor(majorId); ShowProject();
    }
    private void RegisterFiles()
    {
        // Registered projects go straight to the document screen; otherwise the selected files are
        // only held.
        if (registered) { openDocuments(); ShowProject(); return; }
        // まだ登録していないプロジェクトは、選んだファイルを「登録するときに保存する」として預かる。
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "このプロジェクトの資料を選んでください（登録するときに保存します）",
            Filter = "すべてのファイル (*.*)|*.*", Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        // Paths already held, compared ordinally ignoring case, are skipped.
        foreach (var path in dialog.FileNames)
            if (!pendingFiles.Contains(path, StringComparer.OrdinalIgnoreCase)) pendingFiles.Add(path);
        ShowProject();
    }
    /// <summary>資料欄にドロップされたファイルを、登録するときに保存する預かりに足す。
    /// 実体の保存は登録のとき（RegisterFiles と同じ器）。</summary>
    public void AddPendingFiles(IEnumerable<string> files)
    {
        // Uses the same case-insensitive check as RegisterFiles and does not look at the
        // registered flag.
        foreach (var path in files)
            if (!pendingFiles.Contains(path, StringComparer.OrdinalIgnoreCase)) pendingFiles.Add(path);
        ShowProject();
    }
    private void ShowMembers()
    {
        var names = ProjectMembersView.Names(project);
        var text = names.Count == 0 ? "参加メンバーはまだ登録されていません。" : string.Join("\n", names);
        // Answering Yes opens the basic info editor, where members are edited.
        if (Notify(text + "\n\n参加メンバーを直しますか？（基本情報の編集を開きます）",
                "参加メンバー", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            EditBasicInfo();
    }
    /// <summary>エクスプローラーで選んだ項目を開く。</summary>
    private void Explorer_Click(ProjectExplorerNode node)
    {
        // The project node is what this window already shows, so clicking it does nothing.
        if (node.Kind == ProjectExplorerNodeKind.Project) return;
        if (!registered) { Notify("プロジェクトを登録してから開けます。", "プロジェクトの基本情報", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // A supplied open callback takes precedence; without one, only nodes carrying a MajorId
        // open, and other nodes are ignored.
        if (openExplorerNode is not null) { openExplorerNode(node); ShowProject(); return; }
        // 開き先が渡されていないときは、Lタスクを開く
        if (node.MajorId != Guid.Empty) OpenMajor(node.MajorId);
    }
    private void NotReady(string name)
        => Notify(name + "は準備中です。", "プロジェクトの基本情報", MessageBoxButton.OK, MessageBoxImage.Information);
    protected override void OnClosing(CancelEventArgs e)
    {
        // For an unregistered project, any answer other than Yes cancels the close unless
        // SkipCloseConfirmation is set.
        if (!registered && !SkipCloseConfirmation
                        && Notify("このプロジェクトはまだ登録していません。\n閉じると、入力した内容・作ったLタスク・選んだファイルは残りません。閉じますか？",
                "プロジェクトの基本情報", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        { e.Cancel = true; return; }
        base.OnClosing(e);
    }
    /// <summary>true のとき、まだ登録していない画面を閉じても確かめない。</summary>
    public bool SkipCloseConfirmation { get; set; }
    /// <summary>
    /// Takes title, message and initial text; returns the entered text, or null when cancelled. The
    /// constructor assigns the default.
    /// </summary>
    public Func<string, string, string, string?> AskText { get; set; }
}
