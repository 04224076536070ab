/*
 * Runs an operation only when the caller says the user is an admin; otherwise it skips the
 * operation and returns false with DeniedReason. A null operation throws for every caller.
 */
namespace ProgressBoard;

/// <summary>
/// 管理者だけの操作を、管理者のときだけ実行する。管理者でなければ実行せず、理由を返す。
/// </summary>
public static class AdminActionGuard
{
    public const string DeniedReason = "この操作は管理者だけが実行できます。管理者に依頼してください。";

    public static bool TryRun(bool isAdminNow, Action operation, out string reason)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (!isAdminNow)
        {
            reason = DeniedReason;
            return false;
        }
        operation();
        reason = "";
        return true;
    }
}
