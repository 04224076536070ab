/*
 * Builds an admin-only list of items that need attention from board data, and provides an admin
 * window for browsing urgent-message and notification history. Find checks each project's
 * unfinished tasks for several warning types and adds overdue hierarchy tasks. It then adds a load
 * count for each person, each pending SOS request and a single count of delays that followed a
 * proxy. AdminWindow loads both histories from UrgentPushStore, applies the keyword and state
 * filters whenever the period or search changes, and shows the details of the selected row in a
 * dialog.
 */
namespace ProgressBoard;

using Application.Shell;

/// <summary>
/// 管理者だけが使う注意一覧の1行。期限を過ぎているもの、間に合わない見込みのもの、手が止まっているもの、一人に task が集まっているもの、SOS が滞っているもの、代行したのに遅れが起きているものを一覧する。
/// </summary>
public sealed record AdminInsightItem(string Heading, string ProjectName, string TargetId, string Subject, string Owner, int Days = 0);

public static class AdminInsight
{
    public const int StoppedDays = 14;
    public static IReadOnlyList<AdminInsightItem> Find(BoardData d, string viewer, DateTime today, IEnumerable<ScheduleRequest>? requests = null, IEnumerable<ProxyRecord>? proxyRecords = null)
    {
        // A viewer who is not an admin gets an empty list rather than an error.
        if (!RequestLogic.IsAdmin(viewer)) return Array.Empty<AdminInsightItem>();
        var list = new List<AdminInsightItem>();
        foreach (var p in d.Projects ?? new())
        {
            foreach (var t in p.Tasks ?? new())
            {
                if (t.IsDone) continue;
                // Days overdue counts calendar days only, so a task due two days before today gets
                // Days = 2.
                if (CalendarLogic.TryDate(t.DueDate, out var due) && due.Date < today.Date)
                    list.Add(new("期限を過ぎているもの", p.Name, "task:" + t.Id, t.Subject, t.Assignee, (today.Date - due.Date).Days));
                // This check is separate from the overdue check, so one task can appear under both
                // headings. It is flagged when any parsable handle date falls after the parsable
                // due date.
                if (CalendarLogic.TryDate(t.DueDate, out var promised) && t.HandleDatesOrLegacy().Any(x => CalendarLogic.TryDate(x, out var h) && h.Date > promised.Date))
                    list.Add(new("間に合わない見込み", p.Name, "task:" + t.Id, t.Subject, t.Assignee));
                // The threshold is inclusive: a task last updated exactly 14 days ago counts as
                // stopped. A task is skipped if neither timestamp parses.
                if (TryUpdated(t.UpdatedAt, t.CreatedAt, out var updated) && (today.Date - updated.Date).Days >= StoppedDays)
                    list.Add(new("手が止まっているもの", p.Name, "task:" + t.Id, t.Subject, t.Assignee, (today.Date - updated.Date).Days));
            }
            // Hierarchy tasks are added with their Level in front of the name, and their overdue
            // days come from the view itself.
            foreach (var x in HierarchyTaskView.All(p).Where(x => x.IsOverdue(today))) list.Add(new("期限を過ぎているもの", p.Name, x.TargetId, x.Level + "タスク　" + x.Name, x.Responsible, x.OverdueDays(today)));
        }
        // Counts unfinished task assignees and unresolved hierarchy responsibles across all
        // projects together, and drops blank names. Every person gets one row, even with a single
        // item, ordered by count descending and then by name.
        foreach (var g in (d.Projects ?? new()).SelectMany(p => p.Tasks ?? new()).Where(t => !t.IsDone).Select(t => t.Assignee)
            .Concat(HierarchyTaskView.All(d).Where(x => !x.Resolved).Select(x => x.Responsible))
            .Where(x => !string.IsNullOrWhiteSpace(x)).GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => g.Key))
            list.Add(new("偏り", "", "", $"持ち件数 {g.Count()}件", g.Key, g.Count()));
        // Only requests of kind SOS whose status is still pending are listed.
        foreach (var r in (requests ?? Array.Empty<ScheduleRequest>()).Where(x => x.Kind == "SOS" && x.Status == "お願い中"))
            list.Add(new("助けが要る", "", r.TargetId, r.Reason, r.From, 0));
        var lost = FollowUpLogic.LateAfterProxy(d, proxyRecords ?? Array.Empty<ProxyRecord>(), today);
        // Delays after a proxy appear as one summary row holding the count, and only when the
        // count is nonzero.
        if (lost.Count > 0) list.Add(new("代行しましたが、遅延が起きています", "", "", $"{lost.Count}件", "", 0));
        return list;
    }
    /// <summary>
    /// A blank UpdatedAt falls back to CreatedAt.
    /// </summary>
    private static bool TryUpdated(string u, string c, out DateTime v) => DateTime.TryParse(string.IsNullOrWhiteSpace(u) ? c : u, out v);
}

