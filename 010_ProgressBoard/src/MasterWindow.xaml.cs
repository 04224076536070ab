/*
 * Lets a user view and edit a folder's masters: project kinds, progress steps, project templates,
 * the company prefix for project numbers and AI agent names. It also shows counts of users,
 * partners, vehicles and equipment. The constructor loads every setting from the folder, draws the
 * lists through Show and ShowAgents, and disables the body when the person may not edit or when
 * any master loaded only as temporary. Row controls write edits straight into the loaded objects,
 * while add, move and reset handlers change them in memory and call Show to redraw. Nothing
 * reaches disk until Save_Click validates, writes the masters through TrySaveLocalMasters with
 * rollback, and then saves the agent names separately.
 */
using AltaRo;
using ProgressBoard;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace ProgressBoard;

/// <summary>
/// 属性（クレーム・受注 など）を直す画面。
/// </summary>
public partial class MasterWindow : Window
{
    /// <summary>保存して閉じたとき true</summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// Data folder that every load and save in this window reads and writes; it is also shown in
    /// the subtitle.
    /// </summary>
    private readonly string folder;
    private readonly string person;
    /// <summary>
    /// True when the person is an admin or holds PM.Master.Manage. The add, remove, reset and save
    /// handlers check it through EnsureCanChangeNow, and Users_Click checks it directly.
    /// </summary>
    private readonly bool canEdit;
    /// <summary>
    /// Set once in the constructor when any of the three LoadWithStatus results was temporary.
    /// Save_Click refuses to write while it is true, and nothing in this window clears it.
    /// </summary>
    private readonly bool hasTemporaryMaster;

    /// <summary>
    /// Loaded objects that the row controls edit in place; they stay in memory until Save_Click
    /// writes them. ResetKind_Click replaces master as a whole, and Move replaces its Items list.
    /// </summary>
    private ProjectKindMaster master;
    private ProgressStepSettings progressSteps;
    private ProjectTemplateSettings projectTemplates;
    private ProjectNumberSettings projectNumberSettings;
    private AiAgentNames agents;

    /// <summary>
    /// Text boxes of the agent rows, in the same order as agents.Agents; KeepAgentNames relies on
    /// index i here matching index i there.
    /// </summary>
    private readonly System.Collections.Generic.List<TextBox> agentBoxes = new();

    public MasterWindow(string folder, string person)
    {
        InitializeComponent();
        // Each button is tied to a fixed control ID string before anything else is set up.
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(AddKindButton, "S023-ADD");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(SaveButton, "S023-SAVE");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(ResetKindButton, "CTRL-CURRENT-MasterWindow-004");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(UsersButton, "CTRL-CURRENT-MasterWindow-001");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(PartnersButton, "CTRL-CURRENT-MasterWindow-008");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(AiPolicyButton, "CTRL-CURRENT-MasterWindow-007");
        // This call works by caption rather than by field: the control captioned 閉じる gets the
        // given ID.
        ProgressBoard.Application.Shell.ScreenControlBinder.Bind(this, new System.Collections.Generic.Dictionary<string, string>
        {
            ["閉じる"] = "CTRL-SCR-023-005"
        });
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "マスタ", () => MainWindow.CurrentPerson);
        this.folder = folder;
        this.person = person;
        // The edit right is fixed here for the window's lifetime, so a permission change after
        // opening is not picked up.
        canEdit = Permission.IsAdminNow(person) || Permission.Has("PM.Master.Manage");

        // Each LoadWithStatus result carries the loaded Value, an IsTemporary flag and a
        // UserMessage. The flags are kept afterwards only in combined form, in hasTemporaryMaster.
        var kind = ProjectKindMaster.LoadWithStatus(folder);
        var steps = ProgressStepSettings.LoadWithStatus(folder);
        var templates = ProjectTemplateSettings.LoadWithStatus(folder);
        master = kind.Value;
        progressSteps = steps.Value;
        projectTemplates = templates.Value;
        hasTemporaryMaster = kind.IsTemporary || steps.IsTemporary || templates.IsTemporary;
        // Project number settings use plain Load, so they never count toward the temporary check.
        projectNumberSettings = ProjectNumberSettings.Load(folder);
        ProjectNumberPrefixBox.Text = projectNumberSettings.CompanyPrefix;
        // The example joins the prefix as loaded with a fixed sample tail. The TextChanged handler
        // below redraws it with the prefix passed through NormalizePrefix, so the preview follows
        // typing while the box text itself stays as typed.
        ProjectNumberExampleText.Text = "例：" + projectNumberSettings.CompanyPrefix + "0026H0001";
        ProjectNumberPrefixBox.TextChanged += (_, _) =>
            ProjectNumberExampleText.Text = "例：" + ProjectNumbering.NormalizePrefix(ProjectNumberPrefixBox.Text) + "0026H0001";
        agents = AiAgentNames.Load(folder);
        // Agent rows are built before the counts; each of the three count helpers reads its own
        // source from disk.
        ShowAgents();
        利用者の数を出す();
        取引先の数を出す();
        車両機材の数を出す();

