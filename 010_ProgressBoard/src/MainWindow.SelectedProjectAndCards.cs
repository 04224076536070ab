/*
 * Builds the selected-project panel and the per-project board cards for the main window, and
 * routes their clicks to the project, schedule, document and task screens. Selecting a project
 * stores it in selectedProject and selectedProjectName, prepares the consultation service for it,
 * and then calls ApplyView to rebuild the board. MiniBar, OpenButtons, OldProjectCard and Stopped
 * each build UI for one ProjectRow. Chat messages go to the project-specific AI when a project is
 * selected and to a screen-level sender otherwise. Pinning changes the current person's
 * personalOrder, saves it at once, and switches the sort to Personal when a project is pinned.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ProgressBoard;

public partial class MainWindow : Window, Controls.ICommonHeaderNavigator
{
    // 選択したプロジェクトの全体進捗と工程入口をSCR-006へ表示する。
    private void ShowSelectedProject(ProjectData project)
    {
        // Today's date is passed into the projection along with the shared steps, so the attention
        // states and percentages reflect the day the panel is drawn.
        var main = ProjectMainProgressProjection.Build(project, steps, DateOnly.FromDateTime(DateTime.Today));
        SelectedProjectPanel.Visibility = Visibility.Visible;
        SelectedProjectTitle.Text = project.Name;
        SelectedProjectProgressText.Text = $"プロジェクト全体進捗 {main.OverallPercent}%";
        SelectedProjectProgressBar.Value = main.OverallPercent;
        // Both panels are cleared before they are refilled, so calling this again for the same or
        // another project does not pile up duplicate rows.
        SelectedMajorButtons.Children.Clear();
        SelectedMajorSchedule.Children.Clear();
        foreach (var major in main.Majors)
        {
            var button = new Button(); button.Content = $"{major.Name}  {major.ProgressPercent}%";
            button.Tag = major.MajorId; button.Style = (Style)FindResource("NwsButton");
            button.Margin = new Thickness(0, 0, 7, 7);
            // The "N" format writes the GUID as 32 hex digits with no hyphens, so the id is
            // "S006-L-" followed by those 32 characters.
            AutomationProperties.SetAutomationId(button, "S006-L-" + major.MajorId.ToString("N"));
            // The lambda captures this iteration's major, so each button opens its own major
            // rather than the last one in the loop.
            button.Click += (_, _) => OpenMajor(project, major.MajorId, this);
            SelectedMajorButtons.Children.Add(button);
            // Problem and Overdue share NgInk, DueSoon gets WarnInk and Complete gets OkInk. Any
            // other attention value falls through to Brand.
            var color = major.Attention is ProjectHierarchyAttention.Problem or ProjectHierarchyAttention.Overdue ? "NgInk"
                : major.Attention == ProjectHierarchyAttention.DueSoon ? "WarnInk"
                : major.Attention == ProjectHierarchyAttention.Complete ? "OkInk" : "Brand";
            var row = new Grid
            {
                Margin = new Thickness(0, 0, 0, 5)
            };
            // Three columns: a fixed 180 for the name, a star column that the bar fills, and a
            // fixed 120 for the due date. The bar's length does not track progress; only its
            // colour changes.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            row.Children.Add(new TextBlock { Text = major.Name, TextTrimming = TextTrimming.CharacterEllipsis });
            var bar = new Border { Background = R(color), Height = 10, CornerRadius = new CornerRadius(5), Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(bar, 1); row.Children.Add(bar);
            // A null, empty or whitespace-only due date shows the 期限未設定 placeholder instead of a
            // blank cell.
            var due = new TextBlock { Text = string.IsNullOrWhiteSpace(major.DueDate) ? "期限未設定" : major.DueDate, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(due, 2); row.Children.Add(due);
            SelectedMajorSchedule.Children.Add(row);
        }
        // With no majors, both panels get a placeholder line so neither is left empty.
        if (main.Majors.Count == 0)
        {
            SelectedMajorButtons.Children.Add(Text("Lタスクはまだありません。", 12));
            SelectedMajorSchedule.Children.Add(Text("工程に表示するLタスクはまだありません。", 12));
        }
    }

    /// <summary>
    /// Sets the selection and draws the panel directly before ApplyView. Unlike SelectProject, it
    /// does not call InitializeSevenFor.
    /// </summary>
    internal void ShowSelectedProjectForEvidence(ProjectData project)
    {
        selectedProject = project;
        selectedProjectName = project.Name;
        ShowSelectedProject(project);
        ApplyView();
    }

    /// <summary>
    /// A project opened from the board becomes the selected one: ApplyView puts its panel under its
    /// card, and the board's 削除, AI相談 and the agent act on it.
    /// </summary>
    private void SelectProject(ProjectData project)
    {
        selectedProject = project;
        selectedProjectName = project.Name;
        // The consultation service is prepared for the new project before ApplyView, so the status
        // and the ask button already reflect this selection.
        InitializeSevenFor(project);
        ApplyView();
    }

    private void SelectedProjectCover_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while no project is selected.
        if (selectedProject is not null) OpenProject(selectedProject);
    }

    private void SelectedProjectSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (selectedProject is not null) OpenSchedule(selectedProject);
    }

    private void InitializeSevenFor(ProjectData project)
    {
        var login = App.BrokerLogin; var service = App.SevenConsultation;
        // With no login or no service, the status is still refreshed, so the chat log shows the
        // login prompt instead of older text.
        if (login is null || service is null) { RefreshSevenStatus(); return; }
        // The "D" format passes the project id as the hyphenated 36-character GUID string.
        service.Initialize(login.Session.Handle, login.Session.UserId, login.Session.Generation, project.ProjectId.ToString("D"));
        RefreshSevenStatus();
    }

    /// <summary>
    /// Both input accessors return the same ScreenAiChat.Input box, and status text written through
    /// SevenStatusText lands in the chat's log block.
    /// </summary>
    private TextBox ScreenAiChatInput => ScreenAiChat.Input;
    private TextBox ScreenAiWorkspaceInput => ScreenAiChat.Input;
    private TextBlock SevenStatusText => ScreenAiChat.Log;

    private void ConnectScreenAiChat()
    {
        ScreenAiChat.SendRequested = SendScreenAiAsync;
        SevenAskButton.SetResourceReference(StyleProperty, "NwsButton");
        AutomationProperties.SetAutomationId(SevenAskButton, "CTRL-CURRENT-MainWindow-010");
        AutomationProperties.SetHelpText(SevenAskButton, "SCR-006からAI相談を開く（S006-AI）");
        SevenAskButton.Click += SevenAsk_Click;
        ScreenAiChat.AddHeaderButton(SevenAskButton);
        // The first message is chosen once, from whether a broker login exists when the chat is
        // connected.
        ScreenAiChat.ShowMessage(App.BrokerLogin is null
            ? "共通入口からログインし、プロジェクトを選ぶと相談できます。"
            : "プロジェクトを選ぶと、そのプロジェクトについて相談できます。");
    }

    private void RefreshSevenStatus()
    {
        var status = App.SevenConsultation?.Status;
        var hasProject = selectedProject is not null;
        // Sending stays enabled in every state because a message with no selected project goes to
        // the screen-level sender. Only SevenAskButton is gated.
        ScreenAiChat.CanSend = true;
        if (status is null)
        {
            SevenStatusText.Text = "共通入口からログインすると相談できます。";
            SevenAskButton.IsEnabled = false;
            return;
        }
        SevenStatusText.Text = hasProject
            ? "このプロジェクトについて AI に相談できます。"
            : "この画面の使い方を聞けます。プロジェクトを選ぶと、そのプロジェクトについても相談できます。";
        // The ask button needs both the service's CanAsk and a selected project.
        SevenAskButton.IsEnabled = status.CanAsk && selectedProject is not null;
    }

    /// <summary>
    /// The delegate's argument is ignored. The message is read from the chat input and trimmed, and
    /// an empty result returns a prompt without sending anything.
    /// </summary>
    private async Task<string> SendScreenAiAsync(string _)
    {
        // selectedProject is copied to a local first, so a selection change during the await
        // cannot switch which project the reply belongs to.
        var project = selectedProject;
        var message = ScreenAiChatInput.Text.Trim();
        if (message.Length == 0) return "AIへ送る内容を入力してください。";
        if (project is null) return await ScreenAiSender.SendAsync(ScreenAiChat.NotesScreenId, message);
        try
        {
            var result = await ProjectAiChatComposition.Current.SendAsync(project, message, CancellationToken.None);
            // A sent message returns the AI's Answer. Otherwise SafeMessage is shown instead.
            return result.Sent ? result.Answer : result.SafeMessage;
        }
        catch (OperationCanceledException) { return "AI送信を取り消しました。入力は残しています。"; }
        catch (TimeoutException) { return "AI応答が時間切れです。入力は残しています。"; }
        catch { return "AIを利用できません。入力は残しています。"; }
    }

    private void ScreenAiWorkspaceOpen_Click(object sender,RoutedEventArgs e)
    {
        // Without a selection, the hint is written into the chat log and no window opens.
        if(selectedProject is null){SevenStatusText.Text="先に対象プロジェクトを選んでください。";return;}
        // Opens a modal workspace owned by this window and pre-filled with whatever is in the chat
        // input.
        new ProjectAiChatWindow(selectedProject,prefill:ScreenAiWorkspaceInput.Text){Owner=this}.ShowDialog();
    }

    private async void SevenAsk_Click(object sender,RoutedEventArgs e)
    {
        // The conditions are checked again at click time; if they fail, the status is refreshed so
        // the button and text match the current state.
        if (selectedProject is null || App.SevenConsultation is null) { RefreshSevenStatus(); return; }
        var input = new TextInputWindow("独立確認してほしい内容を入力してください。") { Owner = this, Title = "AIエージェント1へ相談" };
        // A cancelled dialog or blank input leaves everything unchanged.
        if (input.ShowDialog() != true || string.IsNullOrWhiteSpace(input.Value)) return;
        // The button stays disabled while Ask runs on a worker thread. RefreshSevenStatus
        // afterwards re-enables it according to CanAsk and the selection.
        SevenAskButton.IsEnabled = false;
        var result = await Task.Run(() => App.SevenConsultation.Ask(input.Value));
        RefreshSevenStatus();
        // An accepted result shows BusinessAnswer with an Information icon; otherwise Reason is
        // shown with a Warning icon.
        MessageBox.Show(this, result.Accepted ? result.BusinessAnswer : result.Reason,
            "AIエージェント1", MessageBoxButton.OK, result.Accepted ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private FrameworkElement MiniBar(ProjectRow row)
    {
        var percent = ProjectProgressShare.OfProject(row.Project, steps);
        var back = new Border { Background = R("LineStrong") };
        // At 100 percent or more the fill turns OkInk; below that it uses Brand.
        var front = new Border { Background = R(percent >= 100 ? "OkInk" : "Brand"), HorizontalAlignment = HorizontalAlignment.Left };
        // The ProgressBarHeight application resource must be a double, because it is cast
        // directly.
        var track = new Grid { Height = (double)System.Windows.Application.Current.FindResource("ProgressBarHeight"), VerticalAlignment = VerticalAlignment.Center };
        // The fill width is recomputed on every resize as track width × percent / 100. For
        // example, a 200-wide track at 35 percent gives a 70-wide fill.
        track.SizeChanged += (_, e) => front.Width = e.NewSize.Width * percent / 100;
        track.Children.Add(back); track.Children.Add(front);
        var host = new Grid { VerticalAlignment = VerticalAlignment.Center };
        host.ColumnDefinitions.Add(new ColumnDefinition());
        // A fixed 42-wide column on the right holds the percent label.
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        host.Children.Add(track);
        var label = new TextBlock { Text = $"{percent}%", FontSize = 11, Foreground = R("InkSub"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1); host.Children.Add(label);
        return host;
    }

    private StackPanel OpenButtons(ProjectRow row)
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        // This local helper gives each button its automation id and click action, then adds it to
        // the row in call order.
        void Add(string label, string screenElementId, Action action)
        {
            var button = new Button { Content = label, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 7, 0) };
            AutomationProperties.SetAutomationId(button, screenElementId);
            button.Click += (_, _) => action();
            buttons.Children.Add(button);
        }

        Add("開く", "S006-OPEN-NORMAL", () => OpenProject(row.Project));
        Add("工程", "TASK-PROGRESS-SCR-006", () => OpenSchedule(row.Project));
        Add($"残件（{row.OpenTaskCount}）", "S006-OPEN-TASK", () => OpenFirstPendingTask(row.Project));
        // RankOf returns null when the project is not in this person's pinned list. That null
        // decides both the button label and the action.
        var myRank = personalOrder.RankOf(CurrentPerson, row.Project.Name);
        // A pinned project's button unpins it, and an unpinned project's button pins it. The rank
        // is read when the card is built, and MoveToTop rebuilds the board afterwards.
        Add(myRank is null ? "ピン留め" : $"ピンを外す（{myRank}位）", myRank is null ? "S006-PIN-ON" : "S006-PIN-OFF", () => MoveToTop(row.Project.Name, myRank is not null));

        // The red owner warning is added only when at least one owner is missing.
        var missing = OwnerCheck.MissingOwners(row.Project, steps).Count;
        if (missing > 0) buttons.Children.Add(new TextBlock
        {
            Text = $"　★責任者が未定 {missing}件",
            Foreground = R("NgInk"), FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        // CheckCustomer returns null when there is nothing to report, and then no notice is added.
        var notice = ProjectKind.CheckCustomer(row.Project.Kind, row.Project.Customer);
        if (notice is not null) buttons.Children.Add(new TextBlock
        {
            Text = "　" + notice, Foreground = R("NgInk"), VerticalAlignment = VerticalAlignment.Center
        });
        return buttons;
    }

    private void ToggleProject(string name)
    {
        // At most one project is open at a time. For example, if {A} is open, toggling B gives
        // {B}, and toggling B again gives {}.
        var wasOpen = openProjects.Contains(name);
        openProjects.Clear();
        if (!wasOpen) openProjects.Add(name);
        ApplyView();
    }

    private Border OldProjectCard(ProjectRow row)
    {
        var stack = new StackPanel();
        // TableGrid has eight columns, and cells 0 through 7 below fill each one.
        var grid = TableGrid();
        AddCell(grid, RankChip(row), 0);
        var priority = Text(row.PriorityText + "　" + row.DaysLeftText, 13);
        // An overdue project's priority and days-left text turns red and bold.
        if (row.IsOverdue)
        {
            priority.Foreground = R("NgInk");
            priority.FontWeight = FontWeights.Bold;
        }
        AddCell(grid, priority, 1);
        AddCell(grid, Text(row.Project.Name, 15, true), 2);
        var status = Text(row.Project.Status, 14);
        status.Foreground = R("InkSub");
        AddCell(grid, status, 3);
        AddCell(grid, Text(row.CreatorText, 14), 4);
        AddCell(grid, Text(row.EndDateText, 14), 5);
        AddCell(grid, Text(row.OpenTaskCount.ToString(), 14), 6);
        // A stopped project gets a ⚠ suffix, bold text and the WarnInk colour. Otherwise the text
        // uses InkSub.
        var updated = Text(row.LastUpdate.DisplayText + (row.LastUpdate.IsStopped ? " ⚠" : ""), 14, row.LastUpdate.IsStopped);
        updated.Foreground = R(row.LastUpdate.IsStopped ? "WarnInk" : "InkSub");
        AddCell(grid, updated, 7);
        stack.Children.Add(grid);
        var missingOwners = OwnerCheck.MissingOwners(row.Project, steps).Count;
        if (missingOwners > 0) stack.Children.Add(new TextBlock
        {
            Text = $"★責任者が未定 {missingOwners}件", Foreground = (Brush)FindResource("NgInk"),
            FontWeight = FontWeights.Bold, Margin = new Thickness(135, 8, 0, 0)
        });
        // ProgressBars.Build may return null, and then no bar row is added.
        var bars = ProgressBars.Build(row.Project, row.OpenTaskCount, steps, id => OpenDocument(row.Project, id), () => OpenSchedule(row.Project), true);
        if (bars is not null) stack.Children.Add(bars);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(135, 10, 0, 0) };
        var open = new Button { Content = "開く", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 7, 0) };
        var details = new Button { Content = "仕様", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 7, 0) };
        var tasks = new Button { Content = $"残件（{row.OpenTaskCount}）", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 7, 0) };
        var myRank = personalOrder.RankOf(CurrentPerson, row.Project.Name);
        // The pin button works the same way as in OpenButtons, with a tooltip that describes the
        // personal order.
        var pin = new Button { Content = myRank is null ? "ピン留め" : $"ピンを外す（{myRank}位）", Padding = new Thickness(14, 5, 14, 5), ToolTip = "自分だけの並びです。10個まで。ほかの人の並びは変わりません。" };
        pin.Click += (_, _) => MoveToTop(row.Project.Name, myRank is not null);
        buttons.Children.Add(open); buttons.Children.Add(details); buttons.Children.Add(tasks); buttons.Children.Add(pin);
        stack.Children.Add(buttons);
        var specs = Panel();
        var specStack = new StackPanel();
        specStack.Children.Add(Text("ボスからの仕様・機能", 14, true));
        foreach (var spec in row.Project.Specifications)
        {
            var line = Text("・" + spec, 14);
            line.Margin = new Thickness(4, 5, 0, 0);
            specStack.Children.Add(line);
        }
        // A blank folder is shown as ―.
        var place = Text("場所：" + (string.IsNullOrWhiteSpace(row.Project.Folder) ? "―" : row.Project.Folder), 12);
        place.Foreground = R("InkSub");
        specStack.Children.Add(place);
        specs.Child = specStack;
        stack.Children.Add(specs);
        var taskPanel = Panel();
        var taskStack = new StackPanel();
        taskStack.Children.Add(Text("終わっていない残件（タスク）", 14, true));
        var note = Text("クリックすると印が付きます。印は保存されません。", 12);
        note.Foreground = R("InkSub");
        taskStack.Children.Add(note);
        // A null task list is treated as empty.
        foreach (var task in row.Project.Tasks ?? [])
            taskStack.Children.Add(TaskCard(task));
        taskPanel.Child = taskStack;
        stack.Children.Add(taskPanel);
        // These handlers are attached only here because their lambdas use specs and taskPanel,
        // which must be declared first.
        open.Click += (_, _) => OpenProject(row.Project);
        details.Click += (_, _) => specs.Visibility = Toggle(specs.Visibility);
        tasks.Click += (_, _) => taskPanel.Visibility = Toggle(taskPanel.Visibility);
        return Card(stack);
    }

    private void MoveToTop(string projectName, bool alreadyIn)
    {
        // alreadyIn removes the project from the order; otherwise the project moves to the top.
        // The order is saved on each change.
        if (alreadyIn) personalOrder.Remove(CurrentPerson, projectName);
        else personalOrder.MoveToTop(CurrentPerson, projectName);
        personalOrder.Save();
        // Only pinning switches the sort to Personal. Unpinning keeps the current sort.
        if (!alreadyIn) SelectSort(ProjectSort.Personal);
        ApplyView();
    }

    private void PersonalOrder_Click(object sender, RoutedEventArgs e)
    {
        var window = new PersonalOrderWindow(personalOrder, CurrentPerson,
            boardData.Projects.Select(p => p.Name)) { Owner = this };
        // Chat requests from the dialog go out under screen id SCR-017, and the reply is shown in
        // the dialog's own status text.
        window.AiChatSendRequested += async (_, text) => window.StatusText.Text = await ScreenAiSender.SendAsync("SCR-017", text);
        window.AiWorkspaceOpenRequested += (_, text) => App.OpenScreenAiWorkspace(window, "SCR-017", text);
        window.ShowDialog();
        // If the dialog was closed without saving, nothing is reloaded.
        if (!window.Saved) return;
        // personalOrder is reloaded with PersonalOrder.Load, so the board picks up what the dialog
        // stored.
        personalOrder = PersonalOrder.Load();
        SelectSort(ProjectSort.Personal);
        ApplyView();
    }

    private void SelectSort(ProjectSort sort)
    {
        // The sort item is matched by comparing its Tag text to the enum name. If nothing matches,
        // the selection is left unchanged.
        foreach (var item in SortBox.Items)
            if (item is ComboBoxItem c && c.Tag?.ToString() == sort.ToString())
            { SortBox.SelectedItem = c; return; }
    }

    private void OpenDocument(ProjectData project, string stepId, Window owner = null)
    {
        // When legacy screens are not allowed, the project screen opens instead.
        // RefuseLegacyScreen can still stop the document window from opening.
        if (!App.LegacyScreensAllowed) { OpenProject(project); return; }
        if (App.RefuseLegacyScreen(this)) return;
        // The document folder is the directory of dataPath, or "." when GetDirectoryName returns
        // null. The callback saves through SaveWithConflictAsync(false, true).
        var window = new DocumentWindow(project, stepId, steps,
            Path.GetDirectoryName(dataPath) ?? ".", () => SaveWithConflictAsync(false, true)) { Owner = owner ?? this };
        window.ShowDialog();
        // Only a saved document triggers SaveAndRefresh.
        if (window.Saved) SaveAndRefresh();
    }

    private void OpenFirstPendingTask(ProjectData project)
    {
        if (!App.LegacyScreensAllowed) { OpenProject(project); return; }
        // Takes the first task in list order that is not done; a null list counts as empty.
        var task = (project.Tasks ?? []).FirstOrDefault(candidate => !candidate.IsDone);
        if (task is null)
        {
            MessageBox.Show(this, "未完了のTaskはありません。", AppName, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var projectFolder = Path.GetDirectoryName(dataPath) ?? ".";
        if (App.RefuseLegacyScreen(this)) return;
        // A null StepId is passed on as an empty string.
        var window = App.CreateTaskWindow(project, task.StepId ?? "", steps, projectFolder, task.Id, () => SaveWithConflictAsync(false, true));
        // A saved task leads to SaveAndRefresh; otherwise the board is still refreshed.
        window.Owner = this; window.ShowDialog(); if (window.Saved) SaveAndRefresh(); else RefreshBoard();
    }

    /// <summary>
    /// The schedule is scoped to this project's id, and its owner defaults to the main window.
    /// </summary>
    private void OpenSchedule(ProjectData project, Window owner = null)
            => OpenProjectSchedule(project, ProjectScheduleScope.ForProject(project.ProjectId), owner ?? this);

    private static Grid TableGrid()
    {
        var grid = new Grid();
        // The eight star weights add up to 10.9. For example, column 2 gets 2.4 / 10.9, about 22
        // percent of the width.
        foreach (var stars in new[] { 0.7, 1.7, 2.4, 2.4, 0.9, 1.1, 0.7, 1.0 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(stars, GridUnitType.Star) });
        return grid;
    }

    private static void AddCell(Grid grid, UIElement element, int column)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private static Border TaskCard(TaskData task)
    {
        // Card wraps a new StackPanel, which is taken back out below by casting card.Child.
        var card = Card(new StackPanel());
        card.Margin = new Thickness(0, 5, 0, 0);
        card.Padding = new Thickness(10);
        card.Cursor = Cursors.Hand;
        var stack = (StackPanel)card.Child;
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        var box = Text("☐", 17);
        box.Margin = new Thickness(0, 0, 8, 0);
        var subject = Text(task.Subject, 14, true);
        subject.MaxWidth = 620;
        // ★ボス is checked before 仕様案, so a status containing both is shown in the Ng colours. Any
        // other status uses the Muted colours.
        var statusColor = task.Status.Contains("★ボス") ? "NgInk" : task.Status.Contains("仕様案") ? "WarnInk" : "MutedInk";
        var statusBack = task.Status.Contains("★ボス") ? "NgBg" : task.Status.Contains("仕様案") ? "WarnBg" : "MutedBg";
        var status = new Border
        {
            Background = R(statusBack), BorderBrush = R(statusColor), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(10, 0, 0, 0),
            Child = new TextBlock { Text = task.Status, Foreground = R(statusColor), FontSize = 12 }
        };
        top.Children.Add(box); top.Children.Add(subject); top.Children.Add(status);
        stack.Children.Add(top);
        var detail = Text(task.Detail, 13);
        detail.Foreground = R("InkSub");
        detail.Margin = new Thickness(26, 6, 0, 0);
        stack.Children.Add(detail);
        // Each card keeps its own done flag in this closure, and every left click flips it. Only
        // the checkbox glyph, the strikethrough and the background change; the task itself is not
        // modified.
        bool done = false;
        card.MouseLeftButtonUp += (_, _) =>
        {
            done = !done;
            box.Text = done ? "☑" : "☐";
            subject.TextDecorations = done ? TextDecorations.Strikethrough : null;
            card.Background = R(done ? "OkBg" : "CardBg");
        };
        return card;
    }

    private static Border Stopped(ProjectRow row)
    {
        var grid = HeaderGrid();
        var name = Text(row.Project.Name + "　" + row.Project.Status, 14);
        // The name and status span the first two columns, and the count of stopped days goes in
        // the third.
        Grid.SetColumnSpan(name, 2); grid.Children.Add(name);
        var days = Text($"{row.LastUpdate.Days} 日 止まっています", 14, true);
        days.Foreground = R("WarnInk");
        Grid.SetColumn(days, 2); grid.Children.Add(days);
        var card = Card(grid);
        card.Background = R("WarnBg");
        card.BorderBrush = R("WarnInk");
        return card;
    }
}
