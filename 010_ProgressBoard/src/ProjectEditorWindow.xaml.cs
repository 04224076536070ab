/*
 * Drives the window that registers a new project or edits an existing project's basic information.
 * The constructor fills the kind, partner, member, step, template and progress controls from a
 * ProjectData and the setting files under the data folder. Save_Click passes the control values to
 * ApplyChangesForSave, which validates them, writes them into that same ProjectData and then, if
 * one was supplied, awaits the persistAsync callback. Unsaved changes are found by comparing a
 * text fingerprint taken on Loaded with the current one. The window always registers with the
 * relogin watcher, while only existing projects can save per-person drafts tied to this window's
 * session and offer to restore them on load. Existing projects also get an explorer pane and a
 * card for reordering L tasks, and the in-window AI chat is cancelled when the window closes.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static ProgressBoard.Application.ReloginWatch;
using ProgressBoard.Controls;

namespace ProgressBoard
{
    /// <summary>
    /// プロジェクトの登録・編集画面。
    /// </summary>
    public partial class ProjectEditorWindow : Window, IDraftable, Application.Kaishitsu.KaishitsuWindowChrome.IDirtyScreen
    {
        /// <summary>変更と誤閉じの確認を出す表示中の編集</summary>
        public bool HasUnsavedChanges
        {
            // The getter is false once a relogin close has started or the project was deleted, so
            // neither path asks about discarding. Otherwise the result is true only while no save
            // has succeeded and the current fingerprint differs from the one taken on Loaded.
            get { return !reloginClosing && !projectDeleted && RequiresDiscardConfirmation(initialFormFingerprint, FormFingerprint(), saveSucceeded); }
        }

        /// <summary>
        /// Tags the drafts this window writes, and OfferDraft restores only drafts carrying this
        /// level, so drafts written at other levels for the same project are never offered here.
        /// </summary>
        public const string DraftLevel = "基本情報";

        /// <summary>
        /// Holds one percentage box per step id shown in the progress panel. Lookups ignore case,
        /// and ShowOverall, the fingerprint, drafts and Save_Click all read from here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, TextBox> progressBoxes;
    /// <summary>
    /// Holds one checkbox per active step. Because both this map and Save_Click's loop come from
    /// steps.ActiveSteps, the indexer in Save_Click always finds a box.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, CheckBox> progressStepChecks;
    /// <summary>
    /// Holds checkboxes keyed by CommonUserId, and only for enabled registry users. Retained
    /// history members get no entry, so they stay out of the fingerprint, the drafts and the IDs
    /// that are saved.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, CheckBox> memberChecks;
    private ProjectManagementUsers memberRegistry;
    private readonly ProjectTemplateSettings projectTemplates;
    private readonly ProgressStepSettings steps;
    private PartnerMaster partnerMaster;
    private readonly ProjectData project;
    private readonly string dataFolder;

    private Func<Task<ProjectData>> addMajor;

    private readonly ProjectExplorerPaneController explorerPane;
    private readonly bool isNew;
    private readonly bool requiresBasicInfoRecovery;
    private readonly Func<ProjectData, Task<bool>> persistAsync;
    private readonly Func<string> persistFailure;
    /// <summary>
    /// Set only after validation and any persistAsync call have succeeded. From then on
    /// HasUnsavedChanges is false, whatever the fingerprint says.
    /// </summary>
    private bool saveSucceeded;
    private readonly int creatorUserId;
    private readonly Action<ProjectExplorerNode> openExplorerNode;
    /// <summary>
    /// Stays null until the Loaded handler runs. Until then any current fingerprint compares as
    /// different.
    /// </summary>
    private string initialFormFingerprint;
    private bool projectDeleted;
    private Func<Task<bool>> deleteProject;
    private Button deleteProjectButton;
    private bool reloginClosing;
    /// <summary>
    /// Holds a fresh 32-character GUID for each window instance. DiscardDraft takes back only
    /// drafts stamped with this session, so drafts left by other windows are kept.
    /// </summary>
    private readonly string draftSession;

    /// <summary>
    /// 下書きを画面へ戻すかの確認。null の時は確認窓で尋ねる。
    /// </summary>
    public static Func<Window, string, bool> ConfirmRestoreDraft { get; set; }

    /// <summary>直近の「戻す」の結果の文。空なら戻していない</summary>
    public string LastDraftMessage { get; private set; } = "";

    /// <summary>下書きの持ち主を見分ける鍵（サインインした利用者）</summary>
    public static Func<string> DraftPersonKey { get; set; } = () => (ReadMarks.SignedInUserKey ?? "").Trim();

    /// <summary>下書きに記す入力者の表示名</summary>
    public static Func<string> DraftPerson { get; set; } = () => (MainWindow.CurrentPerson ?? "").Trim();

    /// <summary>保存は呼び出し元に任せる編集（工程の一覧から開く）</summary>
    public ProjectEditorWindow(ProjectData project)
        : this(project, ProgressStepSettings.Load(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? "."), null) { }

    /// <summary>
    /// Passes App.User's id, or 0 when there is no user. With 0, ApplyChangesForSave refuses any
    /// save that has to create basic information.
    /// </summary>
    public ProjectEditorWindow(ProjectData project, ProgressStepSettings steps, Func<ProjectData, Task<bool>> persistAsync)
        : this(project, steps, persistAsync, App.User?.Id ?? 0, null, null, null) { }

    /// <summary>project が null なら新規登録。persistAsync が null なら台帳へは呼び出し元が書く</summary>
    public ProjectEditorWindow(ProjectData project, ProgressStepSettings steps, Func<ProjectData, Task<bool>> persistAsync,
        int creatorUserId, Action<ProjectExplorerNode> openExplorerNode, Func<string> persistFailure, Func<Task<ProjectData>> addMajor)
    {
        // Must run first, because every named control used below is created here.
        InitializeComponent();
        isNew = project == null;
        // Is computed from the argument as given, which may be null, before the null case is
        // replaced with an empty ProjectData.
        requiresBasicInfoRecovery = ProjectRegistrationFlow.RequiresBasicInfoRecovery(project);
        this.project = project ?? new ProjectData();
        this.steps = steps ?? throw new ArgumentNullException(nameof(steps));
        this.persistAsync = persistAsync;
        this.creatorUserId = creatorUserId;
        this.openExplorerNode = openExplorerNode;
        this.persistFailure = persistFailure;
        this.addMajor = addMajor;
        // Falls back to the current directory when the data path has no directory part. Templates,
        // the partner ledger, project folders and drafts all resolve from this value.
        dataFolder = Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
        projectTemplates = ProjectTemplateSettings.Load(dataFolder);
        draftSession = Guid.NewGuid().ToString("N");
        // The lookups must exist before the Build calls below fill them. The step-keyed maps
        // ignore case so that ids match the way project.ProgressStepIds is compared.
        progressBoxes = new(StringComparer.OrdinalIgnoreCase);
        progressStepChecks = new(StringComparer.OrdinalIgnoreCase);
        memberChecks = new();
        Title = isNew ? "プロジェクト新規登録" : "プロジェクトの基本情報";
        CreatorText.Text = "登録者：" + (VisibilityLogic.SignedInUser ?? "").Trim();
        NameBox.Text = this.project.Name ?? "";
        StatusBox.Text = this.project.Status ?? "";
        SelectByTag(ImportanceBox, this.project.Importance ?? "");
        // A date string that cannot be parsed leaves the picker empty rather than throwing.
        EndDatePicker.SelectedDate = DateTime.TryParse(this.project.EndDate, out var end) ? end : null;
        FinalEndDatePicker.SelectedDate = DateTime.TryParse(this.project.FinalEndDate, out var finalEnd) ? finalEnd : null;
        BuildKindSelection();
        BuildPartnerSelection();
        BuildMemberSelection();
        BuildProgressStepSelection();
        BuildProjectTemplates();
        // Must come before ShowOverall, which averages the boxes this call creates.
        BuildProgressInputs();
        ShowOverall();
        ConfigureFigmaVisualState();
        // Runs after the end date is set above, so a saved date that is already past shows in the
        // warning colour straight away.
        UpdatePastEndDateColor();
        ConnectScreenAiChat();
        // These are default hooks, and callers may replace them after construction. Returning null
        // signals a cancel, which KindAdd_Click treats as doing nothing.
        AskKindName = () =>
        {
            var input = new TextInputWindow("足す種別の名前を入れてください", "") { Owner = this, Title = "種別を足す" };
            return input.ShowDialog() == true ? input.Value : null;
        };
        NotifyKind = message => MessageBox.Show(this, message, "種別", MessageBoxButton.OK, MessageBoxImage.Information);
        // Only saved projects get the reorder card and the explorer pane, so explorerPane stays
        // null for a new registration.
        if (!isNew)
        {
            BuildMajorOrderEditor();
            explorerPane = ProjectExplorerPaneController.Attach(this, ExplorerColumn, ExplorerSplitter, ExplorerToggle,
                ProjectExplorerActorContexts.For(() => this.project));
            ProjectExplorerBuilder.Render(ExplorerTreePanel, this.project, steps, ProjectExplorerSelection.Project(this.project.ProjectId), openExplorerNode, "SCR-008");
        }
        if (requiresBasicInfoRecovery) RegistrationStateText.Text = ProjectRegistrationFlow.ExplainBasicInfoRecovery();
        // The summary box is found through the visual tree, which exists only once loaded; the
        // fingerprint is taken after it is filled so an untouched form is not unsaved.
        Loaded += (_, _) =>
        {
            if (FindTaggedTextBox(this, "BasicInfoSummary") is { } summary) summary.Text = this.project.BasicInfo?.Summary ?? "";
            initialFormFingerprint = FormFingerprint();
        };
        // Cancels any AI request still in flight. SendAiChatAsync then leaves the send button
        // disabled because the window is gone.
        Closed += (_, _) => aiChatLifetime.Cancel();
        AttachReloginDraft();
    }

    /// <summary>
    /// 再ログインの見張りへ登録し、表示後に自分の下書きを戻すかを尋ねる。
    /// </summary>
    private void AttachReloginDraft()
    {
        // Registration happens for new and existing projects alike, and the Closed handler removes
        // it again.
        Application.ReloginWatch.Register(this);
        Closed += (_, _) => Application.ReloginWatch.Unregister(this);
        if (isNew) return; // 新規は下書きを戻さない
        // The local handler removes itself before offering, so the offer runs only once even if
        // Loaded fires again. Because the constructor subscribed its fingerprint handler first,
        // the fingerprint is taken before any draft is applied, and a restored draft therefore
        // counts as unsaved.
        if (IsLoaded) OfferDraft();
        else
        {
            void once(object _, RoutedEventArgs __) { Loaded -= once; OfferDraft(); }
            Loaded += once;
        }
    }

    Window IDraftable.Window => this;
    bool IDraftable.HasUnsaved => HasUnsavedChanges;

    /// <summary>
    /// Refuses a new project, a project whose id is still empty, and a blank person key. Otherwise
    /// it writes the current field map under this window's session and level, and error is filled
    /// by TaskInputDraft.TrySave.
    /// </summary>
    bool IDraftable.TrySaveDraft(out string error)
    {
        var final = DraftPersonKey?.Invoke() ?? "";
        // 新規登録の途中は下書きを残せない（id が確定している時だけ残す）
        if (isNew || project.ProjectId == Guid.Empty || final.Length == 0)
        {
            error = "新規登録の途中は下書きに残せません。";
            return false;
        }
        return TaskInputDraft.TrySave(DraftFolder, project, new TaskInputDraft.Draft
        {
            TaskId = project.ProjectId, Level = DraftLevel, TaskName = project.Name, By = DraftPerson?.Invoke() ?? "",
            ByKey = final, Machine = Environment.MachineName, Session = draftSession, SavedAt = DateTime.Now,
            Fields = CollectDraftFields()
        }, out error);
    }

    /// <summary>
    /// Makes HasUnsavedChanges return false, so a relogin can close the window without a discard
    /// prompt.
    /// </summary>
    void IDraftable.PrepareClose() => reloginClosing = true;

    /// <summary>
    /// Takes back only this person's drafts that carry this window's session. New projects and a
    /// blank key do nothing.
    /// </summary>
    void IDraftable.DiscardDraft()
    {
        var final = DraftPersonKey?.Invoke() ?? "";
        if (isNew || final.Length == 0) return;
        foreach (var d in TaskInputDraft.ListMine(DraftFolder, project, project.ProjectId, final)
            .Where(x => x.Session == draftSession))
            TaskInputDraft.TryTake(DraftFolder, project, d, DraftPerson?.Invoke() ?? "", DateTime.Now);
    }

    /// <summary>フォーム全項目の部品名 → 値（下書きへ残す／戻す）</summary>
    public Dictionary<string, string> CollectDraftFields()
    {
        // The keys must match the ones ApplyDraftFields reads. Members are joined in ascending
        // numeric order, so checking 7 and then 3 gives "3,7". Steps are joined in sorted order.
        var m = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = NameBox.Text,
            ["status"] = StatusBox.Text,
            ["importance"] = TagOf(ImportanceBox),
            ["end"] = EndDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
            ["final"] = FinalEndDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
            ["summary"] = FindTaggedTextBox(this, "BasicInfoSummary")?.Text ?? "",
            ["kind"] = TagOf(KindBox),
            ["partner"] = TagOf(PartnerBox),
            ["members"] = string.Join(",", memberChecks.Where(x => x.Value.IsChecked == true)
                .Select(x => x.Key).OrderBy(x => x)),
            ["template"] = TagOf(ProjectTemplateBox),
            ["steps"] = string.Join(",", progressStepChecks.Where(x => x.Value.IsChecked == true)
                .Select(x => x.Key).OrderBy(x => x))
        };
        // Each entry is the step id, U+001D, then the box text, and entries are joined with
        // U+001E. For example, design=40 and test=0 give "design", U+001D, "40", U+001E, "test",
        // U+001D, "0".
        m["progress"] = string.Join("\u001E", progressBoxes.OrderBy(x => x.Key)
            .Select(x => x.Key + "\u001D" + x.Value.Text));
        return m;
    }

    /// <summary>下書きの値を画面の部品へ戻す</summary>
    public void ApplyDraftFields(IReadOnlyDictionary<string, string> f)
    {
        // Returns an empty string both for a missing key and for a null value.
        string V(string k) => f.TryGetValue(k, out var v) ? v ?? "" : "";
        if (f.ContainsKey("name")) NameBox.Text = V("name");
        if (f.ContainsKey("status")) StatusBox.Text = V("status");
        // Importance and kind are applied only when non-empty, so an empty draft value keeps the
        // current choice instead of resetting to the placeholder.
        if (V("importance").Length > 0) SelectByTag(ImportanceBox, V("importance"));
        if (f.ContainsKey("end")) EndDatePicker.SelectedDate = DateTime.TryParse(V("end"), out var e) ? e : null;
        if (f.ContainsKey("final")) FinalEndDatePicker.SelectedDate = DateTime.TryParse(V("final"), out var e2) ? e2 : null;
        if (f.ContainsKey("summary") && FindTaggedTextBox(this, "BasicInfoSummary") is { } s) s.Text = V("summary");
        if (V("kind").Length > 0) SelectByTag(KindBox, V("kind"));
        // Partner and template are applied even when empty. An empty tag selects the placeholder
        // item, because that item's Tag is "".
        if (f.ContainsKey("partner")) SelectByTag(PartnerBox, V("partner"));
        if (f.ContainsKey("members"))
        {
            // An id that cannot be parsed becomes -1. It matches no checkbox, and every other
            // member box is unchecked.
            var set = V("members").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.TryParse(x, out var i) ? i : -1).ToHashSet();
            foreach (var c in memberChecks) c.Value.IsChecked = set.Contains(c.Key);
        }
        if (f.ContainsKey("template")) SelectByTag(ProjectTemplateBox, V("template"));
        if (f.ContainsKey("steps"))
        {
            // This set compares case-sensitively, so a step id matches only with the same casing
            // it had when collected.
            var set = V("steps").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
            foreach (var c in progressStepChecks) c.Value.IsChecked = set.Contains(c.Key);
        }
        if (f.ContainsKey("progress"))
            foreach (var line in V("progress").Split('\u001E', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = line.Split('\u001D');
                // A line that does not split into exactly two parts, or whose step has no box on
                // screen, is skipped.
                if (p.Length == 2 && progressBoxes.TryGetValue(p[0], out var b)) b.Text = p[1];
            }
    }

    /// <summary>
    /// Offers drafts at this window's level one at a time. The list is copied first because TryTake
    /// moves drafts while the loop runs.
    /// </summary>
    private void OfferDraft()
    {
        var final = DraftPersonKey?.Invoke() ?? "";
        // A blank person key means there is no owner to match, so nothing is offered.
        if (final.Length == 0) return;
        foreach (var d in TaskInputDraft.ListMine(DraftFolder, project, project.ProjectId, final)
            .Where(d => d.Level == DraftLevel).ToList())
        {
            // The static ConfirmRestoreDraft hook replaces the dialog when it is set. Otherwise a
            // choice window asks with the same text.
            var ok = ConfirmRestoreDraft != null
                ? ConfirmRestoreDraft(this, "前に保存せずに閉じた入力があります（" + TaskInputDraft.Describe(d)
                    + "）。この画面に戻しますか？\n戻した下書きは一時保存へ移します（消しません）。")
                : Views.Common.ConfirmChoiceWindow.Ask(this, "入力を戻す",
                    "前に保存せずに閉じた入力があります（" + TaskInputDraft.Describe(d)
                    + "）。この画面に戻しますか？\n戻した下書きは一時保存へ移します（消しません）。", "戻す", "BASICINFO-DRAFT-RESTORE");
            // A declined draft stays where it is, and the next one is offered.
            if (!ok) continue;
            ApplyDraftFields(d.Fields);
            var r = TaskInputDraft.TryTake(DraftFolder, project, d,
                DraftPerson?.Invoke() ?? "", DateTime.Now);
            LastDraftMessage = r.Ok
                ? "前回の入力を戻しました（下書きは一時保存へ移しました）。保存を押すまで台帳には書きません。"
                : r.Message;
            // Only the first accepted draft is applied. Any remaining drafts are left untouched.
            return;
        }
    }

    /// <summary>下書きを置くフォルダーの差し替え（null ならデータフォルダー）</summary>
    public static Func<string> DraftFolderOverride { get; set; }

    /// <summary>
    /// The override, when set and non-null, wins over the data folder for every draft read and
    /// write.
    /// </summary>
    private string DraftFolder => DraftFolderOverride?.Invoke() ?? dataFolder;

    /// <summary>編集中のプロジェクト</summary>
    public ProjectData Project => project;

    public event EventHandler<string> AiWorkspaceOpenRequested;

    private TextBox AiChatInput => ScreenAiChat.Input;
    private TextBox AiWorkspaceInput => ScreenAiChat.Input;
    private TextBlock AiChatStatus => ScreenAiChat.Log;
    private Button AiChatSendButton => ScreenAiChat.SendButton;

    private void ConnectScreenAiChat()
    {
        // The chat control's send action goes through the same click handler, so the empty-input
        // check applies there too.
        ScreenAiChat.SendClicked = () => SendAiChat_Click(this, new RoutedEventArgs());
        ScreenAiChat.ShowMessage("AI：入力中の内容を相談できます。AI が、保存する前の入力を書き換える事はありません。");
    }
    private readonly CancellationTokenSource aiChatLifetime = new();

    /// <summary>
    /// プロジェクトが削除された後、未保存の確認を出さずに画面を閉じる。
    /// </summary>
    public void CloseAfterDeleted()
    {
        // Is set before Close so that HasUnsavedChanges is already false when the window closes.
        projectDeleted = true;
        Close();
    }

    /// <summary>種別に足す名前を尋ねる。取り消した時は null</summary>
    public Func<string> AskKindName { get; set; }

    /// <summary>種別を足した結果を知らせる</summary>
    public Action<string> NotifyKind { get; set; }

    /// <summary>削除の処理。設定すると「このプロジェクトを削除」ボタンを出す</summary>
    public Func<Task<bool>> DeleteProject
    {
        get { return deleteProject; }
        // The button is created lazily on the first set, and only when SaveButton's parent is a
        // StackPanel. Later sets just show or hide it, and setting null hides it.
        set
        {
            deleteProject = value;
            if (deleteProjectButton == null && SaveButton.Parent is StackPanel footer)
            {
                deleteProjectButton = new Button
                {
                    Content = "このプロジェクトを削除",
                    Style = (Style)FindResource("NwsButton"),
                    MinWidth = 150,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                deleteProjectButton.SetResourceReference(Control.ForegroundProperty, "NgInk");
                AutomationProperties.SetAutomationId(deleteProjectButton, "S008-DELETE-PROJECT");
                // The handler reads deleteProject when clicked, so the delegate set most recently
                // is the one that runs.
                deleteProjectButton.Click += async (_, _) =>
                {
                    if (deleteProject == null) return;
                    // Disabling the button while awaiting stops a second delete from starting. The
                    // finally block re-enables it even when the delegate throws.
                    deleteProjectButton.IsEnabled = false;
                    try
                    {
                        await deleteProject();
                    }
                    finally
                    {
                        if (deleteProjectButton != null)
                            deleteProjectButton.IsEnabled = true;
                    }
                };
                // Inserting at index 0 places the delete button before every existing footer
                // button.
                footer.Children.Insert(0, deleteProjectButton);
            }
            if (deleteProjectButton != null)
                deleteProjectButton.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// 種別に新しい名前を足し、足せたら選んだ状態にする。
    /// </summary>
    private void KindAdd_Click(object sender, RoutedEventArgs e)
    {
        // A null name means the prompt was cancelled, so nothing is added and nothing is shown.
        var name = AskKindName?.Invoke();
        if (name == null) return;
        var result = ProjectKindRegistration.TryAdd(dataFolder, name, MainWindow.CurrentPerson);
        NotifyKind?.Invoke(result.Message);
        if (!result.Added) return;
        // The list is rebuilt before selecting, so the newly added name is present as an item to
        // match.
        BuildKindSelection();
        SelectByTag(KindBox, result.Name);
    }

    /// <summary>
    /// 使っている種別を並べる。新規で種別が空なら「受注予定」を選ぶ。
    /// </summary>
    private void BuildKindSelection()
    {
        // Index 0 is a placeholder whose Tag is "". SelectByTag falls back to it when the current
        // kind is not an in-use item.
        KindBox.Items.Clear();
        KindBox.Items.Add(new ComboBoxItem { Content = "選択してください", Tag = "" });
        foreach (var item in ProjectKind.Current.InUseItems)
            KindBox.Items.Add(new ComboBoxItem { Content = item.Name, Tag = item.Name });
        var current = project.Kind?.Trim() ?? "";
        // Only a new project with a blank kind gets the default kind name. A saved project keeps
        // its own value, or the placeholder.
        if (isNew && current.Length == 0) current = "受注予定";
        SelectByTag(KindBox, current);
    }

    /// <summary>取引先を台帳から並べる。新規では自社を既定にする</summary>
    private void BuildPartnerSelection()
    {
        PartnerBox.Items.Clear();
        PartnerBox.Items.Add(new ComboBoxItem { Content = "選択しない", Tag = "" });
        var ledgerPath = PartnerMaster.台帳の場所(dataFolder);
        // For a new project the own company is seeded into the ledger before loading, so it can
        // appear in the list and be found as the default.
        if (isNew)
            OwnCompanySeed.EnsureOwnCompany(ledgerPath, App.BrokerLogin?.CentralSession?.CompanyName, DateTime.Now);
        partnerMaster = PartnerMaster.Load(ledgerPath);
        foreach (var partner in partnerMaster.Customers)
            PartnerBox.Items.Add(new ComboBoxItem
            {
                Content = $"{partner.Code}　{partner.DisplayName}　【{partner.RegistrationKindText}】",
                Tag = partner.Code
            });
        var selectedCode = project.PartnerCode?.Trim() ?? "";
        // Only new projects with no partner get the own-company default and the note.
        // PartnerNoteText is empty when exactly one own company exists, and the note is then
        // hidden.
        if (isNew && selectedCode.Length == 0)
        {
            selectedCode = partnerMaster.DefaultOwnCompanyCode();
            var ownCount = partnerMaster.Customers.Count(x => x.IsOwnCompany);
            PartnerNote.Text = PartnerNoteText(ownCount, Permission.SignedInIsAdmin);
            PartnerNote.Visibility = PartnerNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        var selected = PartnerBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(x => string.Equals(x.Tag?.ToString(), selectedCode, StringComparison.Ordinal));
        // When a saved code is missing from the ledger, a disabled history item keeps that code
        // selected. TagOf then still returns it and saving keeps the code. The label falls back to
        // the code when the project has no customer name.
        if (selected == null && selectedCode.Length > 0)
        {
            var label = string.IsNullOrWhiteSpace(project.Customer) ? selectedCode : project.Customer;
            selected = new ComboBoxItem
            {
                Content = selectedCode + "　" + label + "（停止または台帳外・履歴）",
                Tag = selectedCode,
                IsEnabled = false
            };
            PartnerBox.Items.Add(selected);
        }
        PartnerBox.SelectedItem = selected ?? PartnerBox.Items[0];
    }

    /// <summary>自社が 1 件に決まらない時の取引先の案内</summary>
    internal static string PartnerNoteText(int ownCount, bool isAdmin)
    {
        // With exactly one own company no note is needed. A count of 0 gives the
        // missing-own-company reason, 2 or more gives the pick-from-the-list reason, and each
        // reason is followed by admin or non-admin instructions.
        if (ownCount == 1) return "";
        var reason = ownCount == 0
            ? "自社がまだ取引先に無いため、初めは「選択しない」になっています。このまま登録できます。"
            : "自社が 2 件以上あるため、初めは「選択しない」になっています。自社の仕事なら、一覧から選んでください。";
        var howTo = isAdmin
            ? "取引先は、管理者メニューの［取引先マスター（顧客・外注）］で登録すると、ここで選べます。"
            : "取引先は、管理者に登録を頼むと、ここで選べます。";
        return reason + "\n" + howTo;
    }

    /// <summary>このプロジェクトに参加させる人を、PM登録済みから選ぶ</summary>
    private void BuildMemberSelection()
    {
        MemberSelectionPanel.Children.Clear();
        memberChecks.Clear();
        // Both registries are loaded afresh on every build, so users enabled since the last load
        // are offered.
        memberRegistry = ProjectManagementUsers.Load().WithCompanyPeople(CompanyPeople.Load());
        var chosen = project.Members.Select(x => x.CommonUserId).ToHashSet();
        // A new project with no members preselects the signed-in user. The match is an exact
        // display name, or a user name ignoring case.
        if (isNew && chosen.Count == 0)
        {
            var creator = (VisibilityLogic.SignedInUser ?? "").Trim();
            var currentUser = memberRegistry.EnabledUsers().FirstOrDefault(x =>
                string.Equals(x.DisplayName?.Trim(), creator, StringComparison.Ordinal) ||
                string.Equals(x.UserName?.Trim(), creator, StringComparison.OrdinalIgnoreCase));
            if (currentUser != null) chosen.Add(currentUser.CommonUserId);
        }
        // Non-admins see the same checkboxes but disabled, and ApplyChangesForSave changes members
        // only when the admin flag passed from here is true.
        var canEdit = Permission.SignedInIsAdmin;
        MemberHelpText.Text = canEdit
            ? "プロジェクト管理の利用許可が有効な人だけを選べます。"
            : "参加メンバーを表示しています。変更は管理者のみ行えます。";
        foreach (var user in memberRegistry.EnabledUsers())
        {
            var box = new CheckBox
            {
                Content = ProjectManagementUsers.CleanName(user.DisplayName) is string p && p.Length > 0
                    ? p : user.UserName,
                IsChecked = chosen.Contains(user.CommonUserId),
                IsEnabled = canEdit,
                Margin = new Thickness(2, 3, 0, 3)
            };
            MemberSelectionPanel.Children.Add(box);
            memberChecks[user.CommonUserId] = box;
        }
        // Members who are no longer in the enabled list are shown checked and disabled for
        // reference. They get no entry in memberChecks.
        foreach (var retained in project.Members.Where(x => !memberChecks.ContainsKey(x.CommonUserId)))
        {
            MemberSelectionPanel.Children.Add(new CheckBox
            {
                Content = $"{retained.DisplayName}　（停止またはPM登録外・参加履歴）",
                IsChecked = true,
                IsEnabled = false,
                Margin = new Thickness(2, 3, 0, 3)
            });
        }
        // Counts only selectable users, so a project with nothing but history members still shows
        // the notice.
        if (memberChecks.Count == 0)
            MemberSelectionPanel.Children.Add(new TextBlock { Text = "選択できるPM利用者がいません。" });
    }

    /// <summary>
    /// 工程項目を選ぶ。保存済みの項目と必須の項目に印を付け、必須の項目は外せない。
    /// </summary>
    private void BuildProgressStepSelection()
    {
        ProgressStepSelectionPanel.Children.Clear();
        progressStepChecks.Clear();
        var chosen = project.ProgressStepIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var step in steps.ActiveSteps)
        {
            var box = new CheckBox
            {
                Content = step.Name,
                IsChecked = chosen.Contains(step.Id) || step.IsRequired,
                IsEnabled = !step.IsRequired,
                Margin = new Thickness(2, 3, 0, 3),
                ToolTip = string.IsNullOrWhiteSpace(step.Description) ? null : step.Description
            };
            ProgressStepSelectionPanel.Children.Add(box);
            progressStepChecks[step.Id] = box;
        }
    }

    private void BuildProjectTemplates()
    {
        ProjectTemplateBox.Items.Clear();
        ProjectTemplateBox.Items.Add(new ComboBoxItem { Content = "選ばない", Tag = "" });
        // Only the ten templates returned by Top are listed. Index 0 is the "none" item with an
        // empty tag.
        var recentIds = projectTemplates.Top(10);
        foreach (var template in recentIds)
            ProjectTemplateBox.Items.Add(new ComboBoxItem { Content = template.Name, Tag = template.Id });
        ProjectTemplateBox.SelectedIndex = 0;
        ProjectTemplateContentsText.Text = "";
    }

    private void ProjectTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = TagOf(ProjectTemplateBox);
        // The lookup searches every template rather than only the listed ten. The "none" item
        // matches nothing, and then the step checks are left as they are.
        var template = projectTemplates.Templates.FirstOrDefault(x => string.Equals(x.Id, selected, StringComparison.OrdinalIgnoreCase));
        if (template == null)
        {
            ProjectTemplateContentsText.Text = "";
            return;
        }
        // Replaces the whole selection. Steps outside the template are unchecked, and required
        // steps come back through WithRequired.
        var ids = SelectTemplateStepIds(template, steps);
        var idSet = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var check in progressStepChecks)
            check.Value.IsChecked = idSet.Contains(check.Key);
        ProjectTemplateContentsText.Text = string.Join("／", ids.Select(steps.NameOf));
    }

    /// <summary>
    /// ひな型から使える工程項目に、必須の工程項目を加えて返す。
    /// </summary>
    public static IReadOnlyList<string> SelectTemplateStepIds(ProjectTemplate template, ProgressStepSettings steps)
        => steps.WithRequired(ProjectTemplateSettings.UsableStepIds(template, steps));

    /// <summary>
    /// 工程項目ごとに０〜１００％を入れる欄を並べる。
    /// 使う項目が無い時は、設定の確認を促す一行を出す。
    /// </summary>
    private void BuildProgressInputs()
    {
        ProgressPanel.Children.Clear();
        progressBoxes.Clear();
        // The rows come from the project's saved step ids, or from all active steps when it has
        // none. Changing the step checkboxes does not rebuild these rows.
        var stepIds = project.StepIdsOrDefault(steps.ActiveSteps.Select(s => s.Id).ToList());
        foreach (var id in stepIds)
        {
            var step = steps.Find(id);
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(135) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text = steps.NameOf(id),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = string.IsNullOrWhiteSpace(step?.Description) ? null : step.Description
            };
            row.Children.Add(label);

            // Shows the stored progress for the step as a number. ShowOverall reads it back
            // through Percent.
            var box = new TextBox { Text = project.ProgressOf(id).ToString() };
            var inputStyle = TryFindResource("NwsTextBox") as Style;
            if (inputStyle != null)
                box.Style = inputStyle;
            // Every edit recomputes the overall average straight away.
            box.TextChanged += (_, _) => ShowOverall();
            Grid.SetColumn(box, 1);
            row.Children.Add(box);

            var unit = new TextBlock { Text = "％", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(unit, 2);
            row.Children.Add(unit);

            ProgressPanel.Children.Add(row);
            progressBoxes[id] = box;
        }
        // Is checked after the loop, so the notice appears only when there were no rows at all.
        if (stepIds.Count == 0)
            ProgressPanel.Children.Add(new TextBlock
            {
                Text = "進捗の項目が1つも設定されていません。進捗項目.json を確認してください。",
                Margin = new Thickness(0, 6, 0, 6)
            });
    }

    private void ShowOverall()
    {
        // With no boxes there is nothing to average, so a dash is shown instead of dividing by
        // zero.
        if (progressBoxes.Count == 0) { OverallText.Text = "―"; return; }
        int sum = progressBoxes.Values.Sum(b => Percent(b.Text));
        // Divides as a double and then rounds, and .NET's default rounding sends halves to the
        // even number. For example, 50, 51 and abc give 50 + 51 + 0 = 101, and 101 / 3 = 33.67
        // shows as 34, while 50 and 51 alone give 50.5, which shows as 50.
        int average = (int)Math.Round(sum / (double)progressBoxes.Count);
        OverallText.Text = $"{average} ％　（{progressBoxes.Count} 項目の平均。自動で計算します）";
    }

    private static int Percent(string text)
    {
        // Text that is blank or not an integer counts as 0, and values are clamped, so -5 gives 0,
        // 150 gives 100 and " 75 " gives 75.
        if (!int.TryParse(text?.Trim(), out int v)) return 0;
        return Math.Clamp(v, 0, 100);
    }

    private static void SelectByTag(ComboBox box, string tag)
    {
        // Tags match ignoring case. When nothing matches, the first item is selected, which in the
        // boxes built here is the placeholder.
        box.SelectedItem = box.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            ?? box.Items[0];
    }

    /// <summary>
    /// Returns "" when nothing is selected or the item has no Tag.
    /// </summary>
    private static string TagOf(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

    /// <summary>
    /// 基本情報の下に、Lタスクの並び順を上げ下げする欄と「＋ Lタスク新規登録」を差し込む。
    /// </summary>
    private void BuildMajorOrderEditor()
    {
        // Without a Panel around the create fields there is nowhere to insert the card, so no
        // reorder editor appears.
        if (FigmaCreateFields.Parent is not Panel host) return;
        var list = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var card = new Border
        {
            Margin = new Thickness(0, 8, 0, 8),
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBg");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        var body = new StackPanel();
        var header = new DockPanel();
        var addButton = new Button
        {
            Content = "＋ Lタスク新規登録",
            Padding = new Thickness(10, 3, 10, 3),
            IsEnabled = addMajor != null
        };
        addButton.SetResourceReference(FrameworkElement.StyleProperty, "NwsButtonPrimary");
        AutomationProperties.SetAutomationId(addButton, "S008-MAJOR-NEW");
        AutomationProperties.SetHelpText(addButton, "前の表紙の S007-MAJOR と同じ働き");
        addButton.Click += async (_, _) =>
        {
            if (addMajor == null) return;
            var added = await addMajor();
            // A null result means nothing was added. Otherwise the returned project's hierarchy is
            // copied into this one before the list is redrawn.
            if (added == null) return;
            ProjectHierarchyCompatibility.CopyHierarchy(added, project);
            RefreshMajors();
        };
        DockPanel.SetDock(addButton, Dock.Right);
        header.Children.Add(addButton);
        header.Children.Add(new TextBlock
        {
            Text = "Lタスクの並び順（プロジェクトの基本情報の工程表の上からの順番）",
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        body.Children.Add(header);
        body.Children.Add(list);
        card.Child = body;
        AutomationProperties.SetAutomationId(card, "S008-MAJOR-ORDER");
        // Places the card directly after the create fields in the same panel.
        host.Children.Insert(host.Children.IndexOf(FigmaCreateFields) + 1, card);
        RefreshMajors();

        void RefreshMajors()
        {
            list.Children.Clear();
            // The hierarchy is read again on every redraw, so the list always shows the project's
            // current order.
            var majors = ProjectHierarchyCompatibility.Read(project, steps).Majors;
            if (majors.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "Lタスクはまだありません。",
                    Foreground = (Brush)FindResource("InkSub")
                });
                return;
            }
            for (int i = 0; i < majors.Count; i++)
            {
                // The index is copied because the loop variable of a for statement is shared
                // across iterations. Without the copy every button would see the final value of i.
                int index = i;
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var up = new Button
                {
                    Content = "上へ",
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(6, 0, 0, 0),
                    IsEnabled = index > 0
                };
                var down = new Button
                {
                    Content = "下へ",
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(6, 0, 0, 0),
                    IsEnabled = index < majors.Count - 1
                };
                up.SetResourceReference(FrameworkElement.StyleProperty, "NwsButton");
                down.SetResourceReference(FrameworkElement.StyleProperty, "NwsButton");
                AutomationProperties.SetAutomationId(up, "S008-MAJOR-UP");
                AutomationProperties.SetAutomationId(down, "S008-MAJOR-DOWN");
                up.Click += (_, _) => MoveMajor(index, -1);
                down.Click += (_, _) => MoveMajor(index, 1);
                DockPanel.SetDock(down, Dock.Right);
                row.Children.Add(down);
                DockPanel.SetDock(up, Dock.Right);
                row.Children.Add(up);
                row.Children.Add(new TextBlock
                {
                    Text = $"{index + 1}.　L　{majors[index].Name}",
                    VerticalAlignment = VerticalAlignment.Center
                });
                list.Children.Add(row);
            }
        }

        // Swaps two adjacent ids and asks the hierarchy to accept the new order. For example, ids
        // A, B, C with index 2 and delta -1 become A, C, B.
        void MoveMajor(int index, int delta)
        {
            var ids = ProjectHierarchyCompatibility.Read(project, steps).Majors.Select(x => x.MajorId).ToList();
            var target = index + delta;
            // Reports nothing for an out-of-range target. The disabled buttons normally prevent
            // this case.
            if (target < 0 || target >= ids.Count) return;
            (ids[index], ids[target]) = (ids[target], ids[index]);
            if (!ProjectHierarchyCompatibility.TryReorderMajors(project, steps, ids, out var error))
                MessageBox.Show(this, error, "Lタスクの並び順", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Redraws even after a failed reorder, so the list shows whatever order the project
            // actually holds.
            RefreshMajors();
        }
    }

    /// <summary>プロジェクトの資料フォルダーを用意して開く</summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = ProjectFolder.EnsureFor(dataFolder, project);
        // A non-empty notice means the folder could not be prepared. The notice is shown and
        // Explorer is not started.
        if (folder.Notice.Length > 0)
        {
            MessageBox.Show(this, folder.Notice, "資料フォルダー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        System.Diagnostics.Process.Start("explorer.exe", folder.Path);
    }

    private void OpenScreenHelp_Click(object sender, RoutedEventArgs e)
    {
        ScreenHelp.Open(this, "SCR-008");
    }

    /// <summary>ボタンの Tag の表示（既定は月表示）でカレンダーを開く</summary>
    private void OpenCalendar_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag names the calendar view, and a missing Tag opens the default view.
        var view = (sender as Button)?.Tag?.ToString() ?? "月表示";
        // Loads all project data from the data path each time, so the calendar shows saved data
        // rather than this form's unsaved edits.
        var calendar = new CalendarView(new ProgressDataService().Load(MainWindow.FindDataPath()), steps, null, view, null, null, null, null, null)
        {
            Owner = this
        };
        calendar.ShowDialog();
    }

    /// <summary>
    /// 登録の段のボタン。基本情報へ戻る、資料フォルダーを開く、または左の一覧からの選択を促す。
    /// 保存前のプロジェクトでは先に保存を求める。
    /// </summary>
    private void RegistrationStep_Click(object sender, RoutedEventArgs e)
    {
        var stage = (sender as Button)?.Tag?.ToString() ?? "";
        if (stage == "Project")
        {
            // Returns to the name box, and this is allowed even before the project is saved.
            NameBox.Focus();
            return;
        }
        // The remaining stages need a saved project id, so new projects, projects needing recovery
        // and projects with an empty id stop here with the save notice.
        if (isNew || requiresBasicInfoRecovery || project.ProjectId == Guid.Empty)
        {
            ShowSaveFailure("先にプロジェクトを保存してください。保存後、同じProjectIdの項目へ進めます。");
            return;
        }
        if (stage == "Documents")
        {
            OpenFolder_Click(sender, e);
            return;
        }
        ExplorerHintText.Text = "左の一覧から、保存済みのLタスク・Mタスク・Sタスクを選んでください。";
        ExplorerTreePanel.Focus();
    }

    /// <summary>画面内のAI相談。下書きや保存済みデータは、AIが直接変更しない。</summary>
    private async void SendAiChat_Click(object sender, RoutedEventArgs e)
    {
        // Empty input is rejected here, before anything is sent.
        var input = AiChatInput.Text.Trim();
        if (input.Length == 0) { AiChatStatus.Text = "AIへ送る内容を入力してください。"; AiChatInput.Focus(); return; }
        await SendAiChatAsync(input);
    }

    private void OpenAiWorkspace_Click(object sender, RoutedEventArgs e)
    {
        var input = AiWorkspaceInput.Text.Trim();
        if (input.Length == 0) { AiChatStatus.Text = "AIワークスペースへ渡す内容を入力してください。"; AiWorkspaceInput.Focus(); return; }
        // The workspace needs a saved project id. The typed text is left in the box.
        if (project.ProjectId == Guid.Empty) { AiChatStatus.Text = "先にプロジェクトを登録してください。入力内容は残しています。登録後、このプロジェクトのAIワークスペースを開けます。"; return; }
        // A subscriber to the event takes over the request. Only when there is none does this
        // window open the chat dialog itself.
        if (AiWorkspaceOpenRequested != null) { AiWorkspaceOpenRequested(this, input); return; }
        var w = new ProjectAiChatWindow(project, null, input, true) { Owner = this };
        w.ShowDialog();
    }

    private async Task SendAiChatAsync(string input)
    {
        var safeInput = input.Trim();
        if (string.IsNullOrWhiteSpace(safeInput))
        {
            AiChatStatus.Text = "相談内容を入力してください。";
            AiChatInput.Focus();
            return;
        }
        // The button stays disabled while waiting, so only one request runs at a time.
        AiChatSendButton.IsEnabled = false;
        AiChatStatus.Text = "AI利用権限と対象プロジェクトを確認しています。";
        try
        {
            // The window's cancellation token is passed so that closing the window stops the
            // request. A failed send shows the result's message instead of an answer.
            var result = await ProjectAiChatComposition.Current.SendAsync(project, safeInput, aiChatLifetime.Token, null);
            AiChatStatus.Text = result.Sent ? result.Answer : result.SafeMessage;
        }
        catch (OperationCanceledException)
        {
            AiChatStatus.Text = "AI相談を取り消しました。入力内容は残しています。";
        }
        finally { if (!aiChatLifetime.IsCancellationRequested) AiChatSendButton.IsEnabled = true; }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Any earlier failure card is cleared before validating again.
        SaveFailureCard.Visibility = Visibility.Collapsed;
        SaveFailureText.Text = "";
        // A new project starts with priority 0 and no reason, while an existing project keeps its
        // stored priority and reason unchanged.
        var priority = isNew ? 0 : project.Priority;
        var reason = isNew ? "" : project.PriorityReason;
        // The step ids are passed in active-step order, and progress values are already clamped by
        // Percent. createSideEffects is true only when no persistAsync callback exists, because
        // then ApplyChangesForSave itself creates the folder and records the template use.
        var error = ApplyChangesForSave(project, dataFolder, NameBox.Text, StatusBox.Text,
            priority, reason, TagOf(ImportanceBox),
            VisibilityLogic.SignedInUser, EndDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
            FinalEndDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
            steps.ActiveSteps.Where(s => progressStepChecks[s.Id].IsChecked == true).Select(s => s.Id), progressBoxes.ToDictionary(x => x.Key, x => Percent(x.Value.Text)), projectTemplates, TagOf(ProjectTemplateBox), persistAsync == null,
            memberRegistry, memberChecks.Where(x => x.Value.IsChecked == true).Select(x => x.Key),
            Permission.SignedInIsAdmin, partnerMaster, TagOf(PartnerBox),
            isNew || requiresBasicInfoRecovery, creatorUserId,
            FindTaggedTextBox(this, "BasicInfoSummary")?.Text, TagOf(KindBox));
        if (error != null)
        {
            ShowSaveFailure(error);
            MessageBox.Show(this, error, "入力確認", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Focus goes to the first likely cause in this order: a blank name, then no end date,
            // then a missing kind when basic information must be created, and otherwise
            // importance.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
                NameBox.Focus();
            else if (EndDatePicker.SelectedDate == null)
                EndDatePicker.Focus();
            else if ((isNew || requiresBasicInfoRecovery) && string.IsNullOrWhiteSpace(TagOf(KindBox)))
                KindBox.Focus();
            else
                ImportanceBox.Focus();
            return;
        }
        // With a callback, the project object already holds the new values. The callback decides
        // whether they reach the ledger.
        if (persistAsync != null)
        {
            SaveButton.IsEnabled = false;
            var previousContent = SaveButton.Content?.ToString() ?? "保存";
            SaveButton.Content = "保存中…";
            try
            {
                // A false result keeps the window open with the input intact. The caller's
                // persistFailure text is used when it supplies one.
                if (!await persistAsync(project))
                {
                    var failure = persistFailure?.Invoke()
                        ?? "保存できませんでした。入力内容は残しています。台帳の状態を確認して、もう一度お試しください。";
                    ShowSaveFailure(failure);
                    MessageBox.Show(this, failure, "プロジェクト登録", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The template use is recorded only after persisting has succeeded, which is why
                // side effects were turned off above.
                if (!string.IsNullOrWhiteSpace(TagOf(ProjectTemplateBox)))
                    projectTemplates.Use(TagOf(ProjectTemplateBox), dataFolder);
            }
            finally
            {
                // Restores the button label and enables the button on every path, including
                // failure and exceptions.
                SaveButton.Content = previousContent;
                SaveButton.IsEnabled = true;
            }
        }

        // Is set before closing so that HasUnsavedChanges is already false when the window closes.
        saveSucceeded = true;
        FinishDialog(true);
    }

    /// <summary>保存に成功したか。成功後は誤閉じの確認を出さない</summary>
    public bool SaveSucceeded => saveSucceeded;

    /// <summary>ダイアログとして開かれていない場合も、画面を確実に片づける</summary>
    private void FinishDialog(bool result)
    {
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog, and then the window is closed directly.
        try { DialogResult = result; }
        catch (InvalidOperationException) { Close(); }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // 「キャンセル」は OK 終了にしない
        FinishDialog(false);
    }

    /// <summary>
    /// Joins every user-editable value with U+001F. Members and steps are sorted and progress is
    /// ordered by key, so the order in which items were clicked does not matter.
    /// </summary>
    private string FormFingerprint() => string.Join("\u001F",
        NameBox.Text, StatusBox.Text, TagOf(ImportanceBox),
        EndDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
        FinalEndDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
        FindTaggedTextBox(this, "BasicInfoSummary")?.Text ?? "",
        TagOf(KindBox), TagOf(PartnerBox),
        string.Join(",", memberChecks.Where(x => x.Value.IsChecked == true).Select(x => x.Key).OrderBy(x => x)),
        TagOf(ProjectTemplateBox),
        string.Join(",", progressStepChecks.Where(x => x.Value.IsChecked == true).Select(x => x.Key).OrderBy(x => x)),
        string.Join(",", progressBoxes.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value.Text)));

    /// <summary>
    /// Returns true only when nothing has been saved and the two fingerprints differ by ordinal
    /// comparison. For example, the same text with saveSucceeded false gives false.
    /// </summary>
    public static bool RequiresDiscardConfirmation(string initialFingerprint, string currentFingerprint, bool saveSucceeded)
        => !saveSucceeded && !string.Equals(initialFingerprint, currentFingerprint, StringComparison.Ordinal);

    private void ShowSaveFailure(string message)
    {
        SaveFailureText.Text = message;
        SaveFailureCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// 入力を確かめ、問題が無ければプロジェクトへ反映する。問題があればその説明を返し、無ければ null。
    /// </summary>
    public static string ApplyChangesForSave(ProjectData project, string dataFolder, string name, string status, int priority,
        string priorityReason, string importance, string signedInUser, string targetEndDate, string finalEndDate,
        IEnumerable<string> selectedStepIds, IReadOnlyDictionary<string, int> progress = null,
        ProjectTemplateSettings templates = null, string selectedTemplateId = null, bool createSideEffects = true,
        ProjectManagementUsers memberRegistry = null, IEnumerable<int> selectedMemberIds = null, bool canEditMembers = false,
        PartnerMaster partners = null, string selectedPartnerCode = null, bool createBasicInfoForNew = false,
        int creatorUserId = 0, string summary = null, string kind = null)
    {
        // Blank step ids are dropped before they are stored or counted.
        var stepIds = selectedStepIds.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        // Validation runs on a temporary ProjectData, so input that fails this check leaves the
        // real project untouched.
        var invalid = ProgressDataService.Validate(new ProjectData
        {
            Name = name,
            Priority = priority,
            Importance = importance,
            Kind = kind ?? project.Kind,
            EndDate = targetEndDate,
            FinalEndDate = finalEndDate
        }, createBasicInfoForNew);
        if (invalid != null) return invalid;
        // Creating basic information needs a positive creator id, so 0 from the short constructors
        // is refused here.
        if (createBasicInfoForNew && creatorUserId <= 0)
            return "ログイン利用者IDを確認できないため保存できません。";
        if (createBasicInfoForNew)
        {
            // A kind that is blank, unknown or no longer in use blocks creating basic information.
            var kindItem = string.IsNullOrWhiteSpace(kind) ? null : ProjectKind.Current.Find(kind.Trim());
            if (kindItem == null || !kindItem.InUse)
                return ProjectRegistrationFlow.ExplainMissingKind();
        }
        // A status containing the completion word needs every counted step at 100.
        if (status.Trim().Contains("完了", StringComparison.Ordinal))
        {
            var settings = ProgressStepSettings.Load(dataFolder);
            // Counts the selected steps, or the project's defaults when none are selected. Active
            // steps are read from dataFolder's settings rather than from the screen's settings.
            IReadOnlyList<string> counted = stepIds.Count > 0
                ? stepIds
                : project.StepIdsOrDefault(settings.ActiveSteps.Select(step => step.Id).ToList());
            // Starts from the saved progress and overlays the submitted values clamped to 0 to
            // 100. For example, counted steps A and B with A at 100 and B at 90 are refused, as is
            // a counted step with no value.
            var candidateProgress = new Dictionary<string, int>(project.Progress, StringComparer.OrdinalIgnoreCase);
            if (progress != null)
                foreach (var item in progress)
                    candidateProgress[item.Key] = Math.Clamp(item.Value, 0, 100);
            if (counted.Where(settings.CountsToProgress)
                .Any(stepId => !candidateProgress.TryGetValue(stepId, out var value) || value < 100))
                return "完了にするには、進捗として集計する項目をすべて100％にしてください。";
        }

        project.Name = name.Trim();
        project.Status = status.Trim();
        project.Priority = priority;
        project.PriorityReason = priorityReason.Trim();
        project.Importance = importance;
        // A blank kind leaves the stored kind as it is.
        if (!string.IsNullOrWhiteSpace(kind))
            project.Kind = kind.Trim();
        // The creator is written only once, when it is still blank, so later edits by other users
        // do not change it.
        if (string.IsNullOrWhiteSpace(project.Creator))
            project.Creator = signedInUser?.Trim() ?? "";
        project.EndDate = targetEndDate;
        project.FinalEndDate = finalEndDate;
        if (createBasicInfoForNew)
        {
            // An id that already exists is kept, and a new BasicInfo copies the id that results.
            if (project.ProjectId == Guid.Empty)
                project.ProjectId = Guid.NewGuid();
            project.BasicInfo ??= new BasicInfoData
            {
                BasicInfoId = Guid.NewGuid(),
                ProjectId = project.ProjectId,
                CreatorUserId = creatorUserId,
                PublishedMemberUserIds = new List<int>()
            };
            project.BasicInfo.Summary = summary?.Trim() ?? "";
            // The creation time is stamped once, in round-trip "o" format, and is never
            // overwritten afterwards.
            if (string.IsNullOrWhiteSpace(project.CreatedAt))
                project.CreatedAt = DateTimeOffset.Now.ToString("o");
            var basicInfoError = ProgressDataService.ValidateBasicInfo(project, true);
            if (basicInfoError != null) return basicInfoError;
            ProjectHierarchyCompatibility.InitializeNewProjectWholeChat(project);
        }
        else if (summary != null && project.BasicInfo != null)
        {
            project.BasicInfo.Summary = summary.Trim();
        }
        project.ProgressStepIds = stepIds;
        // Members change only for an editor with a registry. Otherwise the stored members remain
        // as they are.
        if (canEditMembers && memberRegistry != null)
        {
            project.Members = memberRegistry.SelectMembers(selectedMemberIds ?? Array.Empty<int>(), project.Members);
            memberRegistry.SaveChosen(selectedMemberIds ?? Array.Empty<int>(), null);
        }
        if (partners != null)
        {
            // An empty code clears the customer name, and a code found in the ledger sets the
            // ledger name. A code that is not found keeps the existing customer text, which fits
            // the history item in the partner box.
            var code = (selectedPartnerCode ?? "").Trim();
            var partner = code.Length == 0 ? null : partners.Find(code);
            project.PartnerCode = code;
            if (partner != null)
                project.Customer = partner.DisplayName;
            else if (code.Length == 0)
                project.Customer = "";
        }
        if (progress != null)
            foreach (var item in progress)
                project.SetProgress(item.Key, item.Value);
        // Is false when a persistAsync callback exists, and then the caller's flow records the
        // template use after persisting.
        if (createSideEffects)
        {
            ProjectFolder.EnsureFor(dataFolder, project);
            if (templates != null && !string.IsNullOrWhiteSpace(selectedTemplateId))
                templates.Use(selectedTemplateId, dataFolder);
        }
        return null;
    }

    /// <summary>画面の中から Tag が一致する TextBox を探す</summary>
    private static TextBox FindTaggedTextBox(DependencyObject parent, string tag)
    {
        // Searches depth first and returns the first TextBox whose Tag matches. Before the window
        // is loaded the visual tree is empty, so the result is null.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox box && string.Equals(box.Tag?.ToString(), tag, StringComparison.Ordinal))
                return box;
            var found = FindTaggedTextBox(child, tag);
            if (found != null) return found;
        }
        return null;
    }

    private void EndDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePastEndDateColor();
    }

    private void UpdatePastEndDateColor()
    {
        // Returns when either control is not yet assigned.
        if (EndDatePicker == null || EndDateLabel == null) return;

        var selectedDate = EndDatePicker.SelectedDate;
        // Only dates strictly before today count as past, so today itself keeps the normal colour.
        var isPast = selectedDate.HasValue && selectedDate.Value.Date < DateTime.Today;
        // The picker's inner text box comes from its template and may be missing before the
        // template is applied, so it is coloured only when found.
        var textBox = EndDatePicker.Template?.FindName("PART_TextBox", EndDatePicker) as System.Windows.Controls.Primitives.DatePickerTextBox;
        if (isPast)
        {
            var brush = (Brush)FindResource("NgInk");
            EndDateLabel.Foreground = brush;
            EndDatePicker.Foreground = brush;
            if (textBox != null) textBox.Foreground = brush;
        }
        else
        {
            // Clearing the local values, rather than setting a colour, lets the style or inherited
            // foreground apply again.
            EndDateLabel.ClearValue(TextBlock.ForegroundProperty);
            EndDatePicker.ClearValue(Control.ForegroundProperty);
            textBox?.ClearValue(Control.ForegroundProperty);
        }
    }

    /// <summary>
    /// 自社の取引先コードと表示名を引く。
    /// </summary>
    private void ShowCommonHeaderIdentity()
    {
        var ownCode = partnerMaster.DefaultOwnCompanyCode();
        var ownName = partnerMaster.Find(ownCode)?.DisplayName;
    }

    /// <summary>新規と編集で表示を切り替える</summary>
    private void ConfigureFigmaVisualState()
    {
        // A new project shows the create layout and hides the explorer column, splitter and
        // toggle. An existing project shows the basic layout and its number.
        FigmaCreateLayout.Visibility = isNew ? Visibility.Visible : Visibility.Collapsed;
        FigmaBasicLayout.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;
        SaveButton.Content = isNew ? "新規プロジェクト登録" : "変更を保存";
        if (isNew)
        {
            ExplorerColumn.Width = new GridLength(0);
            ExplorerColumn.MinWidth = 0;
            ExplorerSplitter.Visibility = Visibility.Collapsed;
            ExplorerToggle.Visibility = Visibility.Collapsed;
            return;
        }

        // A blank project number is replaced by an explanatory sentence instead of an empty field.
        var number = string.IsNullOrWhiteSpace(project.ProjectNumber)
            ? "番号は保存済みの台帳から表示します"
            : project.ProjectNumber;
        FigmaBasicIdentityText.Text = number;
    }
}
}