        SubText.Text = person + " として開いています。　置き場所：" + folder;

        // Read-only viewers still see every row, because Body is disabled as a whole rather than
        // hidden, and Save is disabled as well.
        if (!canEdit)
        {
            // ここから先は見られるだけです。ボタンを消さず、殺して見せます
            DeniedBox.Visibility = Visibility.Visible;
            DeniedText.Text = "★マスターを直せるのは管理者だけです。ここでは中身を見ることだけできます。";
            Body.IsEnabled = false;
            SaveButton.IsEnabled = false;
        }
        else if (!CanSaveMasters(canEdit,
            kind.IsTemporary, steps.IsTemporary, templates.IsTemporary))
        {
            // Only non-empty user messages are joined, one per line, so one temporary master
            // yields one line.
            string message = string.Join(Environment.NewLine,
                new[] { kind.UserMessage, steps.UserMessage, templates.UserMessage }
                    .Where(x => x.Length > 0));
            DeniedBox.Visibility = Visibility.Visible;
            DeniedText.Text = message;
            Body.IsEnabled = false;
            SaveButton.IsEnabled = false;
            // The same text is also put in HintText, next to the denied box.
            HintText.Text = message;
        }

        // Calls this class's own Show, which fills the kind, step and template panels for the
        // first time.
        Show();
    }

    /// <summary>
    /// Returns its argument unchanged.
    /// </summary>
    public static bool CanChange(bool isAdmin) => isAdmin;

    /// <summary>
    /// True only when isAdmin is true and no flag in temporaryStates is true; with no flags passed,
    /// it returns isAdmin.
    /// </summary>
    public static bool CanSaveMasters(bool isAdmin, params bool[] temporaryStates) =>
        isAdmin && !temporaryStates.Any(x => x);

    /// <summary>
    /// Gate for the change handlers: returns true for editors; otherwise it shows the denied
    /// message for PM.Master.Manage and returns false so the caller stops.
    /// </summary>
    private bool EnsureCanChangeNow()
    {
        if (canEdit) return true;
        MessageBox.Show(this, Permission.DeniedMessage("PM.Master.Manage"), "マスター",
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Rebuilds every agent row from agents and discards the old boxes, so typed text not yet
    /// copied back by KeepAgentNames is lost.
    /// </summary>
    private void ShowAgents()
    {
        AgentPanel.Children.Clear();
        agentBoxes.Clear();
        for (int i = 0; i < agents.Count; i++)
        {
            // number is 1-based. The first row's remove button is disabled, so this screen keeps
            // at least one agent row.
            int number = i + 1;
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(new TextBlock
            {
                Text = $"{number}人目",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("InkSub"),
            });

            // The box shows the stored name, and MaxLength caps typing at 30 characters.
            var box = new TextBox { Text = agents.Agents[i].Name, MaxLength = 30 };
            box.SetResourceReference(StyleProperty, "BrilevioTextBox");
            Grid.SetColumn(box, 1);
            grid.Children.Add(box);
            agentBoxes.Add(box);

            // Every remove button uses the same handler, which drops the last agent whichever row
            // was clicked.
            var remove = new Button { Content = "消す", IsEnabled = number > 1, Margin = new Thickness(8, 0, 0, 0) };
            remove.SetResourceReference(StyleProperty, "BrilevioButton");
            remove.Click += RemoveAgent_Click;
            Grid.SetColumn(remove, 2);
            grid.Children.Add(remove);

            AgentPanel.Children.Add(grid);
        }
        // Adding stops at 9 agents: with 8 the button is still enabled, so the ninth can be added.
        AddAgentButton.IsEnabled = agents.Count < 9;
    }

    /// <summary>
    /// 入力中の名前を捨てないよう、欄にある文字を先に覚えます。
    /// </summary>
    private void KeepAgentNames()
    {
        // Loops over the boxes and writes each trimmed text back at the same index. A blank box
        // becomes DefaultName(i + 1), so the second box left empty gets DefaultName(2).
        for (int i = 0; i < agentBoxes.Count; i++)
            agents.Agents[i].Name = 名前かえす(agentBoxes[i].Text, i + 1);
    }

    private void AddAgent_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCanChangeNow()) return;
        // Names are copied back before Add and the rebuild; otherwise unsaved edits in the other
        // rows would revert to the stored names.
        KeepAgentNames();
        agents.Add();
        ShowAgents();
    }

    private void RemoveAgent_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCanChangeNow()) return;
        KeepAgentNames();
        agents.RemoveLast();
        ShowAgents();
    }

    /// <summary>
    /// Redraws the kind, step and template panels from the in-memory objects. It is called after
    /// each structural change and after each in-use or enabled toggle, so the header counts stay
    /// current.
    /// </summary>
    private void Show()
    {
        KindPanel.Children.Clear();
        ProgressStepPanel.Children.Clear();
        ProjectTemplatePanel.Children.Clear();
        // Rows follow Order, not list position. The index and count passed to KindRow disable ▲ on
        // the first row and ▼ on the last.
        var ordered = master.Items.OrderBy(x => x.Order).ToList();
        for (int i = 0; i < ordered.Count; i++)
            KindPanel.Children.Add(KindRow(ordered[i], i, ordered.Count));
        // The header counts all kinds and, separately, those with InUse set; 7 kinds with 2
        // unchecked read 属性 7 件（うち使う 5 件）.
        CountText.Text = $"属性 {master.Items.Count} 件（うち使う {master.Items.Count(x => x.InUse)} 件）";

        var orderedSteps = progressSteps.Steps.OrderBy(x => x.Order).ToList();
        for (int i = 0; i < orderedSteps.Count; i++)
            ProgressStepPanel.Children.Add(ProgressStepRow(orderedSteps[i], i, orderedSteps.Count));
        ProgressStepCountText.Text =
            $"進捗項目 {progressSteps.Steps.Count} 件（うち使う {progressSteps.ActiveSteps.Count} 件）";

        // Only the rows returned by Top(10) are drawn, and the header counts those rows.
        var rows = projectTemplates.Top(10);
        for (int i = 0; i < rows.Count; i++)
            ProjectTemplatePanel.Children.Add(ProjectTemplateRow(rows[i], i));
        ProjectTemplateCountText.Text = $"組み合わせ {rows.Count} 件";
    }

    /// <summary>
    /// Read-only row: position, name, step names and the used count.
    /// </summary>
    private UIElement ProjectTemplateRow(ProjectTemplate item, int index)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        void Put(UIElement element, int column)
        {
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
        Put(new TextBlock
        {
            Text = (index + 1).ToString(),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        }, 0);
        Put(new TextBlock { Text = item.Name, Margin = new Thickness(0, 0, 8, 0) }, 1);
        // UsableStepIds decides which of the template's step IDs are listed; each ID becomes a
        // display name through progressSteps.NameOf, and the names are joined with ／.
        Put(new TextBlock
        {
            Text = string.Join("／",
                ProjectTemplateSettings.UsableStepIds(item, progressSteps).Select(progressSteps.NameOf)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0),
        }, 2);
        Put(new TextBlock
        {
            Text = item.UsedCount.ToString(),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        }, 3);
        return grid;
    }

    /// <summary>
    /// Editable step row with six columns; the name and description write straight into item,
    /// trimmed, on every keystroke.
    /// </summary>
    private UIElement ProgressStepRow(ProgressStep item, int index, int total)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        // A width of 0.0 marks the one star column that takes the remaining space; the other
        // widths are fixed pixels.
        foreach (double width in new[] { 34.0, 150.0, 0.0, 86.0, 60.0, 88.0 })
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = width > 0 ? new GridLength(width) : new GridLength(1, GridUnitType.Star),
            });
        void Put(UIElement element, int column)
        {
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
        int number = index + 1;
        Put(new TextBlock
        {
            Text = number.ToString(),
            FontSize = 12,
            Foreground = Paint("#69727E"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }, 0);
        var name = new TextBox
        {
            Text = item.Name,
            Margin = new Thickness(0, 0, 8, 0),
            Background = Paint(item.Color),
            Foreground = Paint(item.TextColor),
            BorderBrush = Paint("#CBD2DB"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 5, 8, 5),
            FontWeight = FontWeights.Bold,
        };
        // Handlers are attached after Text is set in the initializer, so building the row does not
        // write back into item.
        name.TextChanged += (_, _) => item.Name = name.Text.Trim();
        Put(name, 1);
        var description = new TextBox
        {
            Text = item.Description,
            Margin = new Thickness(0, 0, 8, 0),
            BorderBrush = Paint("#CBD2DB"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 5, 8, 5),
            Background = Brushes.White,
        };
        description.TextChanged += (_, _) => item.Description = description.Text.Trim();
        Put(description, 2);
        var colors = new ComboBox
        {
            Width = 72,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            ToolTip = "色を選びます",
        };
        foreach (var pair in ProgressStepColors)
            colors.Items.Add(new TextBlock
            {
                Text = "見本",
                Background = Paint(pair.Background),
                Foreground = Paint(pair.Ink),
                Padding = new Thickness(8, 3, 8, 3),
            });
        // Preselects the swatch whose background and ink both match the item, ignoring case. With
        // no match, index 0 is shown, but item keeps its own colors until the user picks one.
        int selected = Array.FindIndex(ProgressStepColors,
            x => x.Background.Equals(item.Color, StringComparison.OrdinalIgnoreCase)
                && x.Ink.Equals(item.TextColor, StringComparison.OrdinalIgnoreCase));
        colors.SelectedIndex = selected >= 0 ? selected : 0;
        // SelectionChanged is attached after SelectedIndex is set, so the preselection never
        // overwrites item colors. A pick writes both colors into item and recolors the name box at
        // once.
        colors.SelectionChanged += (_, _) =>
        {
            // Skips the -1 index that a cleared selection reports.
            if (colors.SelectedIndex < 0) return;
            var pair = ProgressStepColors[colors.SelectedIndex];
            item.Color = pair.Background;
            item.TextColor = pair.Ink;
            name.Background = Paint(pair.Background);
            name.Foreground = Paint(pair.Ink);
        };
        Put(colors, 3);
        var enabled = new CheckBox
        {
            IsChecked = item.IsEnabled,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "外しても消えません。新しく選べなくなるだけです（過去の進捗は残ります）",
        };
        // Toggling redraws all panels so the active count updates, and the clicked checkbox is
        // replaced by a new one. IsChecked was set before these handlers, so building the row does
        // not fire them.
        enabled.Checked += (_, _) => { item.IsEnabled = true; Show(); };
        enabled.Unchecked += (_, _) => { item.IsEnabled = false; Show(); };
        Put(enabled, 4);
        var arrows = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        // Moves are disabled at the ends: ▲ on the first row, ▼ on the last.
        arrows.Children.Add(MoveButton("▲", index > 0, () => MoveProgressStep(item, -1)));
        arrows.Children.Add(MoveButton("▼", index < total - 1, () => MoveProgressStep(item, 1)));
        Put(arrows, 5);
        return grid;
    }

    /// <summary>
    /// Editable kind row laid out like ProgressStepRow, with a needs-customer checkbox where the
    /// step row has its color picker.
    /// </summary>
    private UIElement KindRow(ProjectKindItem item, int index, int total)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        foreach (double width in new[] { 34.0, 150.0, 0.0, 86.0, 60.0, 88.0 })
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = width > 0
                    ? new GridLength(width)
                    : new GridLength(1, GridUnitType.Star),
            });

        void Put(UIElement element, int column)
        {
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        int number = index + 1;
        var order = new TextBlock
        {
            Text = number.ToString(),
            FontSize = 12,
            Foreground = Paint("#69727E"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Put(order, 0);

        var name = new TextBox
        {
            Text = item.Name,
            Margin = new Thickness(0, 0, 8, 0),
            Background = Paint(item.Back),
            Foreground = Paint(item.Ink),
            BorderBrush = Paint("#CBD2DB"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 5, 8, 5),
            FontWeight = FontWeights.Bold,
        };
        name.TextChanged += (_, _) => item.Name = name.Text.Trim();
        Put(name, 1);

        var note = new TextBox
        {
            Text = item.Note,
            Margin = new Thickness(0, 0, 8, 0),
            BorderBrush = Paint("#CBD2DB"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 5, 8, 5),
            Background = Brushes.White,
        };
        note.TextChanged += (_, _) => item.Note = note.Text.Trim();
        Put(note, 2);

        var customer = new CheckBox
        {
            IsChecked = item.NeedsCustomer,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "★印を付けると、顧客名が空のときに知らせます（受注・クレームなど）",
        };
        // Needs-customer changes only item and does not redraw; inUse below redraws because it
        // changes the header count.
        customer.Checked += (_, _) => item.NeedsCustomer = true;
        customer.Unchecked += (_, _) => item.NeedsCustomer = false;
        Put(customer, 3);

        var inUse = new CheckBox
        {
            IsChecked = item.InUse,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "★外しても消えません。新しく選べなくなるだけです（過去の案件は残ります）",
        };
        inUse.Checked += (_, _) => { item.InUse = true; Show(); };
        inUse.Unchecked += (_, _) => { item.InUse = false; Show(); };
        Put(inUse, 4);

        var arrows = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        arrows.Children.Add(MoveButton("▲", index > 0, () => Move(item, -1)));
        arrows.Children.Add(MoveButton("▼", index < total - 1, () => Move(item, 1)));
        Put(arrows, 5);

        return grid;
    }

    /// <summary>
    /// Small arrow button that runs click when pressed; when enabled is false it still stays in the
    /// row.
    /// </summary>
    private Button MoveButton(string label, bool enabled, Action click)
    {
        var b = new Button
        {
            Content = label,
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(2, 0, 2, 0),
            IsEnabled = enabled,
            FontSize = 11,
        };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Moves item one place within the Order-sorted list and renumbers every kind 1..n. For A, B, C
    /// at orders 1, 2, 3, moving C with step -1 gives from 2 and to 1; after RemoveAt and Insert
    /// the list is A, C, B with orders 1, 2, 3, and the hint says 2 番目.
    /// </summary>
    private void Move(ProjectKindItem item, int step)
    {
        var ordered = master.Items.OrderBy(x => x.Order).ToList();
        int from = ordered.IndexOf(item);
        int to = from + step;
        // A move past either end, or of an item not in the list, does nothing and sets no hint.
        if (from < 0 || to < 0 || to >= ordered.Count)
            return;
        ordered.RemoveAt(from);
        ordered.Insert(to, item);
        for (int i = 0; i < ordered.Count; i++)
            ordered[i].Order = i + 1;
        // The sorted list replaces master.Items, so list order now matches Order too.
        master.Items = ordered;
        Show();
        HintText.Text = $"「{item.Name}」を {to + 1} 番目にしました。★保存するまで、まだ効きません。";
    }

    /// <summary>
    /// Same steps as Move, with the renumbering done through NormalizeProgressStepOrder.
    /// </summary>
    private void MoveProgressStep(ProgressStep item, int step)
    {
        var ordered = progressSteps.Steps.OrderBy(x => x.Order).ToList();
        int from = ordered.IndexOf(item);
        int to = from + step;
        if (from < 0 || to < 0 || to >= ordered.Count)
            return;
        ordered.RemoveAt(from);
        ordered.Insert(to, item);
        NormalizeProgressStepOrder(ordered);
        progressSteps.Steps = ordered;
        Show();
        HintText.Text = $"「{item.Name}」を {to + 1} 番目にしました。★保存するまで、まだ効きません。";
    }

    /// <summary>
    /// A cancelled dialog or a blank trimmed name returns quietly; a name that master.Find already
    /// knows only sets a hint.
    /// </summary>
    private void AddKind_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCanChangeNow()) return;
        var input = new TextInputWindow("足す属性の名前を入れてください", "") { Owner = this };
        if (input.ShowDialog() != true)
            return;
        string name = input.Value.Trim();
        if (name.Length == 0)
            return;
        if (master.Find(name) != null)
        {
            HintText.Text = "★「" + name + "」は、もうあります。";
            return;
        }
        // The new kind takes Order count + 1, so with 6 kinds numbered 1..6 it gets 7 and shows
        // last. Its note is placeholder text the user is asked to replace.
        master.Items.Add(new ProjectKindItem
        {
            Name = name,
            Note = "（説明を書いてください）",
            Order = master.Items.Count + 1,
            Back = "#F1EFE8",
            Ink = "#2C2C2A",
        });
        Show();
        HintText.Text = "「" + name + "」を足しました。▲▼で順番を決めてください。★保存するまで、まだ効きません。";
    }

    private void AddProgressStep_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCanChangeNow()) return;
        var input = new TextInputWindow("足す進捗項目の名前を入れてください", "") { Owner = this };
        if (input.ShowDialog() != true)
            return;
        string name = input.Value.Trim();
        if (name.Length == 0)
            return;
        // The duplicate test compares trimmed names ordinally, the same rule CheckProgressSteps
        // applies at save.
        if (progressSteps.Steps.Any(x => x.Name.Trim().Equals(name, StringComparison.Ordinal)))
        {
            HintText.Text = "★「" + name + "」は、もうあります。";
            return;
        }
        // A new step gets a fresh Guid ID in "N" format, starts enabled and uses the first
        // swatch's colors.
        progressSteps.Steps.Add(new ProgressStep
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Description = "（説明を書いてください）",
            Order = progressSteps.Steps.Count + 1,
            Color = "#D6E9F7",
            TextColor = "#123A5E",
            IsEnabled = true,
        });
        Show();
        HintText.Text = "「" + name + "」を足しました。▲▼で順番を決めてください。★保存するまで、まだ効きません。";
    }

    /// <summary>
    /// Templates are added with an empty step list and without a duplicate-name check.
    /// </summary>
    private void AddProjectTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCanChangeNow()) return;
        var input = new TextInputWindow("足す組み合わせの名前を入れてください", "") { Owner = this };
        if (input.ShowDialog() != true) return;
        string name = input.Value.Trim();
        if (name.Length == 0) return;
        projectTemplates.Templates.Add(new ProjectTemplate
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            StepIds = new(),
            Order = projectTemplates.Templates.Count + 1,
        });
        Show();
        HintText.Text = "「" + name + "」を足しました。★保存するまで、まだ効きません。";
    }

    /// <summary>
    /// After a Yes, the whole kind master becomes Default(); the dialog's default button is No, and
    /// only memory changes until save.
    /// </summary>
    private void ResetKind_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCanChangeNow()) return;
        var ans = MessageBox.Show(this,
            "既定の6つ（クレーム・受注・受注予定・社内案件・開発・その他）に戻します。\n\n"
            + "★足した属性は消えます。いまの案件が指している属性は「その他」になります。\n"
            + "よろしいですか。",
            "既定に戻す", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (ans != MessageBoxResult.Yes)
            return;
        master = ProjectKindMaster.Default();
        Show();
        HintText.Text = "既定の6つに戻しました。★保存するまで、まだ効きません。";
    }

    /// <summary>
    /// Save order: permission, temporary guard, validation, step renumbering, prefix, master writes
    /// with rollback, then agent names.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureCanChangeNow()) return;
        if (hasTemporaryMaster)
        {
            HintText.Text = "★仮表示中のマスターは保存できません。原本を管理者が確認してから、この画面を閉じて再度開いてください。";
            return;
        }
        // Kind problems, the prefix check and step problems are gathered together, so all of them
        // show at once, joined by a full-width space.
        var problems = Check();
        if (!ProjectNumbering.IsValidPrefix(ProjectNumberPrefixBox.Text))
            problems.Add("会社略号は英字1～3文字で入力してください。");
        problems.AddRange(CheckProgressSteps(progressSteps));
        if (problems.Count > 0)
        {
            HintText.Text = "★" + string.Join("　", problems);
            return;
        }
        // Steps are renumbered 1..n in Order sequence before writing, so the stored orders have no
        // gaps.
        var orderedSteps = progressSteps.Steps.OrderBy(x => x.Order).ToList();
        NormalizeProgressStepOrder(orderedSteps);
        progressSteps.Steps = orderedSteps;
        // The stored prefix is the box text as entered; IsValidPrefix has already passed on that
        // same text.
        projectNumberSettings.CompanyPrefix = ProjectNumberPrefixBox.Text;

        // 保存しても画面は閉じません。保存できなかったら入力を残して知らせるだけです。
        var writes = new System.Collections.Generic.List<Action>
        {
            () => master.Save(folder),
            () => ProgressStepSettings.SaveStrict(folder, progressSteps),
            () => ProjectTemplateSettings.SaveStrict(folder, projectTemplates),
            () => projectNumberSettings.Save(folder),
        };
        // The writes run in list order inside TrySaveLocalMasters. On failure, Saved is cleared,
        // the reason is shown and the inputs stay on screen.
        if (!TrySaveLocalMasters(folder, writes, () => ProjectKind.Reload(folder), out string reason))
        {
            Saved = false;
            HintText.Text = reason;
            return;
        }

        // Agent names are saved after the masters and outside the rollback, so a failure here
        // leaves the masters saved, which is why Saved is true in both branches.
        try
        {
            SaveAgentNames();
            Saved = true;
            HintText.Text = "保存しました。一覧に反映されます。";
        }
        catch (Exception)
        {
            Saved = true;
            HintText.Text = "マスターは保存しました。AI名だけ保存できませんでした。入力は残っています。保存先を確認して、もう一度お試しください。";
        }
    }

    /// <summary>4つのファイルを保存前に退避し、失敗したら退避した状態へ戻します。</summary>
    public static bool TrySaveLocalMasters(string folder,
        IReadOnlyList<Action> writes, Action reload, out string reason)
    {
        var names = new[] { Path.Combine(folder, "属性マスタ.json"), Path.Combine(folder, "進捗項目.json"), Path.Combine(folder, "組み合わせ.json"), Path.Combine(folder, "プロジェクト番号設定.json") };
        // Captures four fixed paths under folder before any write runs; these paths are set here,
        // apart from the write actions passed in.
        var snapshots = names.Select(NonDestructiveFile.Capture).ToArray();
        try
        {
            // Writes run in order and reload follows; the first exception skips the rest and goes
            // to the restore path.
            foreach (var write in writes) write();
            reload();
            reason = ""; return true;
        }
        catch (Exception)
        {
            var failures = new System.Collections.Generic.List<string>();
            // Every snapshot is restored even when an earlier restore fails; each failure is
            // recorded only by its exception type name.
            foreach (var snapshot in snapshots)
            {
                try { NonDestructiveFile.Restore(snapshot, "マスタ保存失敗時の復元"); }
                catch (Exception e) { failures.Add(e.GetType().Name); }
            }
            // reload runs again after restoring, and a failure there also counts.
            try { reload(); } catch (Exception e) { failures.Add(e.GetType().Name); }
            // With no failures the softer retry message is returned; any failure gives the
            // stop-and-contact message instead.
            reason = failures.Count == 0
                ? "★保存できませんでした。入力は残っています。内容を確認して、もう一度保存してください。"
                : "★保存できず、保存前状態への復元も完了していません。操作を止めて管理者へ連絡してください。";
            return false;
        }
    }

    /// <summary>
    /// Copies the box texts back, writes the agents, reloads AiAgent from the folder, then rebuilds
    /// the rows so blanks now show their default names.
    /// </summary>
    private void SaveAgentNames()
    {
        KeepAgentNames();
        agents.Save(folder);
        AiAgent.Reload(folder);
        ShowAgents();
    }

    // 空で残っているのだけ、いつも同じ名前に置き換えます。書いてある名前には触りません。
    private static string 名前かえす(string 入力, int 番号)
        => string.IsNullOrWhiteSpace(入力) ? AiAgentNames.DefaultName(番号) : 入力.Trim();

    /// <summary>
    /// Checks canEdit itself and answers with a hint instead of the message box that
    /// EnsureCanChangeNow shows.
    /// </summary>
    private void Users_Click(object sender, RoutedEventArgs e)
    {
        if (!canEdit)
        {
            HintText.Text = "★利用者を登録できるのは管理者だけです。";
            return;
        }
        new ProjectManagementUsersWindow { Owner = this }.ShowDialog();
        // 開いて閉じただけで人数の表示が古いままにならないよう、閉じたら数え直します
        利用者の数を出す();
    }

    /// <summary>
    /// Redraws the user list: the count, then one three-column row per user from LoadUsers. Any
    /// exception replaces the count text and leaves the panel as far as it got.
    /// </summary>
    private void 利用者の数を出す()
    {
        try
        {
            var users = LoadUsers();
            UsersCountText.Text = $"いま {users.Count} 人";
            UsersPanel.Children.Clear();
            // An empty list gets a single placeholder line and stops.
            if (users.Count == 0)
            {
                UsersPanel.Children.Add(new TextBlock
                {
                    Text = "まだ登録がありません",
                    Foreground = (Brush)FindResource("InkSub"),
                });
                return;
            }
            foreach (var row in users)
            {
                var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition());

                grid.Children.Add(new TextBlock { Text = row.Name });
                var login = new TextBlock { Text = row.LoginName };
                Grid.SetColumn(login, 1);
                grid.Children.Add(login);
                var kind = new TextBlock { Text = row.Role };
                Grid.SetColumn(kind, 2);
                grid.Children.Add(kind);
                UsersPanel.Children.Add(grid);
            }
        }
        catch (Exception) { UsersCountText.Text = "（人数を数えられませんでした）"; }
    }

    /// <summary>
    /// Passes registryPath to ProjectManagementUsers.Load, keeps only enabled users and maps each
    /// to its display name, user name and common role.
    /// </summary>
    public static IReadOnlyList<UserSummary> LoadUsers(string? registryPath = null) =>
        ProjectManagementUsers.Load(registryPath)
            .Users.Where(user => user.IsEnabled)
            .Select(user => new UserSummary(user.DisplayName, user.UserName, user.CommonRole))
            .ToList();

    /// <summary>
    /// The partner count is refreshed only when 取引先管理をひらく returns true.
    /// </summary>
    private void Partners_Click(object sender, RoutedEventArgs e)
    {
        if (!IxvoFenMenuWindow.取引先管理をひらく(this)) return;
        取引先の数を出す();
    }

    /// <summary>
    /// Uses MainWindow.CurrentPerson, not the person given to this window, and has no permission
    /// check here.
    /// </summary>
    private void AiPolicy_Click(object sender, RoutedEventArgs e)
    {
        new AiUserPolicyWindow(folder, MainWindow.CurrentPerson) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The count is refreshed after the dialog closes, whatever happened in it.
    /// </summary>
    private void Resources_Click(object sender, RoutedEventArgs e)
    {
        new ProgressBoard.Views.Resources.ResourceMasterWindow(
            folder, ProgressBoard.Views.Resources.ResourceMasterWindow.CurrentActor()) { Owner = this }
            .ShowDialog();
        車両機材の数を出す();
    }

    /// <summary>
    /// Counts only the entries Active returns for each kind; any exception shows that the ledger
    /// can't be read.
    /// </summary>
    private void 車両機材の数を出す()
    {
        try
        {
            var catalog = ProgressBoard.Resources.ResourceCatalog.Load(folder);
            ResourcesCountText.Text =
                $"車両 {catalog.Active(ProgressBoard.Resources.ResourceKind.Vehicle).Count} 件・"
                + $"機材設備 {catalog.Active(ProgressBoard.Resources.ResourceKind.Equipment).Count} 件";
        }
        catch (Exception) { ResourcesCountText.Text = "台帳を読めません"; }
    }

    /// <summary>
    /// Reads the partner ledger at the location 台帳の場所 gives for folder and shows its item count.
    /// </summary>
    private void 取引先の数を出す()
    {
        var rows = PartnerMaster.Load(PartnerMaster.台帳の場所(folder)).Items;
        PartnersCountText.Text = $"いま {rows.Count} 件";
    }

    /// <summary>
    /// Returns kind problems in a fixed order: no kind in use, a blank name (reported once because
    /// of the break), and duplicate trimmed names by ordinal comparison.
    /// </summary>
    private List<string> Check()
    {
        var problems = new List<string>();
        if (master.Items.Count(x => x.InUse) == 0)
            problems.Add("使う属性が1つもありません。");
        foreach (var item in master.Items)
        {
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                problems.Add("名前が空の属性があります。");
                break;
            }
        }
        var names = master.Items.Select(x => x.Name.Trim()).ToList();
        // Duplicates shrink the Distinct count: names A, A, B give 3 against 2.
        if (names.Count != names.Distinct(StringComparer.Ordinal).Count())
            problems.Add("同じ名前の属性があります。");
        return problems;
    }

    /// <summary>
    /// Takes the settings as a parameter instead of reading window state. Its rules are at least
    /// one active step, no blank name and no duplicate trimmed name, and each adds at most one
    /// message.
    /// </summary>
    public static List<string> CheckProgressSteps(ProgressStepSettings settings)
    {
        var problems = new List<string>();
        if (settings.ActiveSteps.Count == 0)
            problems.Add("使う進捗項目が1つもありません。");
        if (settings.Steps.Any(x => string.IsNullOrWhiteSpace(x.Name)))
            problems.Add("名前が空の進捗項目があります。");
        var names = settings.Steps.Select(x => x.Name.Trim()).ToList();
        if (names.Count != names.Distinct(StringComparer.Ordinal).Count())
            problems.Add("同じ名前の進捗項目があります。");
        return problems;
    }

    /// <summary>
    /// Writes 1..n into Order following the list's current sequence; it does not sort the list.
    /// </summary>
    public static void NormalizeProgressStepOrder(IReadOnlyList<ProgressStep> ordered)
    {
        for (int i = 0; i < ordered.Count; i++)
            ordered[i].Order = i + 1;
    }

    /// <summary>色の見本の組。</summary>
    private static readonly (string Background, string Ink)[] ProgressStepColors =
    {
        ("#D6E9F7", "#123A5E"),
        ("#A9CFEC", "#123A5E"),
        ("#5CA3D6", "#FFFFFF"),
        ("#0B76C4", "#FFFFFF"),
        ("#F1EFE8", "#2C2C2A"),
        ("#F6D6A8", "#5B3511"),
    };

    /// <summary>
    /// Parses a color string through BrushConverter and casts the result to a solid brush.
    /// </summary>
    private static SolidColorBrush Paint(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// One user-list row: display name, login name and role.
    /// </summary>
    public sealed record UserSummary(string Name, string LoginName, string Role);
}
