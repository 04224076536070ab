using AltaRo.Wpf;
using LandeRia.Storage;

namespace EvbeVia;

/// <summary>
/// 管理者の設定（BrilevioAdminWindow）の「認証設定」を、共通ログインの名簿（landeria.db の login_policy）に読み書きします。
/// 失敗回数とロックの分は画面と同じ 1～100 回・1～10080 分（サインインでは LoginPolicy の範囲に収めて使う）。保存は読んだ時の版が今の版と同じ時だけ通し、
/// 同じ OperationId の二度目は保存済み（Replayed）と答えます。行の読み書きは LandeRia の LoginPolicyStore（サインインも同じ行を使う）。
/// </summary>
public sealed class LoginPolicyGateway(AuthDatabase database, bool canWrite) : IAuthenticationPolicyUiGateway
{
    public bool CanRead => true;

    public bool CanWrite => canWrite;

    public AuthenticationPolicyUiState Read() => State(new LoginPolicyStore(database).Read());

    public AuthenticationPolicyUiSaveResult Save(AuthenticationPolicyUiSaveRequest request)
    {
        if (!CanWrite) return new(false, false, false, Read(), "認証設定を変える権限がありません。");
        // 管理者の設定の画面が出して確かめる範囲（1～100 回、1～10080 分）。
        if (request.MaxFailedAttempts is < 1 or > 100 || request.LockoutMinutes is < 1 or > 10080)
            return new(false, false, false, Read(), "失敗の回数は 1～100 回、ロックは 1～10080 分で入れてください。");
        var store = new LoginPolicyStore(database);
        using var connection = database.Open();
        using var transaction = connection.BeginTransaction(deferred: false);
        var stored = store.Read(transaction);
        var current = State(stored);
        if (stored.LastOperationId == request.OperationId.ToString("N"))
            return new(false, true, false, current, "認証設定は保存済みです。");
        if (request.ExpectedAuthPolicyVersion != current.AuthPolicyVersion
            || request.ExpectedMfaPolicyVersion != current.MfaPolicyVersion
            || request.ExpectedLockoutPolicyVersion != current.LockoutPolicyVersion)
            return new(false, false, false, current, "ほかの所で認証設定が変わりました。開き直してから、もう一度保存してください。");

        var lockoutChanged = request.MaxFailedAttempts != current.MaxFailedAttempts || request.LockoutMinutes != current.LockoutMinutes;
        var next = new AuthenticationPolicyUiState(request.RequireMfa, request.MaxFailedAttempts, request.LockoutMinutes,
            current.AuthPolicyVersion + 1,
            current.MfaPolicyVersion + (request.RequireMfa != current.RequireMfa ? 1 : 0),
            current.LockoutPolicyVersion + (lockoutChanged ? 1 : 0));
        store.Save(new(next.RequireMfa, next.MaxFailedAttempts, next.LockoutMinutes, next.AuthPolicyVersion,
            next.MfaPolicyVersion, next.LockoutPolicyVersion, request.OperationId.ToString("N")), transaction);
        transaction.Commit();
        AppLog.Write("認証設定：保存した（v" + next.AuthPolicyVersion + "）");
        // サインインは LoginPolicy の範囲に収めて使うので、外れた値はそう使うと知らせる。
        var used = new StoredLoginPolicy(false, next.MaxFailedAttempts, next.LockoutMinutes, 0, 0, 0).ToLoginPolicy();
        return new(true, false, false, next, "認証設定を保存しました。"
            + (used.MaxFailedAttempts != next.MaxFailedAttempts || used.LockMinutes != next.LockoutMinutes
                ? $"サインインでは {used.MaxFailedAttempts} 回・{used.LockMinutes} 分として使います。" : ""));
    }

    static AuthenticationPolicyUiState State(StoredLoginPolicy p) =>
        new(p.RequireMfa, p.MaxFailedAttempts, p.LockMinutes, p.AuthVersion, p.MfaVersion, p.LockoutVersion);
}
