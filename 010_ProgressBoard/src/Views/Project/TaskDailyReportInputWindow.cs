/*
 * Shows and saves a task's daily report in a WPF window. The form switches between a progress form
 * with one report body and a trouble form with phenomenon, cause, treatment and result fields, and
 * also has parts and expense tables. The constructor creates the field controls, Build lays them
 * out, LoadInitialValues copies the view model into them, and then the category visibility is
 * applied. After that, the two kind buttons drive the hidden category combo, which toggles which
 * field group is shown. SubmitAsync validates the input, serializes it with the parts and expense
 * rows to JSON, and saves through the revision service, keeping the returned version for the next
 * save. BuildPrintDocument builds an A4 portrait page from the same controls, and PrintReport
 * wraps its paginator to stamp a footer and page numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using BriveNix.Core;
using AltaRo;
using LandeRia;
using ProgressBoard.Application.DailyReports;
using ProgressBoard.Application.Shell;
using ProgressBoard.Views.Common;
using ProgressBoard.Views;
using ProgressBoard.Views.Project;
namespace ProgressBoard.Views.Project;

/// <summary>
/// Holds every input control as a field, so that validation, JSON building and printing all read
/// the same live controls rather than a separate model.
/// </summary>
public sealed class TaskDailyReportInputWindow : Window
{
    /// <summary>
    /// Supplies the read-only header values, the initial field contents and the ids (tenant,
    /// report, project, task, user, expense) that go into the save request and the expense editor.
    /// </summary>
    private readonly TaskDailyReportViewModel _viewModel;
    /// <summary>
    /// Assigned only when the view model has a stable scope; otherwise it stays null and
    /// SubmitAsync stops with an error message instead of saving.
    /// </summary>
    private readonly DailyReportRevisionTransactionService _service;
    /// <summary>
    /// These two texts are the category combo's items and are also what every kind check compares
    /// SelectedItem against, so both uses must stay identical.
    /// </summary>
    private const string ProgressKind = "進捗日報";
    private const string TroubleKind = "トラブル日報";
    private readonly ComboBox _category;
    private readonly TextBlock heading;
    /// <summary>
    /// Placeholder buttons; Build replaces both, and UpdateCategoryVisibility styles the
    /// replacements, so Build must run before the first visibility update.
    /// </summary>
    private Button kindProgress = new();
    private Button kindTrouble = new();
    private readonly ComboBox _audience;
    private readonly ComboBox _progress;
    private readonly ComboBox _status;
    /// <summary>
    /// Written as Status into both the report JSON and the save request on every save.
    /// </summary>
    public const string SavedStatus = "保存";
    private readonly ComboBox _completion;
    private readonly DatePicker _reportDate;
    /// <summary>
    /// Date picker for the re-visit day; each change is mirrored as yyyy-MM-dd text into _nextDate,
    /// which is what validation, saving and printing actually read.
    /// </summary>
    private readonly DatePicker _nextPicker;
    private readonly StackPanel _nextPanel;
    private readonly StackPanel _progressFields;
    private readonly TextBox _subject, _minutes, _body;
    private readonly TextBox _phenomenon;
    private readonly TextBox _cause;
    private readonly TextBox _treatment;
    /// <summary>
    /// Hidden text box holding the next work date as text; it is filled from the view model on load
    /// and from _nextPicker afterwards.
    /// </summary>
    private readonly TextBox _nextDate;
    private readonly StackPanel _problemFields;
    private readonly TextBlock _message;
    /// <summary>
    /// Concurrency version sent with each save: it starts at the view model's ExpectedVersion and
    /// is replaced by the version returned from each successful save, so a second save in the same
    /// window sends the newer number.
    /// </summary>
    private long _version;
    /// <summary>
    /// Kept in the same order as the rows in _partList; its count also gives the next row's 1-based
    /// number used in automation ids.
    /// </summary>
    private readonly List<PartRow> _partRows = new();
    private readonly StackPanel _partList;
    /// <summary>
    /// Kept in the same order as _expenseList; UpdateExpenseTotal and ExpenseLines iterate it to
    /// read the amounts and rows.
    /// </summary>
    private readonly List<ExpenseRow> _expenseRows = new();
    private readonly StackPanel _expenseList;
    private readonly TextBlock _expenseTotal;
    /// <summary>
    /// Opens the window on a default view model; without a stable scope, saving and the task
    /// progress button stay disabled.
    /// </summary>
    public TaskDailyReportInputWindow()
        : this(new TaskDailyReportViewModel())
    {
    }

    /// <summary>
    /// Controls are created before Build and LoadInitialValues run because both read these fields;
    /// a null view model throws only after that construction.
    /// </summary>
    public TaskDailyReportInputWindow(TaskDailyReportViewModel viewModel)
    {
        // Select preselects index 0, so the form starts as a progress report unless
        // LoadInitialValues selects another category.
        _category = Select("S049-CATEGORY", ProgressKind, TroubleKind);
        heading = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _audience = Select("S049-AUDIENCE", "プロジェクト参加者", "担当者と管理者", "管理者のみ");
        _progress = Select("S049-PROGRESS", "未着手", "進行中", "完了");
        _status = Select("S049-STATUS", "下書き", "提出");
        _completion = Select("S049-COMPLETION", "未完了", "完了", "別日再対応");
        _reportDate = new DatePicker();
        _nextPicker = new DatePicker();
        _nextPanel = new StackPanel();
        _progressFields = new StackPanel();
        _subject = Input("S049-SUBJECT");
        _minutes = Input("S049-WORK-MINUTES");
        _body = Input("S049-NORMAL-BODY", true);
        _phenomenon = Input("S049-PHENOMENON", true);
        _cause = Input("S049-CAUSE", true);
        _treatment = Input("S049-TREATMENT", true);
        _nextDate = Input("S049-NEXT-WORK-DATE");
        _problemFields = new StackPanel();
        _message = new TextBlock { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        _partList = new StackPanel();
        _expenseList = new StackPanel();
        _expenseTotal = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        Loaded += (_, _) =>
        {
            // 画面を開いた時にも、権限が無ければ案内を出す
            if (!Permission.Has("PM.DailyReport.Write")) _message.Text = "見るだけです。" + Permission.DeniedMessage("PM.DailyReport.Write");
        };
        // Without a stable scope there is no service; the save button is also created disabled in
        // Build for the same condition.
        if (viewModel.HasStableScope)
        {
            _service = new DailyReportRevisionTransactionService(DailyReportScope.Store());
        }
        Title = "日報";
        // Caps the size to the work area minus 20 pixels; for example, a 900-pixel-wide work area
        // gives min(980, 880) = 880.
        Width = Math.Min(980, SystemParameters.WorkArea.Width - 20);
        Height = Math.Min(820, SystemParameters.WorkArea.Height - 20);

        // 作業域に収まる範囲まで縮められるよう上限を置く。
        MinWidth = Math.Min(760, SystemParameters.WorkArea.Width - 20);
        MinHeight = Math.Min(560, SystemParameters.WorkArea.Height - 20);
        SetResourceReference(BackgroundProperty, "PageBg");
        Content = AiAssistPanel.Wrap(Build(), "SCR-049");
        // Runs after Build so that setting the picker's date fires the SelectedDateChanged handler
        // Build attached, and before the category handler is attached so loading does not trigger
        // it.
        LoadInitialValues();
        _category.SelectionChanged += (_, _) => UpdateCategoryVisibility();
        // Called once explicitly because the handler above was attached after LoadInitialValues
        // had already chosen the category.
        UpdateCategoryVisibility();
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", ProgressKind, () => MainWindow.CurrentPerson);
        // Opens the task progress screen for this project and the requested task, and routes any
        // text it reports into the message line.
        OpenTaskProgressRequested += (_, taskId) => TaskProgressScope.Open(
            this,
            _viewModel.ProjectId,
            taskId,
            text => _message.Text = text);
    }
    /// <summary>
    /// Raised by the task progress button with the view model's TaskId.
    /// </summary>
    public event EventHandler<Guid>? OpenTaskProgressRequested;
    /// <summary>
    /// Raised after a successful save with the trimmed subject.
    /// </summary>
    public event Action<string>? Submitted;
    /// <summary>
    /// When set, replaces the Yes/No message box before saving; returning false cancels the save.
    /// </summary>
    public Func<bool>? ConfirmSubmit { get; set; }

    /// <summary>
    /// Builds the whole layout: a bottom action bar, then a scrolling card with the mode bar,
    /// header grid, text fields, effort row, parts and expense tables, sharing options and the
    /// message line.
    /// </summary>
    private UIElement Build()
    {
        var root = new DockPanel { Margin = new Thickness(20, 14, 20, 14) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(Action("自分の日報を開く", "CTRL-SCR-049-006", () => DailyReportScope.OpenListAsync(this, null, "自分の日報")));
        actions.Children.Add(Action("🖨 印刷（A4たて）", "S049-PRINT", PrintReport));
        var save = Action("日報を保存", "CTRL-SCR-049-005", SubmitAsync, _viewModel.HasStableScope);
        save.SetResourceReference(StyleProperty, "NwsButtonPrimary");
        actions.Children.Add(save);
        var close = Action("閉じる", "CTRL-SCR-049-007", Close);
        close.Margin = new Thickness(28, 10, 0, 0);
        actions.Children.Add(close);
        // The action bar is docked before the ScrollViewer is added last, so the bar stays at the
        // bottom and the scroll area fills the rest of the DockPanel.
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var stack = new StackPanel();
        var modeBar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var dateHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        dateHost.Children.Add(new TextBlock { Text = "報告日", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        AutomationProperties.SetAutomationId(_reportDate, "S049-REPORT-DATE");
        // Defaults the report date to today; LoadInitialValues does not change it, and saving and
        // printing fall back to today if it is cleared.
        _reportDate.SelectedDate = DateTime.Today;
        _reportDate.MinWidth = 140;
        dateHost.Children.Add(_reportDate);
        // Docked right before the kind buttons are added, so the buttons take the remaining space
        // on the left.
        DockPanel.SetDock(dateHost, Dock.Right);
        modeBar.Children.Add(dateHost);
        var kind = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The buttons only set SelectedItem on the hidden category combo; its SelectionChanged
        // handler then updates visibility, heading, title and button styles.
        kindProgress = Action(ProgressKind, "S049-KIND-PROGRESS", () => _category.SelectedItem = ProgressKind);
        kindTrouble = Action(TroubleKind, "S049-KIND-TROUBLE", () => _category.SelectedItem = TroubleKind);
        kindProgress.Margin = new Thickness(0);
        kindTrouble.Margin = new Thickness(6, 0, 0, 0);
        kind.Children.Add(kindProgress);
        kind.Children.Add(kindTrouble);
        modeBar.Children.Add(kind);
        stack.Children.Add(modeBar);
        // 固定情報（紙面の上段をそのまま画面にする）・編集可は下
        var grid = new Grid { Margin = new Thickness(0) };
        // The first column is 1.4 star and the others 1 star, so it gets 1.4 / 3.4 of the width,
        // about 41 percent.
        for (var c = 0; c < 3; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c == 0 ? 1.4 : 1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { });
        grid.RowDefinitions.Add(new RowDefinition { });
        // The first row uses big bold text; the second row uses the default size.
        Place(grid, 0, 0, "プロジェクト名", _viewModel.ProjectName, true, 1);
        Place(grid, 0, 1, "L/M/S", _viewModel.Level, true, 1);
        Place(grid, 0, 2, "タスク名", _viewModel.TaskName, true, 1);
        Place(grid, 1, 0, "顧客（会社）", _viewModel.CustomerName, span: 1);
        Place(grid, 1, 1, "顧客担当者", _viewModel.CustomerContact, span: 1);
        Place(grid, 1, 2, "担当者連絡先", _viewModel.CustomerPhone, span: 1);
        var head = new Border { Child = grid, Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 10) };
        head.SetResourceReference(Border.BackgroundProperty, "InfoBg");
        head.SetResourceReference(Border.BorderBrushProperty, "Line");
        stack.Children.Add(head);
        // Collapsed and disabled, so this combo only carries the task display text and its
        // automation ids.
        var taskName = Select("F-SCR-049-0", _viewModel.TaskDisplay);
        ControlContract.SetAliasIds(taskName, "S049-TASK");
        taskName.IsEnabled = false;
        taskName.Visibility = Visibility.Collapsed;
        stack.Children.Add(taskName);
        // Gives these controls a second set of ids in place of the ones set when they were
        // created.
        AutomationProperties.SetAutomationId(_audience, "F-SCR-049-1");
        AutomationProperties.SetAutomationId(_body, "F-SCR-049-2");
        Add(stack, "報告書名", _subject);
        // 進捗=「報告書」だけの1枠、トラブル=現状（現象）・原因・処置・結果の4枠。
        _body.MinHeight = 180;
        // Clearing first means the body is added exactly once under its header.
        _progressFields.Children.Clear();
        Add(_progressFields, "報告書", _body);
        stack.Children.Add(_progressFields);
        _phenomenon.MinHeight = 70;
        _cause.MinHeight = 70;
        _treatment.MinHeight = 70;
        Add(_problemFields, "１．現状（現象）", _phenomenon);
        Add(_problemFields, "２．原因", _cause);
        Add(_problemFields, "３．処置", _treatment);
        var resultLine = new StackPanel { Orientation = Orientation.Horizontal };
        _completion.MinWidth = 160;
        resultLine.Children.Add(_completion);
        _nextPanel.Orientation = Orientation.Horizontal;
        _nextPanel.Children.Clear();
        _nextPanel.Children.Add(new TextBlock
        {
            Text = "再対応の日",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 6, 0),
            FontWeight = FontWeights.SemiBold
        });
        AutomationProperties.SetAutomationId(_nextPicker, "S049-NEXT-WORK-DATE-PICKER");
        _nextPicker.MinWidth = 140;
        // Clearing the picker writes an empty string, which counts as "no next date" in
        // validation.
        _nextPicker.SelectedDateChanged += (_, _) => _nextDate.Text = _nextPicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
        _nextPanel.Children.Add(_nextPicker);
        resultLine.Children.Add(_nextPanel);
        _problemFields.Children.Add(new TextBlock { Text = "４．結果", Margin = new Thickness(0, 8, 0, 3), FontWeight = FontWeights.SemiBold });
        _problemFields.Children.Add(resultLine);
        // The text box stays in the tree but hidden; users enter the date through the picker only.
        _nextDate.Visibility = Visibility.Collapsed;
        _problemFields.Children.Add(_nextDate);
        // Shows the re-visit date picker only while the re-visit option is selected.
        _completion.SelectionChanged += (_, _) => UpdateNextPanel();
        stack.Children.Add(_problemFields);

        // 工数
        var effort = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        effort.ColumnDefinitions.Add(new ColumnDefinition());
        effort.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        effort.ColumnDefinitions.Add(new ColumnDefinition());
        var statusBox = new StackPanel();
        statusBox.Children.Add(new TextBlock { Text = "報告者（ログインした人）", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 3) });
        // Shows a dash when the reporter is blank; this box is read-only and is not read back on
        // save.
        statusBox.Children.Add(new TextBox { Text = string.IsNullOrWhiteSpace(_viewModel.Reporter) ? "―" : _viewModel.Reporter, IsReadOnly = true, MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center });
        effort.Children.Add(statusBox);
        var minutesBox = new StackPanel();
        minutesBox.Children.Add(new TextBlock { Text = "作業時間（分）", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 3) });
        minutesBox.Children.Add(_minutes);
        Grid.SetColumn(minutesBox, 2);
        effort.Children.Add(minutesBox);
        stack.Children.Add(effort);

        // 使用した部品・機器（報告書に残る。精算とは別。表は１行ずつ足せる）
        stack.Children.Add(BuildPartsTable());

        // 精算（表で入る。１行が１件の精算になる）
        stack.Children.Add(BuildExpenseTable());

        // 共有範囲・進捗
        var lower = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        for (var c = 0; c < 3; c++) lower.ColumnDefinitions.Add(new ColumnDefinition());
        Small(lower, 0, "共有範囲・報告先", _audience);
        Small(lower, 1, "進捗状況", _progress);
        stack.Children.Add(lower);
        var actionsRow = new StackPanel { Orientation = Orientation.Horizontal };
        // Enabled only with a stable scope; it raises OpenTaskProgressRequested with this report's
        // task id.
        var progressButton = Action("工程", "TASK-PROGRESS-SCR-049", () =>
        {
            if (OpenTaskProgressRequested is null)
            {
                _message.Text = "この日報の画面からは、まだ工程画面を開けません。Lタスクの画面の［工程］から開いてください。";
                return;
            }
            OpenTaskProgressRequested.Invoke(this, _viewModel.TaskId);
        }, _viewModel.HasStableScope);
        actionsRow.Children.Add(progressButton);
        // The category combo is collapsed, so the kind buttons are the only way to change it in
        // the UI.
        _category.Visibility = Visibility.Collapsed;
        stack.Children.Add(_category);
        // Checks expense write permission first, then opens the expense editor modally with this
        // report's ids and the current session.
        var expense = Action("精算入力を開く", "F-SCR-049-3", () =>
        {
            if (!Permission.Ensure(this, "PM.Expense.Write", "精算入力")) return;
            var window = new TaskExpenseEditorWindow(new ExpenseEditorViewModel
            {
                TenantId = _viewModel.TenantId,
                ExpenseId = _viewModel.ExpenseId,
                DailyReportId = _viewModel.DailyReportId,
                ProjectId = _viewModel.ProjectId,
                TaskId = _viewModel.TaskId,
                UserId = _viewModel.UserId,
                ActorSession = ExpenseClaimAuthorizations.CurrentSession()
            });
            // Setting Owner before ShowDialog keeps the editor above this window while it blocks.
            window.Owner = this;
            window.ShowDialog();
        }, _viewModel.HasExpenseScope);
        ProgressBoard.Application.Shell.ControlContract.SetAliasIds(expense, "S049-EXPENSE");
        actionsRow.Children.Add(expense);
        stack.Children.Add(actionsRow);
        stack.Children.Add(_message);
        var document = new Border
        {
            Child = stack,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 8, 8)
        };
        document.SetResourceReference(Border.BackgroundProperty, "CardBg");
        document.SetResourceReference(Border.BorderBrushProperty, "Line");
        // Only the card scrolls; the action bar outside it stays visible.
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = document });
        return root;
    }

    /// <summary>
    /// Star widths shared by the header row and every part row so their columns line up;
    /// BuildPrintDocument reuses the same weights for the printed table.
    /// </summary>
    private static Grid PartColumns()
    {
        var g = new Grid();
        foreach (var w in new double[] { 2.2, 2, 0.7, 0.7, 2 })
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        }
        return g;
    }

    /// <summary>
    /// Builds the parts section header with its add-row button, a caption row, the row container,
    /// and five empty rows.
    /// </summary>
    private UIElement BuildPartsTable()
    {
        var host = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        var head = new DockPanel();
        var addRow = Action("部品を足す", "S049-PARTS-ADD-ROW", AddPartRow);
        addRow.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(addRow, Dock.Right);
        head.Children.Add(addRow);
        var title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock
        {
            Text = "使用した部品・機器",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        title.Children.Add(new TextBlock
        {
            Text = "　客先の報告書に載せます（精算とは別）",
            FontSize = 12,
            Foreground = SubInk,
            VerticalAlignment = VerticalAlignment.Center
        });
        head.Children.Add(title);
        host.Children.Add(head);
        var line = PartColumns();
        string[] captions = ["品名", "型式・メーカー", "数量", "単位", "備考"];
        for (var index = 0; index < captions.Length; index++)
        {
            var label = new TextBlock { Text = captions[index], FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 6, 2, 2) };
            Grid.SetColumn(label, index);
            line.Children.Add(label);
        }
        host.Children.Add(line);
        host.Children.Add(_partList);
        for (var row = 0; row < 5; row++) AddPartRow();
        return host;
    }

    /// <summary>
    /// Adds one row of five text boxes to both _partRows and _partList; the row number is the
    /// current count plus one, so the sixth row gets ids such as S049-PARTS-6-NAME.
    /// </summary>
    private void AddPartRow()
    {
        TextBox Cell(string id)
        {
            var box = new TextBox { MinHeight = 30, Margin = new Thickness(2), VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(box, id);
            return box;
        }
        var index = _partRows.Count + 1;
        var row = new PartRow
        {
            Name = Cell($"S049-PARTS-{index}-NAME"),
            Model = Cell($"S049-PARTS-{index}-MODEL"),
            Quantity = Cell($"S049-PARTS-{index}-QTY"),
            Unit = Cell($"S049-PARTS-{index}-UNIT"),
            Note = Cell($"S049-PARTS-{index}-NOTE")
        };
        row.Quantity.HorizontalContentAlignment = HorizontalAlignment.Right;
        var line = PartColumns();
        TextBox[] cells = { row.Name, row.Model, row.Quantity, row.Unit, row.Note };
        for (var c = 0; c < cells.Length; c++)
        {
            Grid.SetColumn(cells[c], c);
            line.Children.Add(cells[c]);
        }
        _partRows.Add(row);
        _partList.Children.Add(line);
    }

    /// <summary>使うとき（保存・印刷）に、品名がある行だけを順に並べる。</summary>
    private IReadOnlyList<(string Name, string Model, string Quantity, string Unit, string Note)> PartValues() =>
        _partRows.Where(r => r.Name.Text.Trim().Length > 0)
            .Select(r => (r.Name.Text.Trim(), r.Model.Text.Trim(), r.Quantity.Text.Trim(), r.Unit.Text.Trim(), r.Note.Text.Trim()))
            .ToList();

    /// <summary>保存する報告書の JSON に載せる部品の行。</summary>
    private IReadOnlyList<object> PartLines() =>
        PartValues().Select(p => (object)new { p.Name, p.Model, p.Quantity, p.Unit, Note = p.Note }).ToList();

    /// <summary>
    /// 印刷用の文書（A4たて。96dpi基準）。
    /// </summary>
    public FlowDocument BuildPrintDocument()
    {
        // Chooses between the trouble layout and the progress layout from the hidden category
        // combo.
        var trouble = Equals(_category.SelectedItem, TroubleKind);
        var document = new FlowDocument
        {
            PageWidth = 793.7,
            PageHeight = 1122.5,
            PagePadding = new Thickness(56, 48, 56, 72), // 下は社名を重ねる余白
            ColumnWidth = 793.7,
            FontFamily = new FontFamily("Yu Gothic UI, Meiryo"),
            FontSize = 12
        };
        // Light background used for caption cells in both the header table and the parts table.
        var headBrush = new SolidColorBrush(Color.FromRgb(0xEE, 0xF3, 0xFA));

        document.Blocks.Add(TextBlock(
            trouble ? "トラブル報告書" : "作業報告書", 20, true, TextAlignment.Center, 2));

        document.Blocks.Add(TextBlock(
            $"報告日　{(_reportDate.SelectedDate ?? DateTime.Today):yyyy年M月d日}", 11, false, TextAlignment.Right, 10));

        // Four columns: the caption columns are fixed at 110 and the value columns share the rest.
        var head = new Table { CellSpacing = 0, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.8), Margin = new Thickness(0, 0, 0, 12) };
        head.Columns.Add(new TableColumn { Width = new GridLength(110) });
        head.Columns.Add(new TableColumn());
        head.Columns.Add(new TableColumn { Width = new GridLength(110) });
        head.Columns.Add(new TableColumn());
        var headRows = new TableRowGroup();
        head.RowGroups.Add(headRows);
        // Blank values print as a dash; other values are trimmed.
        string Dash(string s) => string.IsNullOrWhiteSpace(s) ? "―" : s.Trim();
        // Adds one header row of caption/value pairs; the bold flag also decides which cells get
        // the caption background.
        void HeadRow(string c1, string v1, string c2, string v2)
        {
            var row = new TableRow();
            foreach (var (text, bold) in new[] { (c1, true), (v1, false), (c2, true), (v2, false) })
            {
                var cell = new TableCell(TextBlock(text, 11, bold, TextAlignment.Left, 0))
                {
                    Padding = new Thickness(6, 4, 6, 4),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5),
                    Background = bold ? headBrush : null
                };
                row.Cells.Add(cell);
            }
            headRows.Rows.Add(row);
        }
        HeadRow("顧客（会社）", Dash(_viewModel.CustomerName), "顧客担当者", Dash(_viewModel.CustomerContact));
        HeadRow("プロジェクト", Dash(_viewModel.ProjectName), "担当者連絡先", Dash(_viewModel.CustomerPhone));
        HeadRow("タスク", Dash(_viewModel.Level) + "　" + Dash(_viewModel.TaskName), "報告者", Dash(_viewModel.Reporter));
        document.Blocks.Add(head);

        document.Blocks.Add(TextBlock("報告書名", 11, true, TextAlignment.Left, 2));
        document.Blocks.Add(TextBlock(Dash(_subject.Text), 13, false, TextAlignment.Left, 12));
        // Progress reports print only the body; trouble reports print the four numbered sections
        // instead.
        if (!trouble)
        {
            document.Blocks.Add(TextBlock("報告内容", 11, true, TextAlignment.Left, 2));
            document.Blocks.Add(TextBlock(Dash(_body.Text), 12, false, TextAlignment.Left, 12));
        }
        else
        {
            document.Blocks.Add(TextBlock("１．現状（現象）", 11, true, TextAlignment.Left, 2));
            document.Blocks.Add(TextBlock(Dash(_phenomenon.Text), 12, false, TextAlignment.Left, 10));
            document.Blocks.Add(TextBlock("２．原因", 11, true, TextAlignment.Left, 2));
            document.Blocks.Add(TextBlock(Dash(_cause.Text), 12, false, TextAlignment.Left, 10));
            document.Blocks.Add(TextBlock("３．処置", 11, true, TextAlignment.Left, 2));
            document.Blocks.Add(TextBlock(Dash(_treatment.Text), 12, false, TextAlignment.Left, 10));
            // The result is the completion text; for the re-visit option with a date set, the
            // trimmed date is appended in full-width parentheses.
            var result = _completion.SelectedItem as string ?? "";
            if (result == "別日再対応" && _nextDate.Text.Trim().Length > 0) result += $"（{_nextDate.Text.Trim()}）";
            document.Blocks.Add(TextBlock("４．結果", 11, true, TextAlignment.Left, 2));
            document.Blocks.Add(TextBlock(Dash(result), 12, false, TextAlignment.Left, 12));
        }

        // 使用した部品・機器
        var parts = PartValues();
        document.Blocks.Add(TextBlock("使用した部品・機器", 11, true, TextAlignment.Left, 4));
        // An empty parts list prints a single "none" line instead of an empty table.
        if (parts.Count == 0)
        {
            document.Blocks.Add(TextBlock("なし", 12, false, TextAlignment.Left, 8));
        }
        else
        {
            var grid = new Table { CellSpacing = 0, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.8) };
            foreach (var w in new double[] { 2.2, 2, 0.7, 0.7, 2 })
            {
                grid.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            }
            var rowGroup = new TableRowGroup();
            grid.RowGroups.Add(rowGroup);
            // Adds one table row; head rows are bold with the caption background.
            void Row(string[] cells, bool head)
            {
                var row = new TableRow();
                foreach (var text in cells)
                {
                    var cell = new TableCell(TextBlock(text, 11, head, TextAlignment.Left, 0))
                    {
                        Padding = new Thickness(5, 3, 5, 3),
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(0.5),
                        Background = head ? headBrush : null
                    };
                    row.Cells.Add(cell);
                }
                rowGroup.Rows.Add(row);
            }
            Row(new[] { "品名", "型式・メーカー", "数量", "単位", "備考" }, true);
            foreach (var p in parts) Row(new[] { p.Name, p.Model, p.Quantity, p.Unit, p.Note }, false);
            document.Blocks.Add(grid);
        }
        return document;
    }

    /// <summary>
    /// Needs print permission and a confirmed print dialog; cancelling the dialog returns before
    /// any document is built.
    /// </summary>
    private void PrintReport()
    {
        if (!Permission.EnsurePrintAllowed(this)) return;
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) { return; }
        var document = BuildPrintDocument();
        var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        // The paginator uses the document's A4 size, and ComputePageCount finishes pagination so
        // PageCount is final when the footer writes "n / total".
        paginator.PageSize = new Size(document.PageWidth, document.PageHeight);
        paginator.ComputePageCount();
        var withFooter = new FooterPaginator(paginator, OwnCompanyFooter());
        dialog.PrintDocument(withFooter, Title);
        // Matches what BuildPrintDocument includes: neither the expense rows nor the work minutes
        // appear on paper.
        _message.Text = "報告書を印刷しました（A4たて。精算と作業時間は載せていません）。";
    }

    /// <summary>印刷の下端に載せる自社の名前・住所・電話・メール。読めないときは空。</summary>
    public static string OwnCompanyFooter()
    {
        try
        {
            // Uses the parent folder of the data path as the ledger root, or the current directory
            // when there is no parent.
            var individualRoot = System.IO.Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
            var partners = PartnerMaster.Load(PartnerMaster.台帳の場所(individualRoot));
            var code = partners.DefaultOwnCompanyCode();
            // An empty default code skips the lookup and goes straight to the session fallback.
            var own = code.Length > 0 ? partners.Find(code) : null;
            if (own is null) return App.BrokerLogin?.CentralSession?.CompanyName?.Trim() ?? "";
            var lines = new List<string> { own.DisplayName };
            if (!string.IsNullOrWhiteSpace(own.Address)) lines.Add(own.Address.Trim());
            if (!string.IsNullOrWhiteSpace(own.Phone)) lines.Add("TEL " + own.Phone.Trim());
            if (!string.IsNullOrWhiteSpace(own.Mail)) lines.Add(own.Mail.Trim());
            return string.Join("　", lines.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
        catch (Exception) { return ""; /* 台帳が読めなくても印刷は止めない */ }
    }

    /// <summary>
    /// Builds the expense header, with the total text docked right after the add-row button so it
    /// sits just to the button's left, followed by captions A to F and five empty rows.
    /// </summary>
    private UIElement BuildExpenseTable()
    {
        var host = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        var head = new DockPanel();
        var addRow = Action("＋ 行を足す", "S049-EXPENSE-ADD-ROW", AddExpenseRow);
        addRow.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(addRow, Dock.Right);
        head.Children.Add(addRow);
        DockPanel.SetDock(_expenseTotal, Dock.Right);
        head.Children.Add(_expenseTotal);
        head.Children.Add(new TextBlock { Text = "精算", FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        host.Children.Add(head);
        var line = ExpenseColumns();
        string[] captions = ["A 種類", "B 備考１", "C 備考２", "D 使用金額（円）", "E 支払い", "F 領収書"];
        for (var index = 0; index < captions.Length; index++)
        {
            var label = new TextBlock { Text = captions[index], FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 6, 2, 2) };
            Grid.SetColumn(label, index);
            line.Children.Add(label);
        }
        host.Children.Add(line);
        host.Children.Add(_expenseList);
        // 初期の５行
        for (var row = 0; row < 5; row++) AddExpenseRow();
        // All initial amounts are empty, so the total text starts blank.
        UpdateExpenseTotal();
        return host;
    }

    /// <summary>
    /// Column weights for the six expense cells, shared by the caption row and every data row.
    /// </summary>
    private static Grid ExpenseColumns()
    {
        var g = new Grid();
        foreach (var w in new double[] { 1.3, 1.4, 1.4, 0.9, 1, 1.1 })
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        }
        return g;
    }

    /// <summary>
    /// Adds an expense row whose combos start on their empty first item; the row number is the
    /// current count plus one, used in ids such as S049-EXPENSE-3-D.
    /// </summary>
    private void AddExpenseRow()
    {
        ComboBox Combo(string[] values, string id)
        {
            var box = new ComboBox { ItemsSource = values, SelectedIndex = 0, MinHeight = 30, Margin = new Thickness(2) };
            AutomationProperties.SetAutomationId(box, id);
            return box;
        }
        TextBox Box(string id)
        {
            var text = new TextBox { MinHeight = 30, Margin = new Thickness(2), VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(text, id);
            return text;
        }
        var index = _expenseRows.Count + 1;
        var line = ExpenseColumns();
        // The row's grid sits inside a Border so PaintExpenseRow can tint the whole row.
        var row = new ExpenseRow
        {
            Box = new Border { Child = line, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 1, 0, 1) },
            Kind = Combo(ExpenseKinds, $"S049-EXPENSE-{index}-A"),
            Note1 = Box($"S049-EXPENSE-{index}-B"),
            Note2 = Box($"S049-EXPENSE-{index}-C"),
            Amount = Box($"S049-EXPENSE-{index}-D"),
            Pay = Combo(PayMethods, $"S049-EXPENSE-{index}-E"),
            Receipt = Combo(Receipts, $"S049-EXPENSE-{index}-F")
        };
        row.Amount.HorizontalContentAlignment = HorizontalAlignment.Right;
        UIElement[] cells = { row.Kind, row.Note1, row.Note2, row.Amount, row.Pay, row.Receipt };
        for (var c = 0; c < cells.Length; c++)
        {
            Grid.SetColumn(cells[c], c);
            line.Children.Add(cells[c]);
        }
        // Both handlers capture this row, so a receipt change repaints only this row, while any
        // amount edit recomputes the total over all rows.
        row.Receipt.SelectionChanged += (_, _) => PaintExpenseRow(row);
        row.Amount.TextChanged += (_, _) => UpdateExpenseTotal();
        _expenseRows.Add(row);
        _expenseList.Children.Add(row.Box);
        // Paints once at creation because the SelectionChanged handler does not fire for the
        // initial selection.
        PaintExpenseRow(row);
    }

    /// <summary>
    /// Only the "no receipt" choice tints the row and receipt text; the empty choice and both
    /// receipt-present choices reset to transparent and normal ink.
    /// </summary>
    private static void PaintExpenseRow(ExpenseRow row)
    {
        // 領収書がない行は色を変える。
        var missing = Equals(row.Receipt.SelectedItem, "領収書なし");
        if (missing)
        {
            row.Box.SetResourceReference(Border.BackgroundProperty, "NgBg");
        }
        else
        {
            row.Box.Background = Brushes.Transparent;
        }
        row.Receipt.SetResourceReference(Control.ForegroundProperty, missing ? "NgInk" : "Ink");
    }

    /// <summary>
    /// Sums every amount that parses as a decimal after commas are removed and the text is trimmed,
    /// skipping the rest. For example, "1,200", "300" and "abc" give 1500, shown as "合計 1,500 円". A
    /// total of zero, including 100 and -100, clears the text.
    /// </summary>
    private void UpdateExpenseTotal()
    {
        var total = 0m;
        foreach (var row in _expenseRows)
        {
            if (decimal.TryParse(row.Amount.Text.Replace(",", "").Trim(), out var value)) total += value;
        }
        _expenseTotal.Text = total == 0 ? "" : $"合計 {total:#,0} 円　";
    }

    /// <summary>
    /// いま画面にある精算の行。保存する JSON に載せる行の形で返す:
    /// {Kind,Note1,Note2,Amount,Pay,Receipt}。
    /// </summary>
    private IReadOnlyList<object> ExpenseLines() =>
        _expenseRows.Where(r => !string.IsNullOrEmpty(r.Kind.SelectedItem as string) || r.Amount.Text.Trim().Length > 0)
            .Select(r => (object)new
            {
                Kind = r.Kind.SelectedItem as string ?? "",
                Note1 = r.Note1.Text.Trim(),
                Note2 = r.Note2.Text.Trim(),
                Amount = r.Amount.Text.Trim(),
                Pay = r.Pay.SelectedItem as string ?? "",
                Receipt = r.Receipt.SelectedItem as string ?? ""
            }).ToList();

    /// <summary>
    /// Reads the completion combo only, so it is also called from UpdateCategoryVisibility when the
    /// category changes.
    /// </summary>
    private void UpdateNextPanel() => _nextPanel.Visibility = Equals(_completion.SelectedItem, "別日再対応") ? Visibility.Visible : Visibility.Collapsed;


    /// <summary>
    /// Runs from a button click as async void. Checks come in order (permission, service, subject
    /// and minutes, the body or phenomenon for the current kind, the re-visit date, date format,
    /// confirmation), and the first failure writes a message and stops.
    /// </summary>
    private async void SubmitAsync()
    {
        if (!Permission.Ensure(this, "PM.DailyReport.Write", "日報"))
        {
            return;
        }

        if (_service is null)
        {
            _message.Text = "対象Taskを確認できないため保存できません。";
            return;
        }

        var trouble = Equals(_category.SelectedItem, TroubleKind);
        // Minutes must parse as an int of zero or more; "abc" or "-5" fail together with a blank
        // subject under one message.
        if (string.IsNullOrWhiteSpace(_subject.Text) || !int.TryParse(_minutes.Text, out var minutes) || minutes < 0)
        {
            _message.Text = "報告書名と、0以上の作業時間を確認してください。";
            return;
        }
        // Only the field group visible for the current kind is required; the other group's text is
        // still saved.
        if (!trouble && string.IsNullOrWhiteSpace(_body.Text))
        {
            _message.Text = "報告書を書いてください。";
            return;
        }
        if (trouble && string.IsNullOrWhiteSpace(_phenomenon.Text))
        {
            _message.Text = "１．現状（現象）を書いてください。";
            return;
        }
        if (trouble && Equals(_completion.SelectedItem, "別日再対応") && string.IsNullOrWhiteSpace(_nextDate.Text))
        {
            _message.Text = "別日再対応のときは、再対応の日を選んでください。";
            return;
        }
        // Any non-blank next-date text is parsed, whatever the kind; the picker always writes
        // yyyy-MM-dd.
        DateOnly? next = null;
        if (!string.IsNullOrWhiteSpace(_nextDate.Text))
        {
            if (!DateOnly.TryParse(_nextDate.Text, out var parsed))
            {
                _message.Text = "次回対応日は yyyy-MM-dd で入力してください。";
                return;
            }
            next = parsed;
        }
        // An injected confirmation takes precedence; otherwise the message box defaults to Yes and
        // anything but Yes cancels.
        if (ConfirmSubmit is not null)
        {
            if (!ConfirmSubmit()) return;
        }
        else if (MessageBox.Show(this, "入力内容を保存します。よろしいですか。", "日報の保存確認", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
        {
            return;
        }

        // 精算の行は {Kind,Note1,Note2,Amount,Pay,Receipt}、部品の行は {Name,Model,Quantity,Unit,Note} で JSON に載せる。
        var reportJson = System.Text.Json.JsonSerializer.Serialize(new
        {
            Subject = _subject.Text.Trim(),
            Type = _category.SelectedItem,
            Share = _audience.SelectedItem,
            Progress = _progress.SelectedItem,
            Status = SavedStatus,
            WorkMinutes = minutes,
            Body = _body.Text,
            Phenomenon = _phenomenon.Text,
            Cause = _cause.Text,
            Treatment = _treatment.Text,
            Result = _completion.SelectedItem,
            ReportDate = (_reportDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
            Author = _viewModel.Reporter,
            Expenses = ExpenseLines(),
            Parts = PartLines()
        });
        // Sends the current _version and a new Guid on each call, plus the next date and expense
        // id; category, audience and subject are repeated as typed properties.
        var request = new DailyReportRevisionSaveRequest(
            _viewModel.TenantId,
            _viewModel.DailyReportId,
            _version,
            Guid.NewGuid(),
            reportJson,
            [],
            next,
            _viewModel.ExpenseId,
            [])
        {
            ProjectId = _viewModel.ProjectId,
            TaskId = _viewModel.TaskId,
            UserId = _viewModel.UserId,
            Subject = _subject.Text.Trim(),
            Category = _category.SelectedItem?.ToString() ?? string.Empty,
            Audience = _audience.SelectedItem?.ToString() ?? string.Empty,
            WorkMinutes = minutes,
            Status = SavedStatus
        };
        // Passed CancellationToken.None, so the save cannot be cancelled from this window.
        var result = await _service.SaveAsync(request, System.Threading.CancellationToken.None);
        if (result is DailyReportRevisionTransactionReady ready)
        {
            // Keeping the returned version makes the next save from this window send the version
            // the store now holds.
            _version = ready.Pointer.CurrentVersion;
            _message.Text = $"日報を保存しました（版 {_version}）。";
            Submitted?.Invoke(_subject.Text.Trim());
        }
        else
        {
            // A conflict asks for a reload, an invalid result asks to check the input, and any
            // other result tells the user not to resend.
            _message.Text = result is DailyReportRevisionTransactionConflict
                ? "ほかの変更があります。再読込して確認してください。"
                : result is DailyReportRevisionTransactionInvalid
                    ? "入力内容を確認してください。"
                    : "保存結果を確認できません。再送せず管理者へ確認してください。";
        }
    }

    /// <summary>
    /// Switches the field groups, the heading, the window title and which kind button has the
    /// primary style, all from the one category value, then refreshes the re-visit panel.
    /// </summary>
    private void UpdateCategoryVisibility()
    {
        var trouble = Equals(_category.SelectedItem, TroubleKind);
        _problemFields.Visibility = trouble ? Visibility.Visible : Visibility.Collapsed;
        _progressFields.Visibility = trouble ? Visibility.Collapsed : Visibility.Visible;
        UpdateNextPanel();
        heading.Text = trouble ? TroubleKind : ProgressKind;
        Title = trouble ? TroubleKind : ProgressKind;
        kindProgress.SetResourceReference(StyleProperty, trouble ? "NwsButton" : "NwsButtonPrimary");
        kindTrouble.SetResourceReference(StyleProperty, trouble ? "NwsButtonPrimary" : "NwsButton");
    }

    /// <summary>
    /// Adds a caption and value pair to a grid cell; blank values show a dash, and the tooltip
    /// keeps the full text since long values are trimmed with an ellipsis.
    /// </summary>
    private static void Place(Grid grid, int row, int column, string caption, string value, bool big = false, int span = 1)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 2, 12, 4) };
        panel.Children.Add(new TextBlock { Text = caption, FontSize = 12, Foreground = SubInk });
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(value) ? "―" : value,
            FontSize = big ? 16 : 13,
            FontWeight = big ? FontWeights.Bold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = value
        });
        Grid.SetRow(panel, row);
        Grid.SetColumn(panel, column);
        Grid.SetColumnSpan(panel, span);
        grid.Children.Add(panel);
    }

    /// <summary>
    /// Puts a caption above a control in the given column of a three-column grid.
    /// </summary>
    private static void Small(Grid grid, int column, string caption, Control control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, column < 3 ? 8 : 0, 0) };
        panel.Children.Add(new TextBlock { Text = caption, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
        panel.Children.Add(control);
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);
    }

    /// <summary>
    /// Copies the view model into the controls; stored category and completion values are converted
    /// to the combo's display texts before selection.
    /// </summary>
    private void LoadInitialValues()
    {
        // The loaded version becomes the expected version for the first save.
        _version = _viewModel.ExpectedVersion;
        _subject.Text = _viewModel.Subject;
        _minutes.Text = _viewModel.WorkMinutes.ToString();
        _body.Text = _viewModel.Body;
        _phenomenon.Text = _viewModel.Phenomenon;
        _cause.Text = _viewModel.Cause;
        _treatment.Text = _viewModel.Treatment;
        _nextDate.Text = _viewModel.NextWorkDate?.ToString("yyyy-MM-dd") ?? string.Empty;
        // 受け取った種別（通常日報/問題日報）を画面の表示文（進捗日報/トラブル日報）に直してから選ぶ。
        SelectValue(_category, _viewModel.Category switch
        {
            "通常日報" => ProgressKind,
            "問題日報" => TroubleKind,
            _ => _viewModel.Category
        });

        // Values not among a combo's items leave its default first item selected.
        SelectValue(_audience, _viewModel.Audience);
        SelectValue(_progress, _viewModel.Progress);
        SelectValue(_status, _viewModel.Status);
        // 保存された結果（対応済み/継続中/別日再対応）を表示文に直して選ぶ。
        SelectValue(_completion, _viewModel.Completion switch
        {
            "対応済み" => "完了",
            "継続中" => "未完了",
            _ => _viewModel.Completion
        });
        // Setting the picker fires its change handler, which rewrites _nextDate in the same
        // yyyy-MM-dd form.
        if (_viewModel.NextWorkDate is { } restored) _nextPicker.SelectedDate = restored.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// Selects the value only if it is non-blank and present among the items; otherwise the current
    /// selection stays.
    /// </summary>
    private static void SelectValue(ComboBox select, string value)
    {
        if (!string.IsNullOrWhiteSpace(value) && select.Items.Contains(value))
        {
            select.SelectedItem = value;
        }
    }

    /// <summary>
    /// Adds a header with a brand-colored left bar, then the control with inner padding, so each
    /// field appears as a titled block.
    /// </summary>
    private static void Add(Panel panel, string label, Control control)
    {
        var header = new Border { BorderThickness = new Thickness(4, 0, 0, 0), Padding = new Thickness(8, 1, 0, 1), Margin = new Thickness(0, 14, 0, 6) };
        header.SetResourceReference(Border.BorderBrushProperty, "Brand");
        header.Child = new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, FontSize = 14 };
        panel.Children.Add(header);
        control.Padding = new Thickness(8, 5, 8, 5);
        panel.Children.Add(control);
    }

    /// <summary>
    /// Falls back to DimGray when there is no running application or no InkSub resource.
    /// </summary>
    private static Brush SubInk => System.Windows.Application.Current?.TryFindResource("InkSub") as Brush ?? Brushes.DimGray;

    /// <summary>
    /// Multiline boxes accept Return and are taller at 74; single-line boxes use the shared text
    /// box style at height 34.
    /// </summary>
    private static TextBox Input(string id, bool multiline = false)
    {
        var box = new TextBox { MinHeight = multiline ? 74 : 34, TextWrapping = TextWrapping.Wrap, AcceptsReturn = multiline };
        if (multiline) box.SetResourceReference(Control.BorderBrushProperty, "LineStrong");
        else box.SetResourceReference(StyleProperty, "NwsTextBox");
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }

    /// <summary>
    /// Preselects the first value; the values array itself becomes the ItemsSource.
    /// </summary>
    private static ComboBox Select(string id, params string[] values)
    {
        var box = new ComboBox { ItemsSource = values, SelectedIndex = 0, MinHeight = 34 };
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }

    /// <summary>
    /// Wraps a parameterless action as the Click handler, with an optional initial enabled state.
    /// </summary>
    private static Button Action(string label, string id, Action action, bool enabled = true)
    {
        var button = new Button { Content = label, MinWidth = 110, Margin = new Thickness(0, 10, 8, 0), Padding = new Thickness(12, 7, 12, 7), IsEnabled = enabled };
        button.SetResourceReference(StyleProperty, "NwsButton");
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Each list starts with an empty entry, the default selection; ExpenseLines treats an empty
    /// kind as not chosen.
    /// </summary>
    private static readonly string[] ExpenseKinds = ["", "電車交通費", "旅客機交通費", "車交通費", "宿泊費", "購入費", "立替え費", "その他"];
    private static readonly string[] PayMethods = ["", "現金", "カード", "スマホ決済", "その他"];
    private static readonly string[] Receipts = ["", "IN領収書あり", "領収書あり", "領収書なし"];

    /// <summary>
    /// Builds a single-run paragraph with the given size, weight, alignment and bottom margin, used
    /// for every printed line and table cell.
    /// </summary>
    internal static Paragraph TextBlock(string text, double size = 12, bool bold = false, TextAlignment align = TextAlignment.Left, double after = 4)
    {
        var p = new Paragraph(new Run(text));
        p.FontSize = size;
        p.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
        p.TextAlignment = align;
        p.Margin = new Thickness(0, 0, 0, after);
        return p;
    }

    /// <summary>
    /// Passes page count, size and source through to the wrapped paginator and changes only
    /// GetPage, which overlays the footer on each page.
    /// </summary>
    private sealed class FooterPaginator : DocumentPaginator
    {
        private readonly DocumentPaginator inner;
        private readonly string footer;
        public FooterPaginator(DocumentPaginator inner, string footer) { this.inner = inner; this.footer = footer; }
        public override bool IsPageCountValid => inner.IsPageCountValid;
        public override int PageCount => inner.PageCount;
        public override Size PageSize { get => inner.PageSize; set => inner.PageSize = value; }
        public override IDocumentPaginatorSource Source => inner.Source;
        /// <summary>
        /// Stacks the original page visual and a stamp drawn 40 units above the bottom edge, inset
        /// 56 from each side to match the document's side padding.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            var page = inner.GetPage(pageNumber);
            var container = new ContainerVisual();
            container.Children.Add(page.Visual);
            var stamp = new DrawingVisual();
            using (var dc = stamp.RenderOpen())
            {
                var width = page.Size.Width;
                var height = page.Size.Height;
                var pen = new Pen(Brushes.Gray, 0.6);
                dc.DrawLine(pen, new Point(56, height - 40), new Point(width - 56, height - 40));
                var typeface = new Typeface("Yu Gothic UI");
                double dpi = 1;
                if (footer.Length > 0)
                {
                    var note = new FormattedText(footer, System.Globalization.CultureInfo.GetCultureInfo("ja-JP"),
                        FlowDirection.LeftToRight, typeface, 9.5, Brushes.DimGray, dpi)
                    { MaxTextWidth = width - 180, MaxLineCount = 2, Trimming = TextTrimming.CharacterEllipsis };
                    dc.DrawText(note, new Point(56, height - 34));
                }
                // pageNumber is zero-based, so the first page prints "1 / total".
                var pageNo = new FormattedText($"{pageNumber + 1} / {inner.PageCount}", System.Globalization.CultureInfo.GetCultureInfo("ja-JP"),
                    FlowDirection.LeftToRight, typeface, 9.5, Brushes.DimGray, dpi);
                // Right-aligns the page number: on a 793.7-wide page, text 30 wide starts at 793.7
                // - 56 - 30 = 707.7.
                dc.DrawText(pageNo, new Point(width - 56 - pageNo.Width, height - 34));
            }
            container.Children.Add(stamp);
            // Returns a new page with the original size, bleed and content boxes, so the layout is
            // unchanged.
            return new DocumentPage(container, page.Size, page.BleedBox, page.ContentBox);
        }
    }

    /// <summary>使用した部品・機器の１行分の入力欄（表の１行）。</summary>
    private sealed class PartRow
    {
        public required TextBox Name { get; init; }
        public required TextBox Model { get; init; }
        public required TextBox Quantity { get; init; }
        public required TextBox Unit { get; init; }
        public required TextBox Note { get; init; }
    }

    /// <summary>
    /// Holds one expense row's controls; Box is the border around the row grid that PaintExpenseRow
    /// tints.
    /// </summary>
    private sealed class ExpenseRow
    {
        public required Border Box { get; init; }
        public required ComboBox Kind { get; init; }
        public required TextBox Note1 { get; init; }
        public required TextBox Note2 { get; init; }
        public required TextBox Amount { get; init; }
        public required ComboBox Pay { get; init; }
        public required ComboBox Receipt { get; init; }
    }
}
