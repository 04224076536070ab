using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using JalvoVo;
using ProgressBoard.Infrastructure.DailyReports;

namespace ProgressBoard.Views.Project;

/// <summary>
/// 自分の日報の一覧（工程を決めて開けば、その工程の分だけ）。本人の日報なので、一覧の大きな権限は要らない。
/// </summary>
public sealed class MyDailyReportsWindow : Window
{
    private Guid tenantId;
    private int userId;
    private readonly Guid? taskId;
    private readonly DailyReportFilterBar filter = new("MY-DAILY-PROJECT", "MY-DAILY-SORT", "MY-DAILY-SETTLED-FILTER");
    private readonly StackPanel list = new();
    private readonly TextBlock message = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private IReadOnlyList<DailyReportListItem> all = Array.Empty<DailyReportListItem>();

    /// <summary>ヘッダーから開くとき：開いてから本人を確かめる。</summary>
    public MyDailyReportsWindow() : this(Guid.Empty, 0, null, "自分の日報") { }

    public MyDailyReportsWindow(Guid tenantId, int userId, Guid? taskId, string title)
    {
        this.tenantId = tenantId;
        this.userId = userId;
        this.taskId = taskId;
        Title = title;
        Width = 980;
        Height = 680;
        MinWidth = 720;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, "BrilevioWindow");
        var root = new DockPanel { Margin = new Thickness(22, 20, 22, 20) };
        var top = new StackPanel();
        top.Children.Add(Common.CompactHeading.Line(title, "自分が出した日報です。精算済みかどうかも見られます。"));
        top.Children.Add(filter);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var basement = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var close = new Button { Content = "閉じる", Padding = new Thickness(14, 4, 14, 4) };
        close.SetResourceReference(StyleProperty, "BrilevioButton");
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        basement.Children.Add(close);
        basement.Children.Add(message);
        DockPanel.SetDock(basement, Dock.Bottom);
        root.Children.Add(basement);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
        Content = root;
        AutomationProperties.SetAutomationId(list, "MY-DAILY-LIST");
        filter.WireChanged(Render);
        Loaded += async (_, _) => await LoadAsync();
        ImproveButtons.AttachTo(this, "プロジェクト管理", "自分の日報", () => MainWindow.CurrentPerson);
    }

    /// <summary>日報を外す前に聞く。はいなら true。</summary>
    public static bool AskDelete(Window owner, string text) =>
        MessageBox.Show(owner, text, "日報の削除", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    public async Task LoadAsync()
    {
        try
        {
            if (tenantId == Guid.Empty || userId <= 0)
            {
                var (actor, note) = await DailyReportScope.Resolve(CancellationToken.None);
                if (actor is null) { message.Text = note; return; }
                (tenantId, userId) = (actor.TenantId, actor.UserId);
            }
            var rows = DailyReportScope.WithoutDeletedProjects(await DailyReportScope.Store().ListForTenantAsync(tenantId, userId, null, null, CancellationToken.None));
            all = rows.Where(x => taskId is null || x.Report.TaskId == taskId)
                .Select(x => new DailyReportListItem(x.Report, DailyReportScope.Header(x.Report.ProjectId, x.Report.TaskId)!, x.SubmittedOn, x.Settled))
                .ToList();
            filter.SetProjects(all.Select(x => x.ProjectName));
            Render();
        }
        catch (Exception)
        {
            list.Children.Clear();
            message.Text = "日報を読み込めません。時間をおいて開き直してください。";
        }
    }

    private void Render()
    {
        list.Children.Clear();
        IEnumerable<DailyReportListItem> shown = all;
        if (filter.SelectedProject is { } chosen) shown = shown.Where(x => x.ProjectName == chosen);
        shown = filter.SettledMode switch
        {
            DailyReportSettledFilter.Unsettled => shown.Where(x => !x.Settled),
            DailyReportSettledFilter.Settled => shown.Where(x => x.Settled),
            _ => shown,
        };
        var rows = (filter.SortMode == DailyReportSortMode.Newest
            ? shown.OrderByDescending(x => x.SubmittedOn, StringComparer.Ordinal)
            : shown.OrderBy(x => x.ProjectName, StringComparer.CurrentCulture).ThenBy(x => x.Level, StringComparer.CurrentCulture)
                .ThenBy(x => x.TaskName, StringComparer.CurrentCulture).ThenBy(x => x.SubmittedOn, StringComparer.Ordinal)).ToList();
        foreach (var item in rows) list.Children.Add(Row(item));
        if (rows.Count == 0) list.Children.Add(new TextBlock { Text = "この条件の日報はありません。", Margin = new Thickness(6) });
        message.Text = $"{rows.Count}件（精算済み {rows.Count(x => x.Settled)}件）";
    }

    private UIElement Row(DailyReportListItem item)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var remove = new Button { Content = "削除", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0) };
        remove.SetResourceReference(StyleProperty, "BrilevioButton");
        AutomationProperties.SetName(remove, item.Row.Subject);
        remove.Click += async (_, _) =>
        {
            if (!AskDelete(this, $"日報「{item.Row.Subject}」を削除しますか？\n一覧と集計から外れます（消してはいません）。管理者が戻せます。")) return;
            try
            {
                var (done, note) = await DailyReportScope.Store().DeleteAsync(tenantId, item.Row.DailyReportId, userId, DailyReportScope.IsAdmin(), MainWindow.CurrentPerson ?? "", CancellationToken.None);
                if (done) await LoadAsync();
                message.Text = note;
            }
            catch (Exception) { message.Text = "削除できませんでした。時間をおいてもう一度お試しください。"; }
        };
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        row.Children.Add(new TextBlock { Text = $"{item.SubmittedOn}　{item.ProjectName}　{item}", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }
}
