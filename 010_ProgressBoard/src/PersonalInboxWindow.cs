/*
 * Shows, in a WPF window, the inbox items that MyInboxHierarchy.CollectAll gathers for one person,
 * with a header, a footer of action buttons, and a content area holding a summary line, an AI chat
 * row and the item list. Refresh rebuilds the list from data, marks, person, the current time and
 * the step settings. It keeps the previous selection when an item with the same KeyOf key is still
 * present, and UpdateActions then enables the open buttons only while a row is selected. Opening a
 * legacy row goes to openTask. Any other row goes to the injected or the static default opener, is
 * marked opened in marks, and the list is refreshed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ProgressBoard.Views.Common;

namespace ProgressBoard;

/// <summary>本人宛ての連絡・依頼・返信要求を一覧する。</summary>
public sealed class PersonalInboxWindow : Window {
    private readonly BoardData data;
    private readonly ReadMarks marks;
    private readonly string person;
    /// <summary>
    /// Called only for rows whose Legacy value is set; the constructor rejects null.
    /// </summary>
    private readonly Action<MyInbox.Row> openTask;
    /// <summary>
    /// Optional. When null, OpenSelected falls back to the static DefaultHierarchyOpener at the
    /// moment of opening, and shows a message dialog if that is null too.
    /// </summary>
    private readonly Action<MyInboxHierarchy.Item, System.Windows.Window>? openHierarchy;
    private readonly ProgressStepSettings steps;
    private readonly ListBox rows = new();
    private readonly TextBlock summary = new();
    /// <summary>
    /// This button and progress both call OpenSelected, so they behave the same; UpdateActions
    /// keeps both disabled while nothing is selected.
    /// </summary>
    private readonly Button openReply = ButtonOf("返信要求を開く", "CTRL-SCR-014-002");
    private readonly Button progress = ButtonOf("工程", "TASK-PROGRESS-SCR-014");
    private readonly TextBox aiChatInput = TextBoxOf("AI-CHAT-SCR-014-INPUT");
    private readonly TextBox aiWorkspaceInput = TextBoxOf("AI-WORKSPACE-SCR-014-INPUT");
    private readonly TextBlock aiResult = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public PersonalInboxWindow(
        BoardData data,
        ReadMarks marks,
        string person,
        Action<MyInbox.Row> openTask,
        Action<MyInboxHierarchy.Item, System.Windows.Window>? openHierarchy = null,
        ProgressStepSettings? steps = null) {
        this.data = data ?? throw new ArgumentNullException(nameof(data));
        this.marks = marks ?? throw new ArgumentNullException(nameof(marks));
        // A null person becomes an empty string, and surrounding spaces are trimmed before the
        // value reaches CollectAll, Notice and the other inbox calls.
        this.person = person?.Trim() ?? "";
        this.openTask = openTask ?? throw new ArgumentNullException(nameof(openTask));
        this.openHierarchy = openHierarchy;
        this.steps = steps ?? ProgressStepSettings.Default();
        Title = "本人宛て受信箱";
        Width = 1080; Height = 720; MinWidth = 760; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = BrushOf("#F3F7FB");
        // The header (docked Top) and footer (docked Bottom) are added before the content because
        // a DockPanel lets its last child fill the remaining space; adding the content earlier
        // would make it claim the area instead.
        DockPanel root = new();
        root.Children.Add(Header());
        root.Children.Add(Footer());
        root.Children.Add(ContentPanel());
        Content = root;
        rows.SelectionChanged += (_, _) => UpdateActions();
        rows.MouseDoubleClick += (_, _) => OpenSelected();
        openReply.Click += (_, _) => OpenSelected();
        progress.Click += (_, _) => OpenSelected();
        // Runs after the layout and handlers are in place, so the first list build also sets an
        // initial selection and the button states.
        Refresh();
    }

    private UIElement Header() {
        Border b = new() { Background = BrushOf("#102A43"), Padding = new Thickness(16, 5, 16, 5) };
        DockPanel.SetDock(b, Dock.Top);
        // LastChildFill lets the subtitle take the width left of the title and cut off with an
        // ellipsis when the window is narrow.
        DockPanel p = new() { LastChildFill = true, ToolTip = "本人宛ての連絡・依頼・返信要求だけを表示します" };
        TextBlock title = new() { Text = "本人宛て受信箱", Foreground = Brushes.White, FontSize = 16.0, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(title, Dock.Left);
        p.Children.Add(title);
        p.Children.Add(new TextBlock { Text = "本人宛ての連絡・依頼・返信要求だけを表示します", Foreground = BrushOf("#D9E8F5"), FontSize = 11, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        b.Child = p;
        return b;
    }

    private UIElement ContentPanel() {
        DockPanel root = new() { Margin = new Thickness(12, 8, 12, 12) };
        Grid top = new() { Margin = new Thickness(0, 0, 0, 6) };
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        summary.FontSize = 14.0; summary.FontWeight = FontWeights.SemiBold; summary.VerticalAlignment = VerticalAlignment.Center;
        Button refresh = ButtonOf("更新", "CTRL-SCR-014-001"); refresh.Padding = new Thickness(12, 3, 12, 3); refresh.Click += (_, _) => Refresh();
        Grid.SetColumn(refresh, 1);
        top.Children.Add(summary); top.Children.Add(refresh);
        DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);

        Grid aiPanel = new() { Margin = new Thickness(0, 0, 0, 8) };
        aiPanel.ColumnDefinitions.Add(new ColumnDefinition());
        aiPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        aiPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        DockPanel chat = new() { LastChildFill = true };
        Button aiSend = ButtonOf("AIへ送信", "AI-CHAT-SCR-014-SEND"); aiSend.Padding = new Thickness(12, 3, 12, 3); aiSend.Margin = new Thickness(6, 0, 0, 0);
        aiSend.VerticalAlignment = VerticalAlignment.Top;
        // Only writes a status text into aiResult: a prompt when the input is empty or whitespace,
        // otherwise a confirmation. The input text is not passed anywhere here.
        aiSend.Click += (_, _) => aiResult.Text = string.IsNullOrWhiteSpace(aiChatInput.Text) ? "相談内容を入力してください。" : "相談内容を保持しました。選択した本人宛て情報だけを対象にします。";
        // Button docked right and result docked bottom, leaving the input, added last, to fill the
        // rest of the chat row.
        DockPanel.SetDock(aiSend, Dock.Right); DockPanel.SetDock(aiResult, Dock.Bottom);
        aiResult.Margin = new Thickness(0, 2, 0, 0);
        aiChatInput.MinHeight = 26; aiChatInput.MaxHeight = 44; aiChatInput.Margin = new Thickness(0);
        aiChatInput.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        aiChatInput.ToolTip = "受信内容のAIチャット（相談内容を入力して「AIへ送信」）";
        chat.Children.Add(aiSend); chat.Children.Add(aiResult); chat.Children.Add(aiChatInput);
        StackPanel work = new(); Grid.SetColumn(work, 2);
        work.Children.Add(new TextBlock { Text = "AIワークスペース", FontWeight = FontWeights.Bold });
        work.Children.Add(aiWorkspaceInput);
        Button openWork = ButtonOf("AIワークスペースを開く", "AI-WORKSPACE-SCR-014-OPEN");
        openWork.Click += (_, _) => OpenAiWorkspace();
        work.Children.Add(openWork);
        // Collapsed, so the Auto-width third column takes no space and the workspace input and its
        // button stay hidden.
        work.Visibility = Visibility.Collapsed;
        aiPanel.Children.Add(chat); aiPanel.Children.Add(work);
        DockPanel.SetDock(aiPanel, Dock.Top); root.Children.Add(aiPanel);

        AutomationProperties.SetAutomationId(rows, "F-SCR-014-0");
        rows.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        rows.BorderBrush = BrushOf("#B8C7D9");
        root.Children.Add(rows);
        return root;
    }

    private UIElement Footer() {
        Border b = new() { Background = Brushes.White, BorderBrush = BrushOf("#CBD8E6"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(18, 10, 18, 10) };
        DockPanel.SetDock(b, Dock.Bottom);
        StackPanel p = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button ai = ButtonOf("AI相談", "AI-SCR-014");
        ai.Click += (_, _) => new MessageDialogWindow(new MessageDialogViewModel { Title = "受信内容のAI相談", Message = "選択した連絡の要点整理を支援します。相談に失敗しても受信状態やタスクは変更しません。", ButtonSet = new[] { "閉じる" } }) { Owner = this }.ShowDialog();
        Button close = ButtonOf("閉じる", "CTRL-SCR-014-003"); close.Click += (_, _) => Close();
        foreach (Button x in new[] { openReply, progress, ai, close }) { x.Margin = new Thickness(4, 0, 0, 0); p.Children.Add(x); }
        b.Child = p;
        return b;
    }

    /// <summary>
    /// Builds an identity string used only to find the same row again after Refresh. Legacy rows
    /// use "old:" plus the task id. Other rows join Source, project id and task id with colons. A
    /// row without a task ends with an empty last part, e.g. "Source:projectId:".
    /// </summary>
    private static string KeyOf(MyInboxHierarchy.Item item) => item.Legacy is { } legacy
        ? $"old:{legacy.Task.Id}"
        : $"{item.Source}:{item.Project.ProjectId:D}:{(item.Task is null ? "" : TaskSeenMarks.IdOf(item.Task).ToString("D"))}";

    private void Refresh() {
        // Read before Items.Clear, because clearing the list drops the current selection.
        string? selectedKey = Selected() is { } selected ? KeyOf(selected) : null;
        IReadOnlyList<MyInboxHierarchy.Item> all = MyInboxHierarchy.CollectAll(data, marks, person, DateTime.Now, steps);
        rows.Items.Clear();
        ListBoxItem? restored = null;
        foreach (MyInboxHierarchy.Item row in all) {
            (string Background, string Foreground) color = MyInbox.Color(row.Kind);
            ListBoxItem item = new() { Tag = row, Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 5), Background = BrushOf(color.Background) };
            item.Content = new TextBlock { Text = $"{row.Kind}　{row.Project.Name} ／ {row.Title}\n{row.Text}", Foreground = BrushOf(color.Foreground), TextWrapping = TextWrapping.Wrap };
            rows.Items.Add(item);
            // If several rows share a key, the last one in the list becomes the restored
            // selection.
            if (KeyOf(row) == selectedKey) restored = item;
        }
        // Falls back to the first row. For an empty list FirstOrDefault yields null, so nothing is
        // selected and UpdateActions disables both open buttons.
        rows.SelectedItem = restored ?? rows.Items.Cast<object>().FirstOrDefault();
        summary.Text = MyInboxHierarchy.Notice(all, person);
        UpdateActions();
    }

    private MyInboxHierarchy.Item? Selected() => (rows.SelectedItem as ListBoxItem)?.Tag as MyInboxHierarchy.Item;

    private void UpdateActions() {
        bool has = Selected() is not null;
        openReply.IsEnabled = has; progress.IsEnabled = has;
    }

    private void OpenSelected() {
        if (Selected() is not { } item) return;
        if (item.Legacy is { } legacy) { openTask(legacy); return; }
        // The per-window opener takes precedence over the static default.
        Action<MyInboxHierarchy.Item, Window>? opener = openHierarchy ?? DefaultHierarchyOpener;
        if (opener is null) {
            new MessageDialogWindow(new MessageDialogViewModel { Title = "本人宛て受信箱", Message = "この行はメイン画面の「受信箱」から開いてください。", ButtonSet = new[] { "閉じる" } }) { Owner = this }.ShowDialog();
            return;
        }
        // The opener receives this window as its owner. The row is marked opened and the list
        // rebuilt only after the opener returns. The legacy branch above skips both steps.
        opener(item, this);
        MyInboxHierarchy.MarkOpened(item, steps, marks);
        Refresh();
    }

    /// <summary>
    /// Static and settable, so one assignment serves every window that was built without its own
    /// opener.
    /// </summary>
    public static Action<MyInboxHierarchy.Item, Window>? DefaultHierarchyOpener { get; set; }

    private void OpenAiWorkspace() {
        // Without a selection only a prompt is shown in aiResult.
        if (Selected() is not { } item) { aiResult.Text = "対象の受信項目を選んでください。"; return; }
        new ProjectAiChatWindow(item.Project, null, aiWorkspaceInput.Text, true) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Every button gets an automation id so UI automation can locate it by id instead of by label.
    /// </summary>
    private static Button ButtonOf(string text, string id) {
        Button b = new() { Content = text, Padding = new Thickness(14, 7, 14, 7), MinWidth = 82 };
        AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    private static TextBox TextBoxOf(string id) {
        TextBox box = new() { MinHeight = 46, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }

    /// <summary>
    /// Each call parses the hex string through BrushConverter and returns a new brush.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush BrushOf(string hex) => (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
}
