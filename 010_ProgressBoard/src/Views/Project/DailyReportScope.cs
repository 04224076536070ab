/*
 * Opens the three daily report screens (task input, the read-only view of everyone's reports, and
 * one user's own list) and removes rows for deleted projects from that view. Each Open method
 * follows the same path: an optional permission gate, then Resolve to get the tenant, user number
 * and name, then it builds a window, sets its owner only when the owner is visible, and shows it
 * through ShowDialog, with any failure reported through Notify. The settable static delegates are
 * shared by the whole process, so replacing one changes the behaviour for every caller.
 * GrantedPermissionCodes must be set after login before non-admins can open the employee view.
 */
using System.Windows;
using AltaRo;
using ProgressBoard.Application.Folder;
using ProgressBoard.Infrastructure.DailyReports;
using ProgressBoard.Views.Hierarchy;

namespace ProgressBoard.Views.Project;


// 日報画面を開く処理を 1 箇所にまとめたもの。
// テナントは、開く直前に共通ログインで確かめ直した値だけを使う。
public static class DailyReportScope
{
    // 社員日報を見る権限。日報を書く権限（PM.DailyReport.Write）とは別にし、
    // 経営管理や事業部長などを臨時に読み取り専用で入れられるようにしている。
    public const string ReadAllPermission = "PM.DailyReport.ReadAll";

    // この参照面が読むデータベースの場所。
    public static Func<string> DatabasePath { get; set; } = () =>
        NwsPaths.SharedFile("プロジェクト管理", "daily-reports.db");

    // 現物の並び替えで消えた案件を日報へ出さないために読む、削除済みの案件。
    public static Func<IReadOnlySet<Guid>> DeletedProjects { get; set; } =
        () => ProgressDataService.ReadDeletedMarks(MainWindow.FindDataPath());

    // 削除済みの案件へつけた日報を参照面から外す。
    // 記録は消さない（残しておいて後から調べられることを優先する）。
    public static IReadOnlyList<EmployeeDailyReportRow> WithoutDeletedProjects(
        IReadOnlyList<EmployeeDailyReportRow> rows)
    {
        IReadOnlySet<Guid> gone;
        try
        {
            // DeletedProjects is called again on every filter, so marks added since the last call
            // take effect without any caching.
            gone = DeletedProjects();
        }
        catch (Exception)
        {
            // 削除済みの印が読めない時は、原本のまま 1 件も欠けないほうを取る。
            return rows;
        }
        // With no deleted marks the caller gets back the same list instance, not a copy.
        if (gone.Count == 0)
        {
            return rows;
        }
        var kept = new List<EmployeeDailyReportRow>();
        // Rows keep their original order; for example, rows for projects A, B, A with B deleted
        // leave the two A rows.
        kept.AddRange(rows.Where(x => !gone.Contains(x.Report.ProjectId)));
        return kept.AsReadOnly();
    }

    // 日報の保管を開く。
    public static SqliteDailyReportRevisionStore Store() =>
        new("Data Source=" + DatabasePath());

    // 既定の確かめ直し。
    private static async Task<(DailyReportActor? Actor, string Message)> DefaultResolveAsync(
        CancellationToken cancellationToken)
    {
        NewProjectActorResolution resolution;
        try
        {
            // Any exception here is turned into a message, so callers of Resolve get (null,
            // message) instead of an exception.
            resolution = await NewProjectActorContexts.Current.ReauthorizeAsync(cancellationToken);
        }
        catch (Exception)
        {
            return (null, "共通ログインを確かめられないため、日報を使えません。ログインし直してから開いてください。");
        }
        // Three separate failure cases share one message, and the resolution code is appended so
        // they can be told apart.
        if (!resolution.Allowed || resolution.Context is null || resolution.Context.Tenant.IsNone)
        {
            return (null, "共通ログインで会社と利用者を確かめられないため、日報を使えません"
                + $"（{resolution.Code}）。ログインし直してから開いてください。");
        }

        // A missing user and a user with id zero or below are both rejected here.
        var userId = App.User?.Id ?? 0;
        if (userId <= 0)
        {
            return (null, "ログインした利用者の番号を確かめられないため、日報を使えません。"
                + "ログインし直してから開いてください。");
        }
        // The name comes from the main window, not from the reauthorization result; on success the
        // message is empty.
        var name = MainWindow.CurrentPerson;
        return (new DailyReportActor(resolution.Context.Tenant.Value, userId, name), "");
    }

