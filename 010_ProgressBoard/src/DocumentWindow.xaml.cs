/*
 * Shows one step of a project: its Markdown note rendered as a flow document, pasted images, a
 * milestone checklist, per-member achievement days, per-step rank selectors and a side list of the
 * project's documents. An empty step id turns the body into a read-only list of unfinished tasks
 * and hides the editing controls. The constructor wires drag and drop and the side list, then
 * Build fills the header and calls ShowBody and ShowAchievements; the document panel fills itself
 * only once its Loaded handler supplies the host. Note, rank and image changes are written into
 * the passed ProjectData and flagged through Saved, while Edit_Click toggles view and edit mode
 * through the editing field, which AppendImage also reads. Printing rebuilds the same content into
 * a fresh FlowDocument.
 */
using Microsoft.Win32;
using AltaRo.Wpf;
using ProgressBoard.Controls;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ProgressBoard;

/// <summary>
/// プロジェクトの区分1件の中身・資料・画像・実績を見る画面。
/// </summary>
public partial class DocumentWindow : Window
{
    /// <summary>
    /// Note, rank and image changes are written into this object through SetNote and SetRank.
    /// </summary>
    private readonly ProjectData project;
    /// <summary>
    /// An empty id marks the pending view (see IsPending); a null from the caller is turned into
    /// empty in the constructor, so later Length checks never see null.
    /// </summary>
    private readonly string stepId;
    private readonly ProgressStepSettings steps;
    private readonly string dataFolder;
    /// <summary>
    /// Not called here; it is only handed on to task windows opened from OpenTask.
    /// </summary>
    private readonly Func<Task<bool>>? persistAsync;
    /// <summary>
    /// True while EditBox shows the raw note; Edit_Click flips it, and AppendImage reads it to keep
    /// the open editor in step with the stored note.
    /// </summary>
    private bool editing;
    /// <summary>
    /// Null until DocumentPanel_Loaded runs; ShowDocuments returns early before then.
    /// </summary>
    private ContentControl? documentHost;

    /// <summary>この画面で何かを変えた時に 真。</summary>
    public bool Saved { get; private set; }

