using AltaRo.Wpf;
using LandeRia;
using LandeRia.Storage;
using Microsoft.Data.Sqlite;

namespace EvbeVia;

/// <summary>
/// 管理者の設定（BrilevioAdminWindow）の「認証設定」を、共通ログインの名簿（landeria.db の login_policy）に読み書きします。
/// 失敗回数とロックの分は LoginPolicy が受け付ける範囲だけ。保存は読んだ時の版が今の版と同じ時だけ通し、
/// 同じ OperationId の二度目は保存済み（Replayed）と答えます。
/// </summary>
public sealed class LoginPolicyGateway(AuthDatabase database, bool canWrite) : IAuthenticationPolicyUiGateway
{
    public bool CanRead => true;

    public bool CanWrite => canWrite;

    public AuthenticationPolicyUiState Read()
    {
        using var connection = database.Open();
        return Read(connection, null, out _);
    }

    public AuthenticationPolicyUiSaveResult Save(AuthenticationPolicyUiSaveRequest request)
    {
        if (!CanWrite) return new(false, false, false, Read(), "認証設定を変える権限がありません。");
        LoginPolicy policy;
        try { policy = new LoginPolicy { MaxFailedAttempts = request.MaxFailedAttempts, LockMinutes = request.LockoutMinutes }; }
        catch (ArgumentOutOfRangeException)
        {
            return new(false, false, false, Read(), "失敗の回数は 3～20 回、ロックは 5～120 分で入れてください。");
        }
        using var connection = database.Open();
        using var transaction = connection.BeginTransaction(deferred: false);
        var current = Read(connection, transaction, out var lastOperation);
        if (lastOperation == request.OperationId.ToString("N"))
            return new(false, true, false, current, "認証設定は保存済みです。");
        if (request.ExpectedAuthPolicyVersion != current.AuthPolicyVersion
            || request.ExpectedMfaPolicyVersion != current.MfaPolicyVersion
            || request.ExpectedLockoutPolicyVersion != current.LockoutPolicyVersion)
            return new(false, false, false, current, "ほかの所で認証設定が変わりました。開き直してから、もう一度保存してください。");

        var lockoutChanged = policy.MaxFailedAttempts != current.MaxFailedAttempts || policy.LockMinutes != current.LockoutMinutes;
        var next = new AuthenticationPolicyUiState(request.RequireMfa, policy.MaxFailedAttempts, policy.LockMinutes,
            current.AuthPolicyVersion + 1,
            current.MfaPolicyVersion + (request.RequireMfa != current.RequireMfa ? 1 : 0),
            current.LockoutPolicyVersion + (lockoutChanged ? 1 : 0));
        using (var write = Command(connection,
            "INSERT INTO login_policy(id, require_mfa, max_failed_attempts, lock_minutes, auth_version, mfa_version, lockout_version, last_operation_id) " +
            "VALUES(1, $mfa, $max, $lock, $auth, $mfaVersion, $lockout, $operation) " +
            "ON CONFLICT(id) DO UPDATE SET require_mfa = excluded.require_mfa, max_failed_attempts = excluded.max_failed_attempts, " +
            "lock_minutes = excluded.lock_minutes, auth_version = excluded.auth_version, mfa_version = excluded.mfa_version, " +
            "lockout_version = excluded.lockout_version, last_operation_id = excluded.last_operation_id",
            ("$mfa", next.RequireMfa ? 1 : 0), ("$max", next.MaxFailedAttempts), ("$lock", next.LockoutMinutes),
            ("$auth", next.AuthPolicyVersion), ("$mfaVersion", next.MfaPolicyVersion), ("$lockout", next.LockoutPolicyVersion),
            ("$operation", request.OperationId.ToString("N"))))
        {
            write.Transaction = transaction;
            write.ExecuteNonQuery();
        }
        transaction.Commit();
        AppLog.Write("認証設定：保存した（v" + next.AuthPolicyVersion + "）");
        return new(true, false, false, next, "認証設定を保存しました。");
    }

    static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>まだ保存されていない時は LoginPolicy の初めの値、版は 0。</summary>
    static AuthenticationPolicyUiState Read(SqliteConnection connection, SqliteTransaction? transaction, out string? lastOperation)
    {
        using var read = Command(connection,
            "SELECT require_mfa, max_failed_attempts, lock_minutes, auth_version, mfa_version, lockout_version, last_operation_id FROM login_policy WHERE id = 1");
        read.Transaction = transaction;
        using var row = read.ExecuteReader();
        if (!row.Read())
        {
            lastOperation = null;
            var defaults = new LoginPolicy();
            return new(false, defaults.MaxFailedAttempts, defaults.LockMinutes, 0, 0, 0);
        }
        lastOperation = row.IsDBNull(6) ? null : row.GetString(6);
        return new(row.GetInt32(0) != 0, row.GetInt32(1), row.GetInt32(2), row.GetInt32(3), row.GetInt32(4), row.GetInt32(5));
    }
}
