/*
 * Builds one workspace screen whose content and actions are supplied by its owner. The owner
 * assigns the Action properties and then calls Show and the other Show and Set methods to redraw
 * each section. Button clicks go to whichever delegate is set at the moment of the click. Buttons
 * registered through Wire, and the AI expand button, are collapsed on Loaded if their delegate is
 * still null, so handlers must be assigned before the control loads. Unsaved edits are found by
 * comparing a joined snapshot of the inputs with the one stored by MarkFieldsSaved; GuardClose and
 * TakeCloseAfterSave use this to save first and close afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Application.Shell;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>
/// 表紙・L・M・S・登録前の表紙が共に使う作業画面。中身は持ち主の画面が Show と各 *Clicked で決める。
/// 押し口の決まっていないボタンは出さない。
/// </summary>
public partial class HierarchyWorkspaceView : UserControl
{
    private readonly HierarchyLevel level;
    /// <summary>
    /// Pairs each optional button with a getter for its delegate. The getter is read at click time
    /// and on Loaded rather than captured once, so delegates assigned after construction still take
    /// effect.
    /// </summary>
    private readonly List<(Button Button, Func<Delegate?> Handler)> optional = new();
    /// <summary>
    /// Holds the snapshot taken by the last MarkFieldsSaved call; GuardClose compares the current
    /// Fields() against it.
    /// </summary>
    private string savedFields = "";
    /// <summary>
    /// Set by GuardClose when the user chooses to save on close, then read and cleared once by
    /// TakeCloseAfterSave.
    /// </summary>
    private bool closeAfterSave;
    /// <summary>
    /// Holds the callback given to ShowChatModeSwitch; until it is set, the mode button does
    /// nothing.
    /// </summary>
    private Action<bool>? changeChatMode;
    private int projectMemberCount;

    public HierarchyWorkspaceView(HierarchyLevel level, HierarchyControlIds ids)
    {
        InitializeComponent();
        this.level = level;
        // Each delegate is passed as a lambda rather than its value, because the properties are
        // still null here and the owner assigns them later.
        Wire(ProjectLinkButton, () => ProjectLinkClicked);
        Wire(NameLinkButton, () => NameLinkClicked);
        Wire(MembersButton, () => MembersClicked);
        Wire(CreateChildButton, () => CreateChildClicked);
        Wire(ScheduleButton, () => ScheduleClicked);
        Wire(BoardButton, () => BoardClicked);
        Wire(FileRegisterButton, () => FileRegisterClicked);
        Wire(UrlRegisterButton, () => UrlRegisterClicked);
        Wire(SharedFolderButton, () => SharedFolderClicked);
        Wire(ProcessFolderButton, () => ProcessFolderClicked);
        Wire(ProjectTrashButton, () => ProjectTrashClicked);
        Wire(HistoryButton, () => HistoryClicked);
        Wire(ReportInputButton, () => ReportInputClicked);
        Wire(ReportListButton, () => ReportListClicked);
        Wire(RegisterButton, () => RegisterClicked);
        Wire(CloseButton, () => CloseClicked);
        // Delete and save bypass Wire, so they stay visible even when no handler is assigned, and
        // clicking them then does nothing.
        DeleteTaskButton.Click += (_, _) => DeleteTaskClicked?.Invoke();
        SaveButton.Click += (_, _) => SaveClicked?.Invoke();
        // Blank memo text is ignored; otherwise the trimmed text is passed on. The input box is
        // not cleared here.
        MemoAddButton.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(MemoInput.Text)) MemoAddRequested?.Invoke(MemoInput.Text.Trim()); };
        // Requests the opposite of the current WholeChat. WholeChat itself is only changed by the
        // owner.
        ChatModeButton.Click += (_, _) => changeChatMode?.Invoke(!WholeChat);
        // The timeline builds its own panel, and hosting its Element here places it inside the
        // status area.
        StatusTimelineHost.Content = StatusTimeline.Element;
        StatusTimeline.MiddleOpened = (majorId, middleId) => MiddleOpened?.Invoke(majorId, middleId);
        // The main and the side chat panels both send through the same ChatSendRequested delegate.
        foreach (var panel in new[] { MemberChat, SideMemberChat })
            panel.SendRequested = (text, to) => ChatSendRequested?.Invoke(text, to);
        // The AI expand button is created in code and added to optional, so it is hidden on load
        // like the wired buttons when AiExpandClicked is unset.
        var expand = new Button { Content = "相談窓", Padding = new Thickness(8, 2, 8, 2) };
        expand.Click += (_, _) => AiExpandClicked?.Invoke();
        AiBox.AddHeaderButton(expand);
        optional.Add((expand, () => AiExpandClicked));

        // 作業の段ごとに、使わない欄をしまう。
        bool task = level is HierarchyLevel.Large or HierarchyLevel.Middle or HierarchyLevel.Small;
        // Only the Project level shows the status panel.
        StatusPanel.Visibility = level == HierarchyLevel.Project ? Visibility.Visible : Visibility.Collapsed;
        OverviewInput.IsReadOnly = !task;
        EditPanel.Visibility = Visibility.Collapsed;
        NameLinkButton.Visibility = Visibility.Collapsed;
        // Complete, force and resolve start hidden; a state component such as ProjectStateUi shows
        // the ones it needs.
        CompleteButton.Visibility = ForceButton.Visibility = ResolveButton.Visibility = Visibility.Collapsed;
        // 表紙の「保存」は基本情報の編集を開く。
        if (!task) SaveButton.Content = "基本情報を編集";
        MemoEntry.Visibility = Visibility.Collapsed;
        // Hiding waits for Loaded so the owner can assign handlers after construction. A handler
        // assigned after load does not bring its button back.
        Loaded += (_, _) => ShowAssignedButtons();
        ApplyIds(ids);
    }

    // 画面からの押し口
    public Action? ProjectLinkClicked { get; set; }
    public Action? NameLinkClicked { get; set; }
    public Action? MembersClicked { get; set; }
    public Action? CreateChildClicked { get; set; }
    public Action<Guid>? ChildOpened { get; set; }
    public Action<Guid>? ShareClicked { get; set; }
    public Action<Guid, Guid>? MiddleOpened { get; set; }
    public Action? ScheduleClicked { get; set; }
    public Action? BoardClicked { get; set; }
    public Action? FileRegisterClicked { get; set; }
    public Action? UrlRegisterClicked { get; set; }
    public Action? SharedFolderClicked { get; set; }
    public Action? ProcessFolderClicked { get; set; }
    public Action? ProjectTrashClicked { get; set; }
    public Action? HistoryClicked { get; set; }
    public Action? ReportInputClicked { get; set; }
    public Action? ReportListClicked { get; set; }
    public Action? RegisterClicked { get; set; }
    public Action? CloseClicked { get; set; }
    public Action? DeleteTaskClicked { get; set; }
    public Action? SaveClicked { get; set; }
    public Action? AiExpandClicked { get; set; }
    public Action<string>? MemoAddRequested { get; set; }
    public Action<string>? LinkOpened { get; set; }
    public Action<string, IReadOnlyList<string>>? ChatSendRequested { get; set; }
    /// <summary>
    /// The AI properties read and write AiBox directly, so the view keeps no copy of its own.
    /// </summary>
    public Func<string, Task<string>>? AiSendRequested { get => AiBox.SendRequested; set => AiBox.SendRequested = value; }
    public Action<string>? AiWorkspaceRequested { get => AiBox.WorkspaceRequested; set => AiBox.WorkspaceRequested = value; }

    public ProjectStatusTimeline StatusTimeline { get; } = new();

    /// <summary>子の行の持ち分を押して直せるか。</summary>
    public bool CanEditShare { get; set; }
    /// <summary>
    /// The owner sets this value. ShowChat reads it for the title, and the mode button reads it to
    /// request the opposite mode.
    /// </summary>
    public bool WholeChat { get; set; }
    /// <summary>メンバーチャットを画面に出したか（閉じる時の既読に使う）。</summary>
    public bool MemberChatShown { get; private set; }

    public int ProjectMemberCount
    {
        get => projectMemberCount;
        // Setting the count also rewrites the members button label; a count of 3 gives メンバー（3）.
        set { projectMemberCount = value; MembersButton.Content = $"メンバー（{value}）"; }
    }

    private void Wire(Button button, Func<Delegate?> handler)
    {
        // The getter runs on every click, and a delegate that is not a plain Action is ignored.
        button.Click += (_, _) => (handler() as Action)?.Invoke();
        optional.Add((button, handler));
    }

    private void ShowAssignedButtons()
    {
        // This only collapses buttons. A button hidden here is never shown again by this method.
        foreach (var (button, handler) in optional)
            if (handler() is null) button.Visibility = Visibility.Collapsed;
    }

    /// <summary>"A|B,C" は A を UIA の名前に、残りを別名にする。</summary>
    private static void SetId(DependencyObject element, string ids)
    {
        // Blank ids leave the element untouched.
        if (string.IsNullOrWhiteSpace(ids)) return;
        var parts = ids.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var first = parts[0].Split(',', StringSplitOptions.TrimEntries);
        AutomationProperties.SetAutomationId(element, first[0]);
        // For "A,B|C", parts is ["A,B","C"], first is ["A","B"], the automation id is A and the
        // aliases are B,C. Empty pieces from the comma split are removed by the length filter.
        var aliases = first.Skip(1).Concat(parts.Skip(1)).Where(x => x.Length > 0).ToList();
        if (aliases.Count > 0) ControlContract.SetAliasIds(element, string.Join(",", aliases));
    }

    private void ApplyIds(HierarchyControlIds ids)
    {
        SetId(ProjectLinkButton, ids.ProjectLink);
        SetId(NameLinkButton, ids.NameLink);
        SetId(ExplorerToggle, ids.ExplorerToggle);
        SetId(CurrentInfoPanel, ids.CurrentInfo);
        SetId(NameInput, ids.NameInput);
        SetId(ResponsibleInput, ids.ResponsibleInput);
        SetId(ParticipantsInput, ids.ParticipantsInput);
        SetId(OverviewInput, ids.OverviewInput);
        SetId(DueInput, ids.DueInput);
        SetId(CreateChildButton, ids.CreateChild);
        SetId(ChildList, ids.ChildOpen);
        SetId(FileList, ids.Documents);
        SetId(FileRegisterButton, ids.FileRegister);
        SetId(ScheduleButton, ids.Schedule);
        SetId(PlannedStartInput, ids.ScheduleInput);
        SetId(CloseButton, ids.Close);
        SetId(SaveButton, ids.Save);
        SetId(MembersButton, ids.Members);
        // The AI box takes its own set of ids, including an alias for its workspace input.
        AiBox.SetIds(ids.AiExpand, ids.AiInput, ids.AiWorkspaceInputAlias, ids.AiSend, ids.AiWorkspaceOpen);
    }

    /// <summary>画面の中身を描き直す。self が null なら表紙（自分の欄なし）。</summary>
    public void Show(string levelLabel, string projectName, HierarchyProjectInfo info, HierarchySelfInfo? self,
        string overview, string overviewLabel, string childTitle, string createChildText,
        IReadOnlyList<HierarchyChildItem> children, string filesLabel, IReadOnlyList<string> files, bool childLimitReached)
    {
        // Every call rewrites all sections, so the owner calls Show again after any change.
        LevelText.Text = levelLabel;
        ProjectLinkButton.Content = projectName;
        // Blank parts are dropped before joining, and Label returns empty for blank values, so
        // missing info leaves no stray separators.
        ProjectInfoText.Text = string.Join("　", new[]
        {
            info.Attribute, Label("作成", info.Creator), Label("終了", info.EndDate),
            Label("お客さま", string.Join(" ", new[] { info.CustomerName, info.CustomerContact, info.CustomerPhone }.Where(x => !string.IsNullOrWhiteSpace(x)))),
            Label("重要度", info.Importance),
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // A null self, as on the cover, hides the name link and clears the self line.
        if (self is null)
        {
            NameLinkButton.Visibility = Visibility.Collapsed;
            SelfInfoText.Text = "";
        }
        else
        {
            NameLinkButton.Content = self.Name;
            NameLinkButton.Visibility = Visibility.Visible;
            NameLabel.Text = self.NameLabel;
            DueLabel.Text = self.DueLabel;
            SelfInfoText.Text = string.Join("　", new[]
            {
                $"{self.Badge} {self.NameLabel}：{self.Name}", Label("責任者", self.Responsible),
                Label("参加", string.Join("、", self.Members)), Label(self.DueLabel, self.DueDate),
                Label("重要度", self.Importance), Label("着手予定", self.PlannedStart), self.PlannedStartNote, self.PeriodNote,
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
        OverviewLabel.Text = overviewLabel;
        OverviewInput.Text = overview;
        ChildTitle.Text = childTitle;
        CreateChildButton.Content = createChildText;
        // When the child limit is reached, the button stays visible but is disabled and given a
        // tooltip.
        CreateChildButton.IsEnabled = !childLimitReached;
        CreateChildButton.ToolTip = childLimitReached ? "これ以上は足せません。" : null;
        if (string.IsNullOrEmpty(createChildText)) CreateChildButton.Visibility = Visibility.Collapsed;
        // Rows are rebuilt from scratch. ChildRow reads CanEditShare while building, so set it
        // before calling Show.
        ChildList.Children.Clear();
        foreach (var child in children) ChildList.Children.Add(ChildRow(child));
        FilesLabel.Text = filesLabel + "の資料";
        FileList.Children.Clear();
        foreach (var file in files) FileList.Children.Add(new TextBlock { Text = file });
        // An empty file list shows a placeholder line instead.
        if (files.Count == 0) FileList.Children.Add(new TextBlock { Text = "まだありません。" });
    }

    /// <summary>
    /// Gives an empty string for a blank value so callers can filter it out; Label("期日", " 5/1 ")
    /// gives "期日 5/1".
    /// </summary>
    private static string Label(string label, string? value) => string.IsNullOrWhiteSpace(value) ? "" : label + " " + value.Trim();

    private FrameworkElement ChildRow(HierarchyChildItem child)
    {
        // In the DockPanel, the share is docked right, the status mark left, and the open button
        // is added last so it fills the remaining width.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
        if (child.ShareText.Length > 0)
        {
            FrameworkElement share;
            // The share is a clickable button only when editing is allowed and the child is not
            // deleted; otherwise it is plain text.
            if (CanEditShare && !child.Deleted)
            {
                var button = new Button { Content = child.ShareText, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(6, 0, 0, 0) };
                button.Click += (_, _) => ShareClicked?.Invoke(child.Id);
                share = button;
            }
            else share = new TextBlock { Text = child.ShareText, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(share, Dock.Right);
            row.Children.Add(share);
        }
        if (child.StatusMark.Length > 0)
        {
            var mark = new TextBlock { Text = "【" + child.StatusMark + "】", Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            // StatusBrush is a resource key, so the mark's colour is looked up from resources
            // rather than fixed.
            mark.SetResourceReference(TextBlock.ForegroundProperty, child.StatusBrush);
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
        }
        // Only non-empty items are joined; a child with 2 members that is overdue shows 2人 and
        // 期日超過 among them.
        var card = string.Join("　", new[]
        {
            Label("責任者", child.Responsible), child.MemberCount > 0 ? $"{child.MemberCount}人" : "",
            Label("期日", child.DueDate), child.Overdue ? "期日超過" : "", Label("重要度", child.Importance), child.PeriodNote,
        }.Where(x => x.Length > 0));
        var open = new Button
        {
            Content = new StackPanel { Children = { new TextBlock { Text = child.Label, FontWeight = FontWeights.SemiBold }, new TextBlock { Text = card, FontSize = 11 } } },
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 2, 6, 2),
        };
        open.Click += (_, _) => ChildOpened?.Invoke(child.Id);
        row.Children.Add(open);
        return row;
    }

    public void ShowAiMessage(string text) => AiBox.ShowMessage(text);

    public void SetExplorerVisible(bool visible)
    {
        // Showing restores a fixed width of 260, not any width the user dragged the splitter to.
        ExplorerColumn.Width = visible ? new GridLength(260) : new GridLength(0);
        ExplorerSplitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>名前を押すと、直す欄を開け閉めする。</summary>
    public void ToggleEditPanel() =>
        EditPanel.Visibility = EditPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The six inputs are joined with the unit separator, so text moving from one field to its
    /// neighbour still changes the snapshot. The memo input is not included.
    /// </summary>
    private string Fields() => string.Join("\u001f", NameInput.Text, ResponsibleInput.Text, ParticipantsInput.Text, OverviewInput.Text, DueInput.Text, PlannedStartInput.Text);

    /// <summary>いま出ている入力を「保存済み」として覚える。</summary>
    public void MarkFieldsSaved() => savedFields = Fields();

    /// <summary>閉じる前の保存から呼ばれたか。読んだら戻す。</summary>
    public bool TakeCloseAfterSave()
    {
        // Read and clear, so one save triggers at most one close.
        var value = closeAfterSave;
        closeAfterSave = false;
        return value;
    }

    /// <summary>直しかけのまま閉じる時に、保存するか聞く。保存するなら閉じるのを止め、保存の後で閉じる。</summary>
    public void GuardClose(Window owner, CancelEventArgs e, Action save)
    {
        // Nothing is asked when saving is disabled, as after ShowDeleted, or when the inputs match
        // the last saved snapshot.
        if (!SaveButton.IsEnabled || Fields() == savedFields) return;
        var answer = MessageBox.Show(owner, "直した内容がまだ保存されていません。保存しますか？", owner.Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // No lets the window close without saving.
        if (answer == MessageBoxResult.No) return;
        // Yes and Cancel both stop this close; only Yes goes on to save.
        e.Cancel = true;
        if (answer != MessageBoxResult.Yes) return;
        // The flag is set before save() so the owner's save path can call TakeCloseAfterSave and
        // close the window once saving succeeds.
        closeAfterSave = true;
        save();
    }

    /// <summary>削除済みの物は見るだけにする。</summary>
    public void ShowDeleted()
    {
        DeletedText.Visibility = Visibility.Visible;
        // Save and child creation are disabled and every input becomes read-only; the disabled
        // save also makes GuardClose skip its question.
        SaveButton.IsEnabled = CreateChildButton.IsEnabled = false;
        CompleteButton.Visibility = ForceButton.Visibility = ResolveButton.Visibility = DeleteTaskButton.Visibility = Visibility.Collapsed;
        foreach (var input in new[] { NameInput, ResponsibleInput, ParticipantsInput, OverviewInput, DueInput, PlannedStartInput, MemoInput })
            input.IsReadOnly = true;
    }

    /// <summary>状態の表示。完了・強制・解決のボタンは状態を扱う部品が出し入れする。</summary>
    public void ShowState(ProjectTaskDisplayState display, ProjectTaskStateInfo? state)
    {
        // Problem appends the problem text after a colon when there is one. Any state not listed,
        // such as Normal, shows as in progress.
        StateText.Text = display switch
        {
            ProjectTaskDisplayState.NotStarted => "未着手",
            ProjectTaskDisplayState.Problem => "問題発生中" + (string.IsNullOrWhiteSpace(state?.ProblemText) ? "" : "：" + state!.ProblemText),
            ProjectTaskDisplayState.Completed => "完了",
            ProjectTaskDisplayState.ForceCompleted => "強制完了",
            _ => "進行中",
        };
    }

    /// <summary>表紙の掲示板の横に、チャットの相手と未読の数を出す。</summary>
    public void SetProjectChats(string chatPeople, string members, int unread, int wholeUnread)
    {
        // Unread counts are appended only when above zero.
        ChatTitle.Text = $"チャット　{chatPeople}" + (unread > 0 ? $"（未読 {unread}）" : "");
        SideChatTitle.Text = $"メンバー　{members}" + (wholeUnread > 0 ? $"（未読 {wholeUnread}）" : "");
    }

    public void SetBoardUnread(bool unread) => BoardButton.Content = unread ? "掲示板 ●" : "掲示板";

    public void ShowChat(IReadOnlyList<ProjectChatMessage> chat, IReadOnlyList<string> who, int unread, bool canPost, string person)
    {
        var title = (WholeChat ? "全体チャット" : "メンバーチャット") + (unread > 0 ? $"（未読 {unread}）" : "");
        // ShowChat overwrites both titles, replacing what SetProjectChats wrote.
        ChatTitle.Text = SideChatTitle.Text = title;
        MemberChat.Show(chat, who, canPost, person);
        SideMemberChat.Show(chat, who, canPost, person);
        MemberChatShown = true;
    }

    /// <summary>全体／個別の切り替え。変えられない人には今の方式だけを見せる。</summary>
    public void ShowChatModeSwitch(bool whole, bool canChange, Action<bool> change)
    {
        // The callback is stored for the mode button to use later.
        changeChatMode = change;
        ChatModePanel.Visibility = Visibility.Visible;
        ChatModeText.Text = whole ? "いまは全体チャットです。" : "いまは個別チャットです。";
        ChatModeButton.Content = whole ? "個別チャットにする" : "全体チャットにする";
        ChatModeButton.Visibility = canChange ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ShowLinks(IReadOnlyList<ProjectTaskLink> links)
    {
        LinkList.Children.Clear();
        foreach (var link in links)
        {
            // Shows the name, or the URL when the name is blank; the tooltip always holds the URL.
            var button = new Button { Content = string.IsNullOrWhiteSpace(link.Name) ? link.Url : link.Name, ToolTip = link.Url, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 0, 2) };
            button.Click += (_, _) => LinkOpened?.Invoke(link.Url);
            LinkList.Children.Add(button);
        }
        if (links.Count == 0) LinkList.Children.Add(new TextBlock { Text = "まだありません。" });
    }

    public void ShowMemos(IReadOnlyList<ProjectTaskMemo> memos, bool canAdd)
    {
        MemoList.Children.Clear();
        foreach (var memo in memos)
            MemoList.Children.Add(new TextBlock { Text = $"{memo.Text}　（{memo.By} {memo.At}）", TextWrapping = TextWrapping.Wrap });
        if (memos.Count == 0) MemoList.Children.Add(new TextBlock { Text = "まだありません。" });
        // The memo entry starts collapsed in the constructor and appears only when adding is
        // allowed.
        MemoEntry.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
    }
}