/// <summary>
/// 緊急連絡と通知の履歴を確認する管理画面。
/// 画面ID:SCR-022
/// </summary>
public partial class AdminWindow : System.Windows.Window
{
    private readonly UrgentPushStore store = new(null, null);

    public AdminWindow()
    {
        InitializeComponent();
        ScreenControlBinder.Set(PeriodBox, "CTRL-SCR-022-001");
        ScreenControlBinder.Bind(this, new Dictionary<string, string> { ["閉じる"] = "CTRL-SCR-022-004" });
        // The history file must exist before the first RefreshRows reads from the store.
        store.EnsureFile();
        RefreshRows();
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "管理者の設定", () => MainWindow.CurrentPerson);
    }

    private void Period_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => RefreshRows();
    private void Search_Click(object sender, System.Windows.RoutedEventArgs e) => RefreshRows();

    private void RefreshRows()
    {
        // The period SelectionChanged handler can fire while InitializeComponent is still building
        // controls, before both grids exist.
        if (UrgentGrid == null || PushGrid == null) return;
        // With no selection, the filter defaults to the pending state.
        var period = (PeriodBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "未対応";
        var keyword = SearchText?.Text?.Trim() ?? string.Empty;
        // Both grids use the same keyword and state filters. The first grid gets the history
        // queried with true and the second with false.
        UrgentGrid.ItemsSource = FilterState(Filter(store.History(true, "すべて", DateTime.Today), keyword), period);
        PushGrid.ItemsSource = FilterState(Filter(store.History(false, "すべて", DateTime.Today), keyword), period);
    }

    /// <summary>
    /// Matches a case-insensitive substring in any of six fields, so a search for a project name
    /// also finds rows whose reply mentions it.
    /// </summary>
    private static IReadOnlyList<UrgentPushRecord> Filter(IEnumerable<UrgentPushRecord> rows, string query) => string.IsNullOrWhiteSpace(query)
        ? rows.ToList()
        : rows.Where(x => Contains(x.Sender, query) || Contains(x.Recipient, query) || Contains(x.Project, query) || Contains(x.Task, query) || Contains(x.TaskId, query) || Contains(x.Reply, query)).ToList();

    private static bool Contains(string? value, string query) => value?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true;

    /// <summary>
    /// Pending means 生きている is true and there is no reply. Done is exactly the other rows, and any
    /// other period text keeps every row.
    /// </summary>
    private static IReadOnlyList<UrgentPushRecord> FilterState(IEnumerable<UrgentPushRecord> rows, string state) => state switch
    {
        "未対応" => rows.Where(x => x.生きている && string.IsNullOrWhiteSpace(x.Reply)).ToList(),
        "完了" => rows.Where(x => !x.生きている || !string.IsNullOrWhiteSpace(x.Reply)).ToList(),
        _ => rows.ToList()
    };

    private void Ai_Click(object sender, System.Windows.RoutedEventArgs e) => new Views.Common.MessageDialogWindow(new Views.Common.MessageDialogViewModel { Title = "監査AI相談", Message = "選択中の監査記録について整理・確認を支援します。AIが利用できない場合も監査記録は変更しません。", ButtonSet = ["閉じる"] }) { Owner = this }.ShowDialog();

    private void Detail_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Tab index 0 reads from the urgent grid; any other tab reads from the push grid.
        var row = (HistoryTabs.SelectedIndex == 0 ? UrgentGrid.SelectedItem : PushGrid.SelectedItem) as UrgentPushRecord;
        if (row == null) { new Views.Common.MessageDialogWindow(new Views.Common.MessageDialogViewModel { Title = "監査詳細", Message = "確認する履歴を1件選んでください。", ButtonSet = ["閉じる"] }) { Owner = this }.ShowDialog(); return; }
        var when = string.IsNullOrWhiteSpace(row.DateTimeText) ? row.Date : row.DateTimeText;
        // Shows the release time and releaser only when 生きている is false.
        var release = row.生きている ? "未解除" : row.ReleasedAt + "（" + row.ReleasedBy + "）";
        new Views.Common.MessageDialogWindow(new Views.Common.MessageDialogViewModel { Title = "監査詳細", Message = $"日時：{when}\n送信者：{row.Sender}\n受信者：{row.Recipient}\nプロジェクト：{row.Project}\nTask：{row.Task}（{row.TaskId}）\n返事：{row.Reply}\n解除：{release}", ButtonSet = ["閉じる"] }) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Opens the same fixed dialog as Ai_Click, and only when the input is not blank.
    /// </summary>
    private void AiChatSend_Click(object sender, System.Windows.RoutedEventArgs e) { if (!string.IsNullOrWhiteSpace(AiChatInput.Text)) Ai_Click(sender, e); }

    private void AiWorkspaceOpen_Click(object sender, System.Windows.RoutedEventArgs e) { if (!string.IsNullOrWhiteSpace(AiWorkspaceInput.Text)) Ai_Click(sender, e); }

}