    // 工程の日報入力を開く入口。
    public static async Task OpenInputAsync(
        Window owner,
        ProjectData project,
        ProjectTaskRef task,
        string taskName,
        Action<string>? submitted)
    {
        // The write permission is checked outside the try block and before Resolve, so a denied
        // user never triggers reauthorization.
        if (!Permission.Ensure(owner, "PM.DailyReport.Write", "日報"))
        {
            return;
        }

        try
        {
            var (actor, message) = await Resolve(CancellationToken.None);
            if (actor is null)
            {
                Notify(owner, message);
                return;
            }

            var info = HierarchyScreenData.ProjectInfo(project);
            // DailyReportId and ExpenseId are new every time the input opens, so each opening
            // starts a separate report. TaskDisplay becomes, for example, "2｜Alpha › Design" for
            // level 2, project Alpha and task Design.
            var model = new TaskDailyReportViewModel
            {
                ProjectName = project.Name,
                Level = task.Level,
                TaskName = taskName,
                CustomerName = info.CustomerName,
                CustomerContact = info.CustomerContact,
                CustomerPhone = info.CustomerPhone,
                Reporter = actor.Name,
                TenantId = actor.TenantId,
                ProjectId = project.ProjectId,
                TaskId = TaskSeenMarks.IdOf(task),
                DailyReportId = Guid.NewGuid(),
                ExpenseId = Guid.NewGuid(),
                UserId = actor.UserId,
                TaskDisplay = $"{task.Level}｜{project.Name} › {taskName}",
                Subject = taskName,
            };
            var window = new TaskDailyReportInputWindow(model);
            // The owner is attached only while it is visible, because WPF does not accept an owner
            // window that has not been shown.
            if (owner.IsVisible)
            {
                window.Owner = owner;
            }
            if (submitted is not null)
            {
                // 保存できた件名を呼び出したほうへ戻す。
                window.Submitted += subject => submitted(subject);
            }
            // With the default delegate this blocks until the dialog closes, and the Submitted
            // handler can run while it is open.
            ShowDialog(window);
        }
        catch (Exception ex)
        {
            // This also catches errors from HierarchyScreenData and from building the window, not
            // only from showing it.
            Notify(owner, "日報を開けませんでした。" + ex.Message);
        }
    }

    // 社員日報を見る権限の印。ログイン後に一覧を受けて置く。
    // null は「まだ受け取っていない」と分けておき、受け取る前は管理者以外を入れない。
    public static IReadOnlySet<string>? GrantedPermissionCodes { get; set; }
    /// <summary>
    /// Reads the current IsAdmin delegate and the permission set at the moment of the call, so
    /// later changes apply on the next call.
    /// </summary>
    public static bool CanReadAllDailyReports() =>
        CanReadAllDailyReports(IsAdmin(), GrantedPermissionCodes);

    // 入口の判定。管理者は常に可。それ以外は、確かめ直した一覧に読む権限の印があるか。
    internal static bool CanReadAllDailyReports(
        bool isAdmin, IReadOnlySet<string>? granted) =>
        isAdmin || (granted is not null && granted.Contains(ReadAllPermission));

    // 社員日報。実身元を確かめ直してから参照面だけを開く。書く権限は求めない。
    public static async Task OpenEmployeeAsync(Window? owner)
    {
        try
        {
            // Unlike the input screen, this permission check sits inside the try block, so an
            // exception from IsAdmin is reported through Notify.
            if (!CanReadAllDailyReports())
            {
                Notify(owner, Permission.DeniedFor("社員日報を見る"));
                return;
            }

            var (actor, message) = await Resolve(CancellationToken.None);
            if (actor is null)
            {
                Notify(owner, message);
                return;
            }

            // Only the tenant and name are passed; no user number, so the view is not limited to
            // the caller's own reports.
            var window = new EmployeeDailyReportWindow(actor.TenantId, actor.Name);
            if (owner is not null && owner.IsVisible)
            {
                window.Owner = owner;
            }
            ShowDialog(window);
        }
        catch (Exception ex)
        {
            Notify(owner, "社員日報を開けませんでした。" + ex.Message);
        }
    }

    // 指定された工程、または自分の日報一覧を開く。
    // 本人の日報だけを出すので、一覧を引くための大きな権限を要求しない。
    public static async Task OpenListAsync(Window? owner, ProjectTaskRef? task, string title)
    {
        try
        {
            var (actor, message) = await Resolve(CancellationToken.None);
            if (actor is null)
            {
                Notify(owner, message);
                return;
            }

            // A null task passes a null task id, so no task is named to the list.
            var window = new MyDailyReportsWindow(
                actor.TenantId, actor.UserId, task is null ? null : TaskSeenMarks.IdOf(task), title);
            if (owner is not null && owner.IsVisible)
            {
                window.Owner = owner;
            }
            ShowDialog(window);
        }
        catch (Exception ex)
        {
            Notify(owner, "日報一覧を開けませんでした。" + ex.Message);
        }
    }

    // 利用者の確かめ直しを渡す既定。
    public static Func<CancellationToken, Task<(DailyReportActor? Actor, string Message)>> Resolve { get; set; }
        = DefaultResolveAsync;

    /// <summary>
    /// The default returns the WPF dialog result, but none of the Open methods read it.
    /// </summary>
    public static Func<Window, bool?> ShowDialog { get; set; } = window => window.ShowDialog();
    public static Action<Window?, string> Notify { get; set; } = (owner, message) =>
    {
        // Without an owner the message box is shown unowned, so it is not tied to any open window.
        if (owner is null)
        {
            System.Windows.MessageBox.Show(message, "日報", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        System.Windows.MessageBox.Show(owner, message, "日報", MessageBoxButton.OK, MessageBoxImage.Information);
    };

    // 工程の日報の見出し。主画面から引き、無い時は null。
    public static Func<Guid, Guid, DailyReportHeader?> Header { get; set; } =
        (projectId, taskId) => MainWindow.Instance?.DailyReportHeaderOf(projectId, taskId);

    // この画面を管理者として使える本人かどうか。
    public static Func<bool> IsAdmin { get; set; } = () => Permission.IsAdminNow(MainWindow.CurrentPerson);
}
