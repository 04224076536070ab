/*
 * Shows one tenant's employee daily reports in a WPF window. The user picks one employee or
 * everyone and a date range, then narrows the list by project and settled state and chooses a sort
 * order. The constructor builds the layout and fills the employee box once from LoadEmployees.
 * LoadAsync queries the store, removes rows of deleted projects, keeps the result in the all field
 * and calls Render. Render rebuilds the visible rows from that field alone, so filter bar changes
 * never query again. The settle checkbox and delete button on each row write to the store and then
 * call LoadAsync again.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using JalvoVo;
using ProgressBoard.Application.DailyReports;
using ProgressBoard.Infrastructure.DailyReports;
using ProgressBoard.Views.Common;

namespace ProgressBoard.Views.Project;

/// <summary>
/// 管理者・プロジェクト担当者向けの社員日報画面。
/// 複数社員の日報を、プロジェクトごとにまとめて見られる。
/// </summary>
public sealed class EmployeeDailyReportWindow : Window
{
    /// <summary>
    /// The combo box shows items through ToString. For example, Employee(12, "X") appears as
    /// "X（12）", while the UserId 0 entry appears as its bare name.
    /// </summary>
    public sealed record Employee(int UserId, string Name)
    {
        /// <summary>
        /// A UserId that is zero or negative prints the name alone, which is how the "全員" entry is
        /// shown.
        /// </summary>
        public override string ToString() =>
            UserId > 0 ? $"{Name}（{UserId}）" : Name;
    }

    /// <summary>登録済み社員の候補。ここでは選択だけを行う。</summary>
    public static Func<IReadOnlyList<Employee>> LoadEmployees { get; set; } = () =>
    {
        try
        {
            return ProjectManagementUsers.Load()
                .EnabledUsers()
                .Select(user => new Employee(
                    user.CommonUserId,
                    string.IsNullOrWhiteSpace(user.DisplayName) ? user.UserName : user.DisplayName.Trim()))
                .Where(employee => employee.UserId > 0)
                .OrderBy(employee => employee.Name, StringComparer.CurrentCulture)
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<Employee>();
        }
    };

    private readonly Guid tenantId;
    private readonly string adminName;
    private readonly ComboBox employee = new() { MinWidth = 220, MinHeight = 32 };
    private readonly DatePicker from = new() { MinHeight = 32, MinWidth = 140 };
    private readonly DatePicker to = new() { MinHeight = 32, MinWidth = 140 };
    /// <summary>
    /// The three strings are the automation ids handed to the filter bar for its project, sort and
    /// settled-filter controls.
    /// </summary>
    private readonly DailyReportFilterBar filter = new(
        "EMP-DAILY-PROJECT", "EMP-DAILY-SORT", "EMP-DAILY-SETTLED-FILTER");
    private readonly StackPanel list = new();
    private readonly TextBlock message = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Maps a user id to a display name for the employee column. If two entries share an id, the
    /// later one wins.
    /// </summary>
    private readonly Dictionary<int, string> names = [];
    /// <summary>
    /// Holds the rows from the last successful load. Render filters and sorts this field but never
    /// reloads it.
    /// </summary>
    private IReadOnlyList<EmployeeDailyReportRow> all = Array.Empty<EmployeeDailyReportRow>();

    public EmployeeDailyReportWindow(Guid tenantId, string adminName)
    {
        this.tenantId = tenantId;
        this.adminName = adminName ?? "";

        Title = "社員日報";
        Width = 1080;
        Height = 720;
        MinWidth = 820;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, "BrilevioWindow");

        var root = new DockPanel { Margin = new Thickness(22, 20, 22, 20) };

        // ヘッダーと条件と一覧の見出しは、一つの塊にして上に置く。
        var top = new StackPanel();
        top.Children.Add(CompactHeading.Line("社員日報", "社員を選び、期間でしぼって日付の古い順に並べます。精算した日報に「精算済み」を付けます（管理者だけ）。"));
        var picker = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        picker.Children.Add(Label("社員"));
        picker.Children.Add(employee);
        picker.Children.Add(Label("いつから"));
        picker.Children.Add(from);
        picker.Children.Add(Label("いつまで"));
        picker.Children.Add(to);
        var go = new Button { Content = "表示", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        go.SetResourceReference(StyleProperty, "BrilevioButtonPrimary");
        // The only control that reloads after the constructor; the date pickers and employee box
        // have no change handlers.
        go.Click += async (_, _) => await LoadAsync();
        picker.Children.Add(go);
        top.Children.Add(picker);
        top.Children.Add(filter);
        top.Children.Add(HeaderRow());
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // 閉じるボタンとメッセージは下に並べる。
        var basement = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var close = new Button { Content = "閉じる", Padding = new Thickness(14, 4, 14, 4) };
        close.SetResourceReference(StyleProperty, "BrilevioButton");
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        basement.Children.Add(close);
        basement.Children.Add(message);
        DockPanel.SetDock(basement, Dock.Bottom);
        root.Children.Add(basement);

        // The scroll viewer is added last so the DockPanel fills the space between the top and
        // bottom blocks with it.
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
        Content = root;

        AutomationProperties.SetAutomationId(employee, "EMP-DAILY-EMPLOYEE");
        AutomationProperties.SetAutomationId(from, "EMP-DAILY-FROM");
        AutomationProperties.SetAutomationId(to, "EMP-DAILY-TO");
        AutomationProperties.SetAutomationId(go, "EMP-DAILY-SHOW");
        AutomationProperties.SetAutomationId(list, "EMP-DAILY-LIST");

        // The names map is filled from the same list before the combo box, so every employee row
        // can resolve a name the user could pick.
        var employees = LoadEmployees();
        foreach (var item in employees)
        {
            names[item.UserId] = item.Name;
        }
        // Id 0 is the "everyone" sentinel; LoadAsync turns it into a null user filter.
        employee.Items.Add(new Employee(0, "全員"));
        foreach (var item in employees)
        {
            employee.Items.Add(item);
        }
        employee.SelectedIndex = 0;
        // 日付は今月を初期値にするが、選んだ期間が変わっても読み直さない。
        // 読み直しは「表示」だけ。
        from.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        to.SelectedDate = DateTime.Today;

        // 絞り込み・並び順・精算の見せ方が変わったら、読み直さずに表示だけを整える。
        filter.WireChanged(Render);

        // The first load waits for Loaded, so it runs only after the window is shown.
        Loaded += async (_, _) => await LoadAsync();
        ImproveButtons.AttachTo(this, "プロジェクト管理", "社員日報", () => MainWindow.CurrentPerson);
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 6, 0),
        FontWeight = FontWeights.SemiBold,
    };

    private static Grid Columns()
    {
        var grid = new Grid();
        // The header and every row build their grid here, so the ten columns line up. A width of 0
        // makes the subject column (index 4) take the leftover space as a star column. Column 9
        // holds the delete button and has no header text.
        foreach (var width in new double[] { 60, 140, 100, 140, 0, 90, 80, 70, 90, 70 })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = width == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(width),
            });
        }
        return grid;
    }

    private static void Put(Grid grid, UIElement element, int column)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private static UIElement HeaderRow()
    {
        var grid = Columns();
        // Nine headers fill columns 0 to 8; column 9 is left blank.
        string[] headers = { "L/M/S", "タスク", "日付", "社員", "件名", "種別", "作業時間", "状態", "精算済み" };
        for (var i = 0; i < headers.Length; i++)
        {
            var text = new TextBlock { Text = headers[i], FontWeight = FontWeights.Bold, FontSize = 12 };
            text.SetResourceReference(TextBlock.ForegroundProperty, "InkSub");
            Put(grid, text, i);
        }
        // 見出し帯（明細が始まる前の場所を、帯と下線で知らせる）。
        var band = new Border
        {
            Child = grid,
            Padding = new Thickness(6, 6, 6, 6),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        band.SetResourceReference(Border.BorderBrushProperty, "Line");
        band.SetResourceReference(Border.BackgroundProperty, "MutedBg");
        return band;
    }

    public async Task LoadAsync()
    {
        // An unset picker gives null, which is passed to the store as is.
        var begins = from.SelectedDate is { } f ? DateOnly.FromDateTime(f) : (DateOnly?)null;
        DateOnly? ends = to.SelectedDate is { } t ? DateOnly.FromDateTime(t) : null;
        // Only a range with both ends set can be rejected. For example, from the 20th to the 10th
        // clears the list and shows the message without querying.
        if (begins is { } a && ends is { } b && a > b)
        {
            list.Children.Clear();
            message.Text = "「いつから」は「いつまで」より前の日にしてください。";
            return;
        }

        var (userId, _) = employee.SelectedItem as Employee ?? new Employee(0, "");
        int? pickedUser = userId > 0 ? userId : null;

        try
        {
            // The project choices are rebuilt from the newly loaded rows before rendering, so the
            // project filter only offers projects that appear in the data.
            all = DailyReportScope.WithoutDeletedProjects(await DailyReportScope.Store().ListForTenantAsync(tenantId, pickedUser, begins, ends, System.Threading.CancellationToken.None));
            filter.SetProjects(all.Select(ProjectNameOf));
            Render();
        }
        catch (Exception)
        {
            // On failure the screen is cleared, but the all field keeps the previous rows, so a
            // later filter change redraws them.
            list.Children.Clear();
            message.Text = "日報を読み込めません。時間をおいて［表示］を押してください。";
        }
    }

    /// <summary>
    /// Applies the filters in order: the project filter, then the settled filter. Then it either
    /// sorts by date alone or groups by project. The closing count reflects only the rows that
    /// survived the filters.
    /// </summary>
    private void Render()
    {
        list.Children.Clear();

        // 絞る・並べる・分ける。
        IEnumerable<EmployeeDailyReportRow> shown = all;
        if (filter.SelectedProject is { } chosen)
        {
            shown = shown.Where(x => ProjectNameOf(x) == chosen);
        }
        shown = filter.SettledMode switch
        {
            DailyReportSettledFilter.Unsettled => shown.Where(x => !x.Settled),
            DailyReportSettledFilter.Settled => shown.Where(x => x.Settled),
            _ => shown,
        };
        var rows = shown.ToArray();

        if (filter.SortMode == DailyReportSortMode.Newest)
        {
            // SubmittedOn is a string compared ordinally, so "newest" follows the text order of
            // the stored dates.
            foreach (var row in rows.OrderByDescending(x => x.SubmittedOn, StringComparer.Ordinal))
            {
                list.Children.Add(Row(row));
            }
        }
        else
        {
            // Otherwise the rows are grouped under project headings sorted by culture. Within each
            // group they are ordered by level, then task name, then date ascending, and a missing
            // header sorts as an empty string.
            foreach (var group in rows.GroupBy(ProjectNameOf)
                .OrderBy(g => g.Key, StringComparer.CurrentCulture))
            {
                list.Children.Add(GroupHeader(group.Key));
                foreach (var row in group
                    .OrderBy(x => HeaderOf(x)?.Level ?? "", StringComparer.CurrentCulture)
                    .ThenBy(x => HeaderOf(x)?.TaskName ?? "", StringComparer.CurrentCulture)
                    .ThenBy(x => x.SubmittedOn, StringComparer.Ordinal))
                {
                    list.Children.Add(Row(row));
                }
            }
        }

        // The empty notice is added after the loops, so it appears only when no row passed the
        // filters.
        if (rows.Length == 0)
        {
            var empty = new TextBlock { Text = "この条件の日報はありません。", Margin = new Thickness(6) };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "InkSub");
            list.Children.Add(empty);
        }

        // For example, 12 shown rows with 3 settled produce "12件（精算済み 3件）".
        var settled = rows.Count(x => x.Settled);
        message.Text = $"{rows.Length}件（精算済み {settled}件）";
    }

    private static string ProjectNameOf(EmployeeDailyReportRow row) => DailyReportListPresentation.ProjectNameOf(HeaderOf(row));

    /// <summary>
    /// The header is looked up from project and task ids on every call, including each comparison
    /// key during sorting, and it may be null.
    /// </summary>
    private static DailyReportHeader HeaderOf(EmployeeDailyReportRow row) =>
        DailyReportScope.Header(row.Report.ProjectId, row.Report.TaskId);

    private static UIElement GroupHeader(string projectName) =>
        new TextBlock
        {
            Text = projectName,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            Margin = new Thickness(2, 10, 0, 2),
        };

    private UIElement Row(EmployeeDailyReportRow row)
    {
        var header = HeaderOf(row);
        var grid = Columns();
        Put(grid, new TextBlock { Text = header?.Level ?? "" }, 0);
        Put(grid, new TextBlock { Text = header?.TaskName ?? "", TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = header?.TaskName }, 1);
        // An empty date string shows a placeholder instead of a blank cell.
        Put(grid, new TextBlock { Text = row.SubmittedOn.Length == 0 ? "日付不明" : row.SubmittedOn }, 2);
        // A user missing from the names map shows as "利用者" followed by the id.
        Put(grid, new TextBlock { Text = names.TryGetValue(row.UserId, out var name) ? name : $"利用者 {row.UserId}", TextTrimming = TextTrimming.CharacterEllipsis }, 3);
        Put(grid, new TextBlock { Text = row.Report.Subject, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = row.Report.Subject }, 4);
        Put(grid, new TextBlock { Text = row.Report.Category }, 5);
        Put(grid, new TextBlock { Text = $"{row.Report.WorkMinutes}分" }, 6);
        Put(grid, new TextBlock { Text = row.Report.Status }, 7);

        // 精算済みは別の箱に持たず、日報の上の印にする。
        var check = new CheckBox
        {
            IsChecked = row.Settled,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = row.Settled ? $"精算済み（{row.SettledAt}　{row.SettledBy}）" : "精算したら付けてください",
        };
        AutomationProperties.SetAutomationId(check, "EMP-DAILY-SETTLED");
        AutomationProperties.SetName(check, row.Report.Subject);
        check.Click += async (_, _) =>
        {
            // The handler runs after the checkbox has toggled, so IsChecked is already the value
            // to save.
            var value = check.IsChecked == true;
            try
            {
                await DailyReportScope.Store().SetSettledAsync(tenantId, row.Report.DailyReportId, value, adminName, System.Threading.CancellationToken.None);
                message.Text = value ? "「" + row.Report.Subject + "」を精算済みにしました。" : "「" + row.Report.Subject + "」の精算済みを外しました。";
                check.ToolTip = value ? $"精算済み（{DateTime.Now:yyyy-MM-dd HH:mm}　{adminName}）" : "精算したら付けてください";
                // A successful save reloads the whole list, so filters and counts reflect the new
                // settled state.
                await LoadAsync();
            }
            catch (Exception)
            {
                // 保存できなかったら印を戻す。
                check.IsChecked = !value;
                message.Text = "精算済みを保存できませんでした。時間をおいて、もう一度お試しください。";
            }
        };
        Put(grid, check, 8);
        var remove = new Button { Content = "削除", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0) };
        remove.SetResourceReference(StyleProperty, "BrilevioButton");
        AutomationProperties.SetAutomationId(remove, "EMP-DAILY-DELETE");
        AutomationProperties.SetName(remove, row.Report.Subject);
        remove.Click += async (_, _) =>
        {
            // Returning here when the confirmation is declined leaves the store untouched.
            if (!MyDailyReportsWindow.AskDelete(this, $"日報「{row.Report.Subject}」を削除しますか？\n一覧と集計から外れます（消してはいません）。管理者が戻せます。"))
            {
                return;
            }
            try
            {
                // The note returned by the store is shown whether or not the delete succeeded.
                // Only a completed delete triggers a reload.
                var (done, note) = await DailyReportScope.Store().DeleteAsync(tenantId, row.Report.DailyReportId, 0, Permission.SignedInIsAdmin, adminName, System.Threading.CancellationToken.None);
                message.Text = note;
                if (done)
                {
                    await LoadAsync();
                }
            }
            catch (Exception)
            {
                message.Text = "日報を削除できませんでした。もう一度試してください（消していません）。";
            }
        };
        Put(grid, remove, 9);
        var border = new Border
        {
            Child = grid,
            Padding = new Thickness(6, 5, 6, 5),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = System.Windows.Media.Brushes.Gainsboro,
        };
        AutomationProperties.SetAutomationId(border, "EMP-DAILY-ROW");
        AutomationProperties.SetName(border, $"{row.SubmittedOn} {row.Report.Subject}");
        border.MouseLeftButtonDown += async (_, e) =>
        {
            // Single clicks fall through, so the checkbox and button keep their own behavior.
            if (e.ClickCount != 2)
            {
                // 日報を開くのはダブルクリックの時だけ。
                return;
            }
            // チェックボックスの上でのダブルクリックは、行を開かず印だけを動かす。
            if (e.OriginalSource is DependencyObject source && IsWithin(source, check))
            {
                return;
            }
            await OpenAsync(row);
        };
        return border;
    }

    /// <summary>
    /// Climbs from source through visual parents, using the logical parent where there is no visual
    /// parent. It returns true on reaching target by reference and false once it passes the top of
    /// the tree.
    /// </summary>
    private static bool IsWithin(DependencyObject source, DependencyObject target)
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, target))
            {
                return true;
            }
        }
        return false;
    }

    private async Task OpenAsync(EmployeeDailyReportRow row)
    {
        try
        {
            var record = await DailyReportScope.Store().ReadAsync(tenantId, row.Report.DailyReportId, System.Threading.CancellationToken.None);
            // Only the snapshot whose version matches the pointer's current version is shown. If
            // none matches, the message is shown. If more than one matches, SingleOrDefault throws
            // and the catch shows the generic error.
            var snapshot = record.Snapshots.SingleOrDefault(x => x.ReportVersion == record.Pointer.CurrentVersion);
            if (snapshot is null)
            {
                message.Text = "選択した日報の現在版を確認できません。";
                return;
            }

            var view = TaskDailyReportViewModel.From(snapshot, HeaderOf(row), adminName);
            // Setting Owner to this window and using ShowDialog keeps the report modal over this
            // list. The list is not reloaded after the dialog closes.
            var window = new TaskDailyReportInputWindow(view) { Owner = this };
            window.ShowDialog();
        }
        catch (Exception)
        {
            message.Text = "日報を開けませんでした。時間をおいて、もう一度お試しください。";
        }
    }
}
