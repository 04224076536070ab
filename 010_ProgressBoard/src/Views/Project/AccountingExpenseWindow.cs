/*
 * Shows accounting staff a filterable list of expense claims, and lets a permitted user review one
 * or open it for editing. The constructor creates the SQLite store only when the view model grants
 * read access. When the window loads, LoadAsync reads the tenant's claims once into _allRows. Each
 * change to the period, user or status filter reruns ApplyFilters over that cached list, which
 * rebuilds the rows and then calls UpdateActions to enable the row buttons. Opening a claim first
 * reauthorizes the actor against that exact claim through the command service, and only then shows
 * the editor as a modal dialog.
 */
using ProgressBoard.Application.DailyReports;
using ProgressBoard.Infrastructure.DailyReports;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ProgressBoard.Views.Project;

public sealed class AccountingExpenseWindow : System.Windows.Window
{
    private readonly AccountingExpenseListViewModel _viewModel;
    private readonly IExpenseClaimStore _store;
    private readonly IExpenseClaimExactCapabilityAuthority _authority;
    private readonly TextBox _period = Input("F-SCR-052-0"), _user = Input("F-SCR-052-1");
    private readonly ComboBox _status = Select("F-SCR-052-2", "すべて", "提出済み", "下書き");
    private readonly ListView _rows = new() { MinHeight = 260 };
    private readonly TextBlock _message = new() { Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Holds the rows last read from the store; filtering reads only this copy and does not go back
    /// to the store.
    /// </summary>
    private IReadOnlyList<ExpenseClaimSnapshot> _allRows = [];

    /// <summary>
    /// The parameterless form uses an empty view model, whose empty TenantId denies read access, so
    /// no store is opened and the list stays empty.
    /// </summary>
    public AccountingExpenseWindow() : this(new AccountingExpenseListViewModel()) { }
    public AccountingExpenseWindow(AccountingExpenseListViewModel viewModel, IExpenseClaimExactCapabilityAuthority? authority = null)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // Without an injected authority, the shared ExpenseClaimAuthorizations.Current is used
        // both for reauthorization and for the editor window.
        _authority = authority ?? ExpenseClaimAuthorizations.Current;
        // _store stays null when read access is missing; LoadAsync and OpenSelectedAsync both
        // check for null and show a message instead.
        if (viewModel.CanReadAccountingExpenses)
        {
            var dbPath = AltaRo.NwsPaths.SharedFile("プロジェクト管理", "expense-claims.db");
            _store = new SqliteExpenseClaimStore($"Data Source={dbPath}");
        }
        Title = "経理精算一覧"; Width = 980; Height = 680; MinWidth = 720; MinHeight = 500;
        Content = Common.AiAssistPanel.Wrap(Build(), "SCR-052");
        Loaded += async (_, _) => await LoadAsync();
        _rows.SelectionChanged += (_, _) => UpdateActions();
        // Filters rerun on every keystroke, against the cached rows only.
        _period.TextChanged += (_, _) => ApplyFilters();
        _user.TextChanged += (_, _) => ApplyFilters();
        _status.SelectionChanged += (_, _) => ApplyFilters();
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "経理精算一覧", () => MainWindow.CurrentPerson);
    }

    private UIElement Build()
    {
        var root = new DockPanel { Margin = new Thickness(20) };
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // Both row actions start disabled; UpdateActions enables them once a row is selected and
        // the flags allow it.
        actions.Children.Add(Action("申請を確認", "CTRL-SCR-052-004", Review, false));
        actions.Children.Add(Action("精算入力を開く", "CTRL-SCR-052-005", async () => await OpenSelectedAsync(), false));
        actions.Children.Add(Action("閉じる", "CTRL-SCR-052-006", Close, true));
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);

        var body = new StackPanel();
        body.Children.Add(Common.CompactHeading.Line("経理精算一覧", "経理権限の範囲で、提出された精算を確認します。"));
        var filters = new Grid();
        for (var i = 0; i < 3; i++) filters.ColumnDefinitions.Add(new ColumnDefinition());
        AddFilter(filters, 0, "期間", _period); AddFilter(filters, 1, "利用者", _user); AddFilter(filters, 2, "状態", _status);
        body.Children.Add(filters);
        body.Children.Add(_rows);
        body.Children.Add(_message);
        root.Children.Add(body);
        return root;
    }

    private async Task LoadAsync()
    {
        // A null store means the view model had no read access at construction, so the list stays
        // empty with an explanation.
        if (_store is null)
        {
            _message.Text = "経理権限を確認できないため一覧を表示できません。";
            return;
        }
        // CancellationToken.None means the load is not cancelled, even if the window closes first.
        _allRows = await _store.ListForAccountingAsync(_viewModel.TenantId, CancellationToken.None);
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        var period = _period.Text.Trim();
        var user = _user.Text.Trim();
        // With no selection, the status filter falls back to showing all rows.
        var status = _status.SelectedItem?.ToString() ?? "すべて";
        // A row passes only if all three filters match; the user text must be a case-insensitive
        // substring of the user id's string form, and status is compared by its displayed label.
        var rows = _allRows.Where(x => MatchesPeriod(x.UpdatedAtUtc, period)
            && (user.Length == 0 || x.UserId.ToString().Contains(user, StringComparison.OrdinalIgnoreCase))
            && (status == "すべて" || Status(x.Status) == status)).ToArray();
        _rows.ItemsSource = rows.Select(x => new ExpenseListItem(x,
            $"{x.UpdatedAtUtc.ToLocalTime():yyyy-MM-dd} / 利用者 {x.UserId} / {x.PaymentMethod} / {x.Amount:N0}円 / {Status(x.Status)}")).ToArray();
        _message.Text = $"{rows.Length}件を表示しています。期間は yyyy-MM または yyyy-MM-dd..yyyy-MM-dd で指定できます。";
        UpdateActions();
    }

    /// <summary>
    /// An empty condition matches everything. A seven-character condition such as yyyy-MM is parsed
    /// as the first day of that month and matches the same local year and month. Any other text
    /// must be two dates joined by "..", both ends inclusive. A reversed range, a single date or
    /// unparsable text matches no row, so a half-typed period empties the list.
    /// </summary>
    private static bool MatchesPeriod(DateTimeOffset value, string condition)
    {
        if (condition.Length == 0) return true;
        // The UTC timestamp is shifted to local time before taking the date, so filtering follows
        // the same local day that each row displays.
        var local = DateOnly.FromDateTime(value.ToLocalTime().DateTime);
        if (condition.Length == 7 && DateOnly.TryParse(condition + "-01", out var month))
            return local.Year == month.Year && local.Month == month.Month;
        var parts = condition.Split("..", StringSplitOptions.TrimEntries);
        return parts.Length == 2 && DateOnly.TryParse(parts[0], out var from) && DateOnly.TryParse(parts[1], out var to) && from <= local && local <= to;
    }

    private void UpdateActions()
    {
        var selected = _viewModel.CanReadAccountingExpenses && _rows.SelectedItem is ExpenseListItem;
        // Buttons are located by automation id in the logical tree on every call, rather than
        // being kept in fields.
        foreach (var button in FindVisualButtons(this))
        {
            var id = AutomationProperties.GetAutomationId(button);
            if (id == "CTRL-SCR-052-004") button.IsEnabled = selected;
            if (id == "CTRL-SCR-052-005") button.IsEnabled = selected && _viewModel.CanWriteAccountingExpenses;
        }
    }

    /// <summary>
    /// Only writes the selected claim's purpose and version into the message line; nothing is
    /// changed.
    /// </summary>
    private void Review()
    {
        if (_rows.SelectedItem is ExpenseListItem item)
            _message.Text = $"申請内容：{item.Snapshot.Purpose}（版 {item.Snapshot.Version}）";
    }

    private async Task OpenSelectedAsync()
    {
        if (_rows.SelectedItem is not ExpenseListItem item) return;
        var s = item.Snapshot;
        var actor = _viewModel.ActorSession;
        // Write access is checked again at click time, not only through the button's enabled
        // state.
        if (_store is null || actor is null || !_viewModel.CanWriteAccountingExpenses)
        {
            _message.Text = "書込み権限を再確認できないため、精算入力は読み取り専用です。";
            return;
        }
        // The target is built from the snapshot's own ids, so reauthorization covers exactly the
        // claim that was chosen.
        var target = new ExpenseClaimWriteTarget(
            s.TenantId, s.ExpenseId, s.DailyReportId, s.ProjectId, s.TaskId, s.UserId);
        // A new command service and a fresh Guid are created on every attempt; the editor opens
        // only when this returns true.
        var reauthorized = await new ExpenseClaimCommandService(_store, _authority, null)
            .ReauthorizeAsync(actor, target, Guid.NewGuid(), CancellationToken.None);
        if (!reauthorized)
        {
            _message.Text = "精算の入力の権限を確かめられないため、精算入力を開きません。";
            return;
        }
        // The editor receives the version read into the list as ExpectedVersion, along with the
        // snapshot's values and the same actor session.
        var writable = new TaskExpenseEditorWindow(new ExpenseEditorViewModel
        {
            TenantId = s.TenantId, ExpenseId = s.ExpenseId, DailyReportId = s.DailyReportId,
            ProjectId = s.ProjectId, TaskId = s.TaskId, UserId = s.UserId, ExpectedVersion = s.Version,
            PaymentMethod = s.PaymentMethod, Amount = s.Amount, Purpose = s.Purpose,
            ActorSession = actor
        }, _authority) { Owner = this };
        // ShowDialog blocks this window until the editor closes.
        writable.ShowDialog();
    }

    /// <summary>
    /// Only Submitted maps to 提出済み; every other status value is shown, and filtered, as 下書き.
    /// </summary>
    private static string Status(ExpenseClaimStatus value) => value == ExpenseClaimStatus.Submitted ? "提出済み" : "下書き";
    private static TextBox Input(string id) { var x = new TextBox { MinHeight = 34, Margin = new Thickness(0, 0, 8, 10) }; AutomationProperties.SetAutomationId(x, id); return x; }
    private static ComboBox Select(string id, params string[] values)
    {
        // SelectedIndex 0 makes the first value the starting choice, which is すべて for the status
        // filter.
        var x = new ComboBox { ItemsSource = values, SelectedIndex = 0, MinHeight = 34, Margin = new Thickness(0, 0, 8, 10) };
        AutomationProperties.SetAutomationId(x, id);
        return x;
    }
    private static Button Action(string text, string id, System.Action action, bool enabled = true)
    {
        var button = new Button { Content = text, MinWidth = 110, Margin = new Thickness(0, 10, 8, 0), Padding = new Thickness(12, 7, 12, 7), IsEnabled = enabled };
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => action();
        return button;
    }
    private static void AddFilter(Grid grid, int column, string label, Control control)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(control);
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);
    }
    /// <summary>
    /// Recurses through LogicalTreeHelper children, yielding each Button at any depth, including a
    /// button nested inside another button's content.
    /// </summary>
    private static IEnumerable<Button> FindVisualButtons(System.Windows.DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<System.Windows.DependencyObject>())
        {
            if (child is Button button) yield return button;
            foreach (var found in FindVisualButtons(child)) yield return found;
        }
    }

    /// <summary>
    /// ToString returns Display, which is the text the ListView shows for each row because no item
    /// template is set.
    /// </summary>
    private sealed record ExpenseListItem(ExpenseClaimSnapshot Snapshot, string Display)
    {
        public override string ToString() => Display;
    }
}
