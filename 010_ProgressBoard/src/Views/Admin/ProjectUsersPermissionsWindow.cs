using System.Windows;
using System.Windows.Controls;
using AltaRo;
using LandeRia.Storage;
using ProgressBoard.Views.Project;

namespace ProgressBoard.Views.Admin;

/// <summary>
/// 利用者と権限（管理者メニューの［利用者と権限］）。プロジェクト管理の利用者ごとに、できる事（PM.* の権限）へ
/// 印を付け外しする。印は共通ログインの台帳（landeria.db の permission_grants）に置き、次のサインインで読まれる。
/// </summary>
public sealed class ProjectUsersPermissionsWindow : Window
{
    /// <summary>サインインが権限を読むアプリの名前（HandoffLoginResolver へ渡すものと同じ）。</summary>
    internal const string AppId = "brilevio.progressboard";

    private static readonly (string Code, string Label)[] Codes =
    [
        (Permission.ProjectWritePermission, "プロジェクトを直す"),
        (Permission.TaskWritePermission, "タスクを書く"),
        (Permission.ChatWritePermission, "チャットを書く"),
        (Permission.DailyReportWritePermission, "日報を書く"),
        (DailyReportScope.ReadAllPermission, "社員の日報を見る"),
        (Permission.ExpenseReadPermission, "経費を見る"),
        (Permission.ExpenseWritePermission, "経費を入れる"),
        (Permission.MasterReadPermission, "マスターを見る"),
        (Permission.MasterManagePermission, "マスターを直す"),
        (Permission.AiUsePermission, "AI を使う"),
        (Permission.PrintPermission, "印刷・Excel に出す"),
    ];

    private readonly SqliteAuthSessionAuthority ledger;
    private readonly List<(int UserId, string Code, CheckBox Box)> marks = new();
    private readonly Dictionary<(int, string), bool> saved = new();
    private readonly TextBlock status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

    public ProjectUsersPermissionsWindow()
    {
        Title = "利用者と権限"; Width = 760; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var db = new AuthDatabase(NwsPaths.AuthFolder, "landeria.db");
        db.Initialize();
        ledger = new SqliteAuthSessionAuthority(db);
        var list = new StackPanel();
        // Only people registered with a common-login id can be granted anything.
        foreach (var user in ProjectManagementUsers.Load().Users.Where(u => u.CommonUserId > 0))
        {
            var granted = ledger.GrantedPermissionCodes(user.CommonUserId, AppId);
            var name = ProjectManagementUsers.CleanName(user.DisplayName) is { Length: > 0 } n ? n : user.UserName;
            list.Children.Add(new TextBlock { Text = name + "　" + user.UserName, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 2) });
            var row = new WrapPanel();
            foreach (var (code, label) in Codes)
            {
                var box = new CheckBox { Content = label, ToolTip = code, IsChecked = granted.Contains(code), Margin = new Thickness(2, 2, 12, 2) };
                marks.Add((user.CommonUserId, code, box));
                saved[(user.CommonUserId, code)] = box.IsChecked == true;
                row.Children.Add(box);
            }
            list.Children.Add(row);
        }
        if (marks.Count == 0) list.Children.Add(new TextBlock { Text = "プロジェクト管理の利用者がまだいません。", TextWrapping = TextWrapping.Wrap });
        var save = new Button { Content = "印を保存する", MinWidth = 120, IsEnabled = marks.Count > 0 };
        save.Click += (_, _) => Save();
        Content = ProjectManagementUsersWindow.ListLayout(this,
            "利用者ごとに、できる事へ印を付けます。管理者はすべてできます。印は、その人が次にサインインした時から効きます。", list, status, save);
    }

    /// <summary>変えた印だけを台帳へ書く（付けた印は与え、外した印は取り上げる）。</summary>
    private void Save()
    {
        var changed = 0;
        try
        {
            foreach (var (userId, code, box) in marks)
            {
                var now = box.IsChecked == true;
                if (saved[(userId, code)] == now) continue;
                ledger.SetPermissionGrant(userId, AppId, code, now);
                saved[(userId, code)] = now;
                changed++;
            }
            status.Text = changed > 0 ? $"{changed} か所の印を保存しました。" : "変えた印はありません。";
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException)
        {
            status.Text = $"{changed} か所まで保存しましたが、残りを保存できませんでした。もう一度お試しください。";
        }
    }
}
