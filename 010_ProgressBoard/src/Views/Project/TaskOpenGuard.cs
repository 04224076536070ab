/*
 * Decides whether a task screen may be opened for the current common-login user, and shows a
 * dialog with the reason when it may not. CurrentUser starts from the logged-in App.User and
 * prefers a fresh record from the auth database when one can be read. CanOpen passes that user to
 * Reason, which checks the user, enabled state, membership and task existence in that order.
 */
namespace ProgressBoard.Views.Project;
public static class TaskOpenGuard
{
    public const string NoUserText="共通ログインの利用者を確かめられないため、タスクの画面は開けません。共通ログインから開き直してください。";
    public const string StoppedText="共通ログインで止められている利用者なので、タスクの画面は開けません。";
    public const string NotMemberText="このプロジェクトの参加メンバーではないため、タスクの画面は開けません。";
    public const string GoneText="このタスクは見つかりません（削除されたか、ほかの人が直した可能性があります）。工程の窓を閉じて、開き直してください。";
    public static string? Reason(ProjectData project,ProgressStepSettings steps,Guid taskId,int userId,bool isAdmin,bool enabled=true)
    {
        // Checks run in a fixed order and the first failure wins, so user ID 0 gives NoUserText
        // even for an admin. Admins skip the membership check, and null means the task may open.
        if(userId<=0)return NoUserText; if(!enabled)return StoppedText;
        if(!isAdmin&&!project.Members.Any(m=>m.CommonUserId==userId))return NotMemberText;
        return TaskProgressLocator.Resolve(project,steps,taskId)is null?GoneText:null;
    }
    /// <summary>タスクの画面を開く直前に確かめる。開けないときは理由を知らせて false を返す。</summary>
    public static bool CanOpen(System.Windows.Window? owner,ProjectData project,ProgressStepSettings steps,Guid taskId)
    {
        var user=CurrentUser();
        // A missing user maps to ID 0, non-admin and disabled, which produces NoUserText.
        var reason=Reason(project,steps,taskId,user?.UserId??0,user?.IsAdmin==true,user?.Enabled==true);
        if(reason is null)return true;
        var m=new Views.Common.MessageDialogWindow(new(){Title="工程",Message=reason,ButtonSet=["閉じる"],Compact=true});
        // The owner is set only on a visible window.
        if(owner is not null&&owner.IsVisible)m.Owner=owner; m.ShowDialog(); return false;
    }
    /// <summary>呼び出し時点の共通ログイン利用者（利用者ID・管理権限・停止の有無）。読めないと null。
    /// 再起動しなくても、共通ログインの利用者台帳を直で読み直して現在の有効な状態を返す。</summary>
    public static Func<(int UserId,bool IsAdmin,bool Enabled)?> CurrentUser { get; set; } = () =>
    {
        var u = App.User;
        if (u is null) return null;
        // Admin rights count only while the user is enabled, both here and for the refreshed
        // record.
        var enabled=u.IsEnabled; var admin=u.IsEnabled&&u.Role==LandeRia.UserRole.Admin;
        try
        {
            var folder=AltaRo.NwsPaths.AuthFolder;
            var file=Path.Combine(folder,"landeria.db");
            if(File.Exists(file))
            {
                var repo=new LandeRia.Storage.UserRepository(new LandeRia.Storage.AuthDatabase(folder,"landeria.db"));
                // A stored record overrides the cached flags. If the file is absent, the record is
                // not found or reading throws, the cached App.User values are kept.
                var latest=repo.FindById(u.Id); if(latest is not null){enabled=latest.IsEnabled;admin=latest.IsEnabled&&latest.Role==LandeRia.UserRole.Admin;}
            }
        }
        catch (Exception) { }
        return (u.Id, admin, enabled);
    };
}