    public DocumentWindow(
        ProjectData project,
        string stepId,
        ProgressStepSettings steps,
        string dataFolder,
        Func<Task<bool>>? persistAsync = null)
    {
        // Must run first, because every named element used below (Side, HintText, the chips) is
        // created here.
        InitializeComponent();
        // The current person is passed as a lambda, so it is read each time the callback runs
        // rather than once now.
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "書類", () => MainWindow.CurrentPerson);
        this.project = project;
        this.stepId = stepId ?? "";
        this.steps = steps;
        this.dataFolder = dataFolder;
        this.persistAsync = persistAsync;
        // Window-level handlers accept image files for the note; the document box from
        // AddDocumentsBox handles its own drag events and marks them handled, so a file dropped on
        // that box goes to the document folder and not into the note.
        AllowDrop = true;
        Drop += Window_Drop;
        DragOver += Window_DragOver;
        // Fields are assigned above because Side.Load and Build both read stepId and dataFolder.
        Side.Load(project, this.stepId, dataFolder);
        Side.OpenTaskRequested += OpenTask;
        Build();
    }

    private void DocumentPanel_Loaded(object sender, RoutedEventArgs e)
    {
        // The sender is cast straight to ContentControl, so this handler must be attached to one
        // in the markup.
        documentHost = (ContentControl)sender;
        ShowDocuments();
    }

    /// <summary>プロジェクトのフォルダの中の資料を、フォルダごとに表示し、追加と開封に使う。</summary>
    private void ShowDocuments()
    {
        if (documentHost is null) return;
        // All documents are listed once and then grouped per folder; an item whose Folder is not
        // among FoldersFor is not shown, yet it still counts toward all.Count.
        var all = DocumentFiles.List(dataFolder, project);
        var list = new StackPanel { Margin = new Thickness(16) };
        list.Children.Add(new TextBlock { Text = "資料", FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
        // Every folder gets an expander, even an empty one, which shows a placeholder line
        // instead.
        foreach (var folder in ProjectFolder.FoldersFor(dataFolder, project))
        {
            var items = all.Where(x => x.Folder == folder).ToList();
            var inner = new StackPanel();
            foreach (var item in items) inner.Children.Add(DocumentRow(item));
            if (items.Count == 0)
                inner.Children.Add(new TextBlock
                {
                    Text = "資料はまだありません",
                    Foreground = ResourceBrush("MutedInk"),
                    Margin = new Thickness(8), FontSize = 12
                });
            list.Children.Add(new Expander
            {
                Header = $"{folder}　{items.Count}件",
                IsExpanded = true,
                Content = inner,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
        // The add box is drawn large only when the project has no documents at all.
        list.Children.Add(AddDocumentsBox(all.Count == 0));
        // Replacing the whole Content is how AddDocuments refreshes the list after files are
        // added.
        documentHost.Content = new Border
        {
            Background = ResourceBrush("CardBg"),
            BorderBrush = ResourceBrush("Line"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list }
        };
    }

    private UIElement DocumentRow(DocumentFiles.Item item)
    {
        // KindOf supplies the chip label and two resource keys; ResourceBrush casts them to
        // SolidColorBrush, so those keys must name solid brushes.
        var kind = DocumentFiles.KindOf(item.Path);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var tag = new Border
        {
            Background = ResourceBrush(kind.Background),
            CornerRadius = (CornerRadius)FindResource("RadiusChip"),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock { Text = kind.Label, Foreground = ResourceBrush(kind.Foreground), FontSize = 11 }
        };
        grid.Children.Add(tag);
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = item.Name, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold });
        // Second line: change time as yyyy-MM-dd HH:mm, a full-width space, then the size text
        // from DocumentFiles.SizeText.
        text.Children.Add(new TextBlock
        {
            Text = $"{item.Changed:yyyy-MM-dd HH:mm}　{DocumentFiles.SizeText(item.Size)}",
            Foreground = ResourceBrush("MutedInk"), FontSize = 11
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var button = new Button
        {
            Content = grid,
            Style = (Style)FindResource("NwsButton"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(8),
            ToolTip = "既定のアプリで開く"
        };
        // Open failures (such as a file with no associated app) are reported in HintText rather
        // than a dialog.
        button.Click += (_, _) =>
        {
            try { Open(item.Path); }
            catch (Exception error) { HintText.Text = "資料を開けませんでした：" + error.Message; }
        };
        return button;
    }

    /// <summary>資料一覧の下に出す、ドロップ枠と「ファイルを選ぶ」ボタン。資料がない時は大きく出す。クリックとドラッグの両方で置ける。</summary>
    private UIElement AddDocumentsBox(bool large)
    {
        // large scales the arrow and title font, the padding and the top margin, and adds two
        // extra explanatory lines.
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = "↓", Foreground = ResourceBrush("InfoInk"),
            FontSize = large ? 24 : 16, HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = "ここにドキュメントを置いてください", FontWeight = FontWeights.Bold,
            FontSize = large ? 16 : 13, HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = "ファイルを、この枠に放り込むだけです。", Foreground = ResourceBrush("MutedInk"),
            FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center
        });
        if (large)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "仕様書・図面・議事録・写真　なんでも入ります", Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            stack.Children.Add(new TextBlock
            {
                Text = "プロジェクトのフォルダに、そのまま保存されます", Foreground = ResourceBrush("InfoInk"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }
        var choose = new Button
        {
            Content = "ファイルを選ぶ", Style = (Style)FindResource("NwsButtonPrimary"),
            Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center
        };
        choose.Click += (_, _) => ChooseDocuments();
        stack.Children.Add(choose);
        var grid = new Grid { AllowDrop = true, Margin = new Thickness(0, large ? 8 : 16, 0, 0) };
        grid.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Stroke = ResourceBrush("BrandLight"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 10, RadiusY = 10
        });
        var border = new Border
        {
            Background = ResourceBrush("InfoBg"),
            Padding = new Thickness(16, large ? 28 : 14, 16, large ? 28 : 14), Child = stack,
            Opacity = 0.72
        };
        grid.Children.Add(border);
        // Marking DragOver handled keeps Window_DragOver from running, which would otherwise show
        // None for any non-image file.
        grid.DragOver += (_, e) =>
        {
            // Only file drops show the copy cursor; any other data shows None.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        grid.Drop += (_, e) =>
        {
            e.Handled = true;
            // Non-file data becomes an empty array, so AddDocuments still runs and shows whatever
            // reason DocumentFiles.Add gives.
            AddDocuments(e.Data.GetDataPresent(DataFormats.FileDrop) ? (string[])e.Data.GetData(DataFormats.FileDrop) : Array.Empty<string>());
        };
        return grid;
    }

    private void ChooseDocuments()
    {
        var dialog = new OpenFileDialog
        {
            Title = "資料を選んでください",
            Filter = "すべてのファイル (*.*)|*.*",
            Multiselect = true
        };
        // ShowDialog returns bool?, so comparing with true treats both cancel and null as nothing
        // chosen.
        if (dialog.ShowDialog(this) == true) AddDocuments(dialog.FileNames);
    }

    private void AddDocuments(IEnumerable<string> files)
    {
        var result = DocumentFiles.Add(dataFolder, project, files);
        // With Added 2 and a non-empty Reason the hint is the success text, a full-width space,
        // then the reason; with Added 0 only the failure text and reason appear.
        HintText.Text = result.Added > 0
            ? $"資料を {result.Added} 件追加しました。" + (result.Reason.Length > 0 ? "　" + result.Reason : "")
            : "資料を追加できませんでした：" + result.Reason;
        ShowDocuments();
    }

    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource is not a
    /// SolidColorBrush.
    /// </summary>
    private System.Windows.Media.SolidColorBrush ResourceBrush(string key) => (System.Windows.Media.SolidColorBrush)FindResource(key);

    /// <summary>
    /// 横の一覧のリンクから、そのタスクの区分（既定はこの区分）のタスクの画面を開く。
    /// </summary>
    private void OpenTask(string taskId)
    {
        // An empty taskId (from Task_Click) opens the task screen for this step; a known id
        // switches to that task's step, and an unknown id keeps this one.
        var target = stepId;
        if (taskId.Length > 0)
        {
            var task = (project.Tasks ?? new List<TaskData>()).FirstOrDefault(t => string.Equals(t.Id, taskId, StringComparison.Ordinal));
            // A task with a null StepId maps to an empty id, which is the pending step.
            if (task != null) target = task.StepId ?? "";
        }
        // Checked after the target is resolved; when it refuses, nothing opens and the side list
        // is not refreshed.
        if (App.RefuseLegacyScreen(this)) return;
        var window = App.CreateTaskWindow(project, target, steps, dataFolder, taskId, persistAsync);
        window.Owner = this;
        window.ShowDialog();
        // Only milestones are redrawn, since their task progress line comes from the project's
        // tasks; the side list is refreshed whether or not anything was saved.
        if (window.Saved)
        {
            Saved = true;
            ShowMilestones();
        }
        Side.Refresh();
    }

    /// <summary>ペンディング（残る作業）の画面か。</summary>
    private bool IsPending => stepId.Length == 0;

    /// <summary>
    /// Recomputed on every read from the end date, stored priority and the current time, so the
    /// value can change while the window is open.
    /// </summary>
    private int EffectiveProjectPriority => Rank.EffectivePriority(project.EndDate, project.Priority, DateTime.Now);

    private string StepName => IsPending ? "ペンディング件数" : steps.NameOf(stepId);

    private void Build()
    {
        // Called once from the constructor, so the header reflects the project as it was when the
        // window opened.
        Title = project.Name + "　" + StepName;
        TitleText.Text = project.Name;
        // The missing-owner box shows only for a real step whose owner is blank.
        MissingOwnerBox.Visibility = !IsPending && string.IsNullOrWhiteSpace(project.OwnerOf(stepId))
            ? Visibility.Visible : Visibility.Collapsed;
        if (IsPending)
        {
            // Pending mode uses a fixed red chip and hides edit, image, AI and rank controls, so
            // its body can only be read.
            StepChip.Background = Brush("#B42323");
            StepChipText.Foreground = Brushes.White;
            StepChipText.Text = $"ペンディング　{OpenTasks().Count} 件";
            SubText.Text = "終わっていない残件の一覧です。";
            HintText.Text = "残件はプロジェクトの「残件」から自動で出しています。ここでは編集できません。";
            EditButton.Visibility = Visibility.Collapsed;
            AddImageButton.Visibility = Visibility.Collapsed;
            MeetingButton.Visibility = Visibility.Collapsed;
            RankRow.Visibility = Visibility.Collapsed;
        }
        else
        {
            var definition = steps.Find(stepId);
            // An unknown step id falls back to a grey chip with white text.
            var background = definition?.Color ?? "#9AA4B1";
            var foreground = definition?.TextColor ?? "#FFFFFF";
            StepChip.Background = Brush(background);
            StepChipText.Foreground = Brush(foreground);
            StepChipText.Text = $"{StepName}　{project.ProgressOf(stepId)}%";
            // Without a description the subtitle is just the project rank code; with one, the
            // description comes first.
            SubText.Text = string.IsNullOrWhiteSpace(definition?.Description)
                ? "区分 " + Rank.Code(project.Importance, EffectiveProjectPriority)
                : definition!.Description + "　／　区分 " + Rank.Code(project.Importance, EffectiveProjectPriority);
            HintText.Text = "「編集する」で中身を書けます。# 見出し　- 箇条書き　**太字**　--- 区切り線 が使えます。";
            // The stored per-step rank is split into importance and priority; a priority of 0 or
            // below selects the item tagged "0", which means none.
            var (importance, priority) = Rank.Parse(project.RankOf(stepId));
            SelectByTag(RankImportanceBox, importance);
            // Setting the selections here raises Rank_Changed, which ignores them because the
            // window is not loaded yet.
            SelectByTag(RankPriorityBox, priority > 0 ? priority.ToString() : "0");
            ShowUrgentMark();
            ShowRankHelp();
        }
        ShowBody();
        ShowAchievements();
    }

    private void ShowAchievements()
    {
        // Rows, columns and cells are all cleared so repeated calls rebuild the table from
        // scratch.
        AchievementGrid.Children.Clear();
        AchievementGrid.RowDefinitions.Clear();
        AchievementGrid.ColumnDefinitions.Clear();
        AchievementGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        AchievementGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        AchievementGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // Keys are member names and values are day counts; each member's dates come from
        // AchievementLogic.Detail.
        var days = AchievementLogic.DaysByMember(project);
        // Cell reads this local through its closure, so it always writes into the row most
        // recently added.
        int row = 0;
        AchievementGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Cell("社員", 0, true); Cell("日数", 1, true); Cell("対応した日", 2, true);
        row++;
        foreach (var pair in days)
        {
            AchievementGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(pair.Key, 0, false);
            Cell(pair.Value + "日", 1, false);
            // Dates are written as M/d and separated by spaces.
            Cell(string.Join(" ", AchievementLogic.Detail(project, pair.Key).Select(x => x.ToString("M/d"))), 2, false);
            row++;
        }
        if (days.Count == 0)
        {
            AchievementGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell("対応日はまだ登録されていません。", 0, false);
            // Children[^1] is the placeholder just added, spanned across all three columns.
            Grid.SetColumnSpan(AchievementGrid.Children[^1], 3);
        }

        void Cell(string text, int column, bool heading = false)
        {
            var block = new TextBlock
            {
                Text = text,
                FontWeight = heading ? FontWeights.Bold : FontWeights.Normal,
                Padding = new Thickness(6),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(block, row);
            Grid.SetColumn(block, column);
            AchievementGrid.Children.Add(block);
        }
    }

    private void Rank_Changed(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded filters out the selection events raised while Build sets the initial values, so
        // merely opening the window does not set Saved.
        if (!IsLoaded || IsPending) return;
        var importance = TagOf(RankImportanceBox);
        var priority = TagOf(RankPriorityBox);
        // Importance and priority tags are concatenated, so tags X and 2 give X2, while X with
        // priority 0 gives just X.
        var rank = importance + (priority == "0" ? "" : priority);
        project.SetRank(stepId, rank);
        Saved = true;
        ShowUrgentMark();
    }

    /// <summary>区分の説明。何も決めていなければ、決められることを促す。</summary>
    private void ShowRankHelp()
    {
        var rank = project.RankOf(stepId);
        // An empty rank gets a prompt explaining the rank applies to this step only; otherwise the
        // rank is shown with its importance and priority descriptions.
        RankHelpText.Text = rank.Length == 0
            ? "「" + StepName + "」だけの急ぎ度です。プロジェクト全体ではありません。　決めると、線表と一覧にこの札が出ます。空のままでも構いません。"
            : $"「{StepName}」は {rank} です（{Rank.ImportanceDetail(Rank.Parse(rank).Item1)}／{Rank.PriorityDetail(Rank.Parse(rank).Item2)}）。"
            + "　プロジェクト全体ではなく、この段階だけの急ぎ度です。";
    }

    private void ShowUrgentMark()
    {
        var rank = project.RankOf(stepId);
        // Refreshed after every rank change, since IsUrgent is judged from the stored step rank.
        UrgentMark.Visibility = Rank.IsUrgent(rank) ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SelectByTag(ComboBox box, string tag)
    {
        // Tags are compared case-insensitively; with no match the first item is chosen, so the box
        // must contain at least one item and all items must be ComboBoxItems for the Cast.
        box.SelectedItem = box.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(x => string.Equals(x.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            ?? box.Items[0];
    }

    private static string TagOf(ComboBox box)
    {
        // Returns an empty string when nothing is selected or the item has no tag.
        return (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
    }

    /// <summary>
    /// A task counts as open unless its Status contains the text 完了 anywhere; Status is assumed to
    /// be non-null.
    /// </summary>
    private List<TaskData> OpenTasks() => (project.Tasks ?? new List<TaskData>())
        .Where(t => !t.Status.Contains("完了", StringComparison.Ordinal)).ToList();

    private void ShowBody()
    {
        // Cleared on every call because edits, pasted images and saves all re-render through here.
        BodyPanel.Children.Clear();
        if (IsPending)
        {
            var open = OpenTasks();
            // The pending branch returns before milestones, missing headings and images, which
            // apply only to real steps.
            if (open.Count == 0) { BodyPanel.Children.Add(Note("終わっていない残件はありません。")); return; }
            int n = 1;
            foreach (var task in open) BodyPanel.Children.Add(TaskBlock(n++, task));
            return;
        }
        var text = project.NoteOf(stepId);
        // A blank note for a step with a template is seeded from the template and stored at once,
        // so just viewing such a step sets Saved.
        if (string.IsNullOrWhiteSpace(text) && NoteTemplates.HasTemplate(stepId))
        {
            text = NoteTemplates.Blank(stepId, project.Name);
            project.SetNote(stepId, text);
            Saved = true;
        }
        // Milestones, missing headings and images are drawn before the empty check, so they update
        // even when the note is blank.
        ShowMilestones();
        ShowMissing(text);
        ShowImages(text);
        if (string.IsNullOrWhiteSpace(text))
        {
            BodyPanel.Children.Add(Note("まだ何も書かれていません。「編集する」から書けます。"));
            return;
        }
        // Both scroll bars are disabled so the surrounding ViewScroll scrolls the page instead of
        // a nested viewer.
        BodyPanel.Children.Add(new FlowDocumentScrollViewer
        {
            Document = SimpleMarkdown.ToFlowDocument(text),
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsToolBarVisible = false, Padding = new Thickness(0),
            BorderThickness = new Thickness(0), Background = Brushes.Transparent
        });
    }

    private void Task_Click(object sender, RoutedEventArgs e)
    {
        // An empty id means "this step" in OpenTask.
        OpenTask("");
    }

    private async void Meeting_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Material is gathered from the whole project folder, not only this step.
            var folder = ProjectFolder.PathFor(dataFolder, project);
            var material = AiConsult.あつめる(folder);
            // Both counts zero means the folder had no files read and none that failed, so the
            // user is told what to add first and no request is sent.
            if (material.読んだファイル数 == 0 && material.読めなかった.Count == 0)
            {
                MessageBox.Show(
                    this,
                    "読める資料が1つもありませんでした。" + Environment.NewLine + Environment.NewLine
                        + "まず 00_基本情報 のフォルダに、この案件について分かっていることを入れてください。",
                    "AIに相談", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var stepName = steps.NameOf(stepId);
            var ok = MessageBox.Show(this,
                AiConsult.読みますの文(material) + Environment.NewLine + Environment.NewLine
                    + "【" + stepName + "】について、AIに相談しますか？",
                "AIに相談", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ok != MessageBoxResult.Yes) return;
            // Disabled for the duration of the await so a second request cannot start; it is
            // re-enabled on the success path and in the catch.
            MeetingButton.IsEnabled = false;
            HintText.Text = "AIに聞いています…";
            var reply = await AiGate.聞くAsync(AiConsult.頼み文(stepName), material.本文);
            MeetingButton.IsEnabled = true;
            if (!reply.Ok)
            {
                HintText.Text = "AIに相談できませんでした。";
                MessageBox.Show(this, reply.Reason, "AIに相談", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The reply is shown before anything is written; only Yes saves it.
            if (MessageBox.Show(this,
                    reply.Text + Environment.NewLine + Environment.NewLine
                        + "この内容をファイルにして【" + stepName + "】のフォルダに保存しますか？",
                    "AIの返事", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                HintText.Text = "AIの返事を見ました（保存していません）。";
                return;
            }
            // The reply goes to a file, not into the note, so Saved is left unchanged.
            var path = AiConsult.保存する(folder, stepId, stepName, reply.Text, material);
            HintText.Text = "AIの返事を保存しました。保存先は管理者が確認できます。";
            Open(path);
        }
        catch (Exception)
        {
            // Any exception from gathering, asking, saving or opening lands here; the button is
            // re-enabled before the warning.
            MeetingButton.IsEnabled = true;
            Warn("AIの返事を保存できませんでした。入力と返事は残っています。保存先を確認して、もう一度お試しください。");
        }
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        // Opens the folder path returned by ProjectFolder.EnsureFor through the shell.
        try { Open(ProjectFolder.EnsureFor(dataFolder, project)); }
        catch (Exception error) { Warn(error.Message); }
    }

    private static void Open(string path)
    {
        // UseShellExecute hands the path to the shell, which opens files with their associated app
        // and folders in the file browser; it throws when that fails.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>本文に貼られている画像を、本文の下にそのまま並べて見せる。</summary>
    private void ShowImages(string text)
    {
        // Cleared first so a re-render after an edit does not duplicate images.
        ImagePanel.Children.Clear();
        if (IsPending) return;
        // Each match is a caption and a path relative to dataFolder, resolved below with
        // NoteImages.FullPath.
        var images = NoteImages.Find(text);
        if (images.Count == 0) return;
        ImagePanel.Children.Add(new TextBlock
        {
            Text = $"貼られている画像　{images.Count} 枚", FontWeight = FontWeights.Bold,
            FontSize = 15, Foreground = Brush("#1B2430"), Margin = new Thickness(0, 8, 0, 8)
        });
        foreach (var (caption, relative) in images)
        {
            var full = NoteImages.FullPath(dataFolder, relative);
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            if (File.Exists(full))
            {
                try
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards and decode errors are caught by this try.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(full);
                    bitmap.EndInit();
                    stack.Children.Add(new Border
                    {
                        BorderBrush = Brush("#CBD2DB"), BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6), Padding = new Thickness(4),
                        Background = Brushes.White,
                        Child = new Image { Source = bitmap, Stretch = System.Windows.Media.Stretch.Uniform, MaxHeight = 420 }
                    });
                }
                catch (Exception error)
                {
                    stack.Children.Add(Note($"画像を開けませんでした：{relative}　（{error.Message}）"));
                }
            }
            else stack.Children.Add(Note("画像が見つかりません：" + relative));
            stack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(caption) ? relative : caption,
                FontSize = 12, Foreground = Brush("#69727E"), Margin = new Thickness(2, 5, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            ImagePanel.Children.Add(stack);
        }
    }

    /// <summary>画像を貼りたい時のボタン。クリップボードに画像があればそれを、なければファイルを選ぶ。</summary>
    private void AddImage_Click(object sender, RoutedEventArgs e)
    {
        // With an image on the clipboard the user picks: Yes pastes it, No falls through to the
        // file dialog, Cancel stops; without one the dialog opens directly.
        if (Clipboard.ContainsImage())
        {
            var ask = MessageBox.Show(this,
                "コピーされている画像を貼りますか？" + Environment.NewLine + "「いいえ」を押すと、ファイルを選べます。",
                "画像を貼る", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (ask == MessageBoxResult.Cancel) return;
            if (ask == MessageBoxResult.Yes)
            {
                try
                {
                    var pasted = NoteImages.SaveFromClipboard(Clipboard.GetImage(), dataFolder, project.Name, stepId);
                    AppendImage(pasted, "貼り付けた画面");
                }
                catch (Exception error) { Warn(error.Message); }
                return;
            }
        }
        var dialog = new OpenFileDialog
        {
            Title = "貼る画像を選んでください",
            Filter = "画像 (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true) return;
        // Each file is saved and appended on its own, so one failure warns and the rest still go
        // in.
        foreach (var file in dialog.FileNames)
        {
            try
            {
                var path = NoteImages.SaveFromFile(file, dataFolder, project.Name, stepId);
                AppendImage(path, Path.GetFileNameWithoutExtension(file));
            }
            catch (Exception error) { Warn(error.Message); }
        }
    }

    /// <summary>画面のどこかに、画像（ファイル）を直接ドロップした時にも貼る。</summary>
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // ドラッグを受け取る前に「貼れるか」を見せる。表示だけで、判断は受け取る時と同じ関数に任せる。
        var allowed = !IsPending
            && e.Data.GetDataPresent(DataFormats.FileDrop)
            && ((string[])e.Data.GetData(DataFormats.FileDrop)).Any(NoteImages.IsImageFile);
        // Handled keeps the drag from bubbling on; the effect only changes the cursor.
        e.Effects = allowed ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Pending mode never accepts images, matching the DragOver check.
        if (IsPending || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        foreach (var file in (string[])e.Data.GetData(DataFormats.FileDrop))
        {
            // Non-image files in a mixed drop are skipped silently.
            if (!NoteImages.IsImageFile(file)) continue;
            try
            {
                var path = NoteImages.SaveFromFile(file, dataFolder, project.Name, stepId);
                AppendImage(path, Path.GetFileNameWithoutExtension(file));
            }
            catch (Exception error) { Warn(error.Message); }
        }
    }

    /// <summary>画像の行を本文の末尾に足して、すぐ保存する。</summary>
    private void AppendImage(string relativePath, string caption)
    {
        var text = project.NoteOf(stepId);
        // Ensures the image line stands as its own paragraph: a note "abc" with no trailing
        // newline gets one newline, then a blank line, the image line and a final newline.
        if (text.Length > 0 && !text.EndsWith(Environment.NewLine)) text += Environment.NewLine;
        text += Environment.NewLine + NoteImages.MarkdownLine(caption, relativePath) + Environment.NewLine;
        project.SetNote(stepId, text);
        // In edit mode the same line also goes into EditBox; otherwise pressing save later would
        // overwrite the stored note with editor text that lacks the image.
        if (editing)
        {
            var edit = EditBox.Text;
            if (edit.Length > 0 && !edit.EndsWith(Environment.NewLine)) edit += Environment.NewLine;
            EditBox.Text = edit + Environment.NewLine + NoteImages.MarkdownLine(caption, relativePath) + Environment.NewLine;
        }
        Saved = true;
        HintText.Text = "画像を貼りました：" + relativePath;
        // The body is re-rendered so the new image appears at once below the text.
        ShowBody();
        ShowAchievements();
    }

    /// <summary>
    /// Shared warning dialog used by the image, folder and AI handlers.
    /// </summary>
    private void Warn(string message) => MessageBox.Show(this, message, "画像を貼る", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>この区分で、進捗ごとに確認する段階を出す。</summary>
    private void ShowMilestones()
    {
        MilestonePanel.Children.Clear();
        // Hidden in pending mode and for steps with no milestone table in
        // NoteTemplates.Milestones.
        if (IsPending || !NoteTemplates.Milestones.TryGetValue(stepId, out var rows)) { MilestoneBox.Visibility = Visibility.Collapsed; return; }
        var progress = project.ProgressOf(stepId);
        // Rows are sorted by percent, and a row counts as reached when progress is at or above it;
        // with progress 50, rows at 25 and 50 are ticked and a row at 75 is not.
        foreach (var (percent, meaning) in rows.OrderBy(x => x.Item1))
        {
            var reached = progress >= percent;
            var line = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            line.Children.Add(new TextBlock { Text = reached ? "✔" : "□", Width = 22, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brush(reached ? "#1F7A45" : "#98A0AB") });
            line.Children.Add(new TextBlock { Text = percent + "%", Width = 46, FontWeight = FontWeights.Bold, FontSize = 13, Foreground = Brush(reached ? "#123A5E" : "#69727E") });
            line.Children.Add(new TextBlock { Text = meaning, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 620, Foreground = Brush(reached ? "#1B2430" : "#69727E") });
            MilestonePanel.Children.Add(line);
        }
        var tasks = project.TaskProgressText(stepId);
        // The task progress line appears only when TaskProgressText returns something.
        if (tasks.Length > 0)
            MilestonePanel.Children.Add(new TextBlock { Text = $"タスク　{tasks}　（20 件まで）", FontWeight = FontWeights.Bold, FontSize = 13, Foreground = Brush("#123A5E"), Margin = new Thickness(22, 10, 0, 0) });
        var next = NoteTemplates.NextOf(stepId, progress);
        // The next-step hint from NoteTemplates.NextOf is added only when non-empty.
        if (next.Length > 0)
            MilestonePanel.Children.Add(new TextBlock { Text = next, FontWeight = FontWeights.Bold, FontSize = 13, Foreground = Brush("#0A5E9C"), Margin = new Thickness(22, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        MilestoneBox.Visibility = Visibility.Visible;
    }

    /// <summary>決められている見出しで、まだ書かれていないものを知らせる。</summary>
    private void ShowMissing(string text)
    {
        // Only steps with a template have required headings to check.
        if (IsPending || !NoteTemplates.HasTemplate(stepId))
        {
            MissingBox.Visibility = Visibility.Collapsed;
            return;
        }
        var missing = NoteTemplates.MissingHeadings(stepId, text);
        if (missing.Count == 0) { MissingBox.Visibility = Visibility.Collapsed; return; }
        // Missing headings are joined with a separator, followed by their count and a prompt to
        // edit.
        MissingText.Text = string.Join("　／　", missing) + $"　　（{missing.Count} 件）「編集する」から書いてください。";
        MissingBox.Visibility = Visibility.Visible;
    }

    private static TextBlock Note(string text)
    {
        return new TextBlock
        {
            Text = text, Foreground = Brush("#69727E"),
            Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap
        };
    }

    private static UIElement TaskBlock(int no, TaskData task)
    {
        var stack = new StackPanel();
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        head.Children.Add(new TextBlock { Text = $"{no}.", FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 8, 0), Foreground = Brush("#69727E") });
        head.Children.Add(new TextBlock { Text = task.Subject, FontWeight = FontWeights.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 });
        if (!string.IsNullOrWhiteSpace(task.Status))
            head.Children.Add(new Border
            {
                Background = Brush("#EFF1F4"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(10, 0, 0, 0),
                Child = new TextBlock { Text = task.Status, FontSize = 12, Foreground = Brush("#69727E") }
            });
        stack.Children.Add(head);
        if (!string.IsNullOrWhiteSpace(task.Detail))
            stack.Children.Add(new TextBlock { Text = task.Detail, FontSize = 13, Foreground = Brush("#4B5563"), Margin = new Thickness(22, 5, 0, 0), TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Background = Brushes.White, BorderBrush = Brush("#E3E7ED"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 8), Child = stack
        };
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // First press opens the editor seeded with the note, or the template when blank; the
        // template is not stored until save.
        if (!editing)
        {
            var text = project.NoteOf(stepId);
            if (string.IsNullOrWhiteSpace(text) && NoteTemplates.HasTemplate(stepId))
                text = NoteTemplates.Blank(stepId, project.Name);
            EditBox.Text = text;
            EditBox.Visibility = Visibility.Visible;
            ViewScroll.Visibility = Visibility.Collapsed;
            EditButton.Content = "保存する";
            // Printing is disabled while editing because it would print the stored note, not the
            // unsaved editor text.
            PrintButton.IsEnabled = false;
            HintText.Text = "書き終わったら「保存する」を押してください。# 見出し　- 箇条書き　**太字**　--- 区切り線";
            editing = true;
            EditBox.Focus();
            return;
        }
        // Second press stores the editor text as is, even when empty, then leaves edit mode and
        // re-renders.
        project.SetNote(stepId, EditBox.Text);
        Saved = true;
        EditBox.Visibility = Visibility.Collapsed;
        ViewScroll.Visibility = Visibility.Visible;
        EditButton.Content = "編集する";
        PrintButton.IsEnabled = true;
        HintText.Text = "保存しました。";
        editing = false;
        ShowBody();
        ShowAchievements();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Permission is checked before the printer dialog is shown.
        if (!Permission.EnsurePrintAllowed(this)) return;
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true) return;
        // The page width follows the printer's printable width. ColumnWidth set to that width
        // keeps the flow in one column.
        var document = BuildPrintDocument(dialog.PrintableAreaWidth);
        // The paginator comes from the IDocumentPaginatorSource interface that FlowDocument
        // implements; the job name is the project and step name.
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, project.Name + "　" + StepName);
    }

    private FlowDocument BuildPrintDocument(double width)
    {
        // Order of content: title, a metadata line, the body (pending list or note), the
        // achievement table, then a footer.
        var document = new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI"), FontSize = 12,
            PagePadding = new Thickness(50), ColumnWidth = width,
            PageWidth = width
        };
        document.Blocks.Add(new Paragraph(new Run(project.Name + "　－　" + StepName))
        { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        // Pending mode prints the open task count; a step prints its progress percent.
        var progress = IsPending ? "終わっていない残件　" + OpenTasks().Count + " 件" : "進捗 " + project.ProgressOf(stepId) + "％";
        document.Blocks.Add(new Paragraph(new Run(progress
            + (IsPending || project.RankOf(stepId).Length == 0 ? "" : "　／　この項目の区分 " + project.RankOf(stepId))
            + "　／　プロジェクトの区分 " + Rank.Code(project.Importance, EffectiveProjectPriority)
            + (IsPending ? "" : ((NoteTemplates.MeaningOf(stepId, project.ProgressOf(stepId)) is { Length: > 0 } note3)
                ? Environment.NewLine + "段階：" + note3
                : ""))
            + $"（{Rank.ImportanceLabel(project.Importance)}・{Rank.PriorityLabel(EffectiveProjectPriority)}）"
            + $"　／　作った人 {project.Creator}　／　印刷 {DateTime.Now:yyyy-MM-dd HH:mm}"))
        { FontSize = 11, Foreground = Brush("#69727E"), Margin = new Thickness(0, 0, 0, 14) });
        if (IsPending)
        {
            int n = 1;
            foreach (var task in OpenTasks())
            {
                var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
                paragraph.Inlines.Add(new Run($"{n++}. {task.Subject}") { FontWeight = FontWeights.Bold });
                if (!string.IsNullOrWhiteSpace(task.Status)) paragraph.Inlines.Add(new Run("　［" + task.Status + "］") { FontSize = 11 });
                if (!string.IsNullOrWhiteSpace(task.Detail))
                {
                    paragraph.Inlines.Add(new LineBreak());
                    paragraph.Inlines.Add(new Run("　　" + task.Detail));
                }
                document.Blocks.Add(paragraph);
            }
            // OpenTasks is evaluated again here; when it is empty a placeholder paragraph is
            // printed instead.
            if (OpenTasks().Count == 0) document.Blocks.Add(new Paragraph(new Run("終わっていない残件はありません。")));
        }
        else
        {
            var text = project.NoteOf(stepId);
            // A blank note is printed as a placeholder rather than an empty body.
            if (string.IsNullOrWhiteSpace(text)) text = "（まだ何も書かれていません）";
            var source = SimpleMarkdown.ToFlowDocument(text);
            // A block can belong to only one FlowDocument, so each is removed from the parsed
            // source before being added; ToList snapshots the list so removing does not break the
            // loop.
            foreach (var block in source.Blocks.ToList())
            {
                source.Blocks.Remove(block);
                document.Blocks.Add(block);
            }
        }
        var days = AchievementLogic.DaysByMember(project);
        document.Blocks.Add(new Paragraph(new Run("対応の実績"))
        { FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 6) });
        var table = new Table();
        // Column widths are 120 for the member, 60 for days, and the rest for the dates.
        table.Columns.Add(new TableColumn { Width = new GridLength(120) });
        table.Columns.Add(new TableColumn { Width = new GridLength(60) });
        table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        group.Rows.Add(Row("社員", "日数", "対応した日"));
        foreach (var pair in days)
            group.Rows.Add(Row(pair.Key, pair.Value + "日", string.Join(" ", AchievementLogic.Detail(project, pair.Key).Select(x => x.ToString("M/d")))));
        // With no members the placeholder fills the first cell and the other two are empty.
        if (days.Count == 0) group.Rows.Add(Row("対応日はまだ登録されていません。", "", ""));
        document.Blocks.Add(table);
        document.Blocks.Add(new Paragraph(new Run("© 株式会社サンプル商会　AI プロジェクト管理"))
        { FontSize = 10, Foreground = Brush("#98A0AB"), Margin = new Thickness(0, 20, 0, 0) });
        return document;
    }

    internal static TableRow Row(params string[] cells)
    {
        var row = new TableRow();
        // One cell per argument, each a padded paragraph, so callers pass exactly as many strings
        // as the table has columns.
        foreach (var cell in cells) row.Cells.Add(new TableCell(new Paragraph(new Run(cell))) { Padding = new Thickness(4) });
        return row;
    }

    private static System.Windows.Media.SolidColorBrush Brush(string hex)
    {
        // Parses a hex color such as "#1B2430"; an unparsable string yields gray instead of
        // throwing.
        try { return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)); }
        catch (Exception) { return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray); }
    }
}
