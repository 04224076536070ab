using Microsoft.Data.Sqlite;

namespace LandeRia.Storage;

/// <summary>
/// The sign-in policy row in landeria.db, saved from the admin settings window. Each version counts
/// the saves that changed its part; LastOperationId is the last save's OperationId.
/// </summary>
public sealed record StoredLoginPolicy(bool RequireMfa, int MaxFailedAttempts, int LockMinutes,
    int AuthVersion, int MfaVersion, int LockoutVersion, string? LastOperationId = null)
{
    /// <summary>
    /// The limits that sign-in uses. The admin window saves 1–100 attempts and 1–10080 minutes, while
    /// LoginPolicy takes 3–20 and 5–120, so a saved value outside those applies at their nearest end.
    /// </summary>
    public LoginPolicy ToLoginPolicy() => new()
    {
        MaxFailedAttempts = Math.Clamp(MaxFailedAttempts, 3, 20),
        LockMinutes = Math.Clamp(LockMinutes, 5, 120),
    };
}

public sealed class LoginPolicyStore(AuthDatabase db)
{
    /// <summary>The saved policy; before the first save LoginPolicy's defaults at version 0.</summary>
    public StoredLoginPolicy Read(SqliteTransaction? transaction = null)
    {
        using var own = transaction is null ? db.Open() : null;
        using var read = AuthDatabase.Command(transaction?.Connection ?? own!,
            "SELECT require_mfa, max_failed_attempts, lock_minutes, auth_version, mfa_version, lockout_version, last_operation_id FROM login_policy WHERE id = 1");
        read.Transaction = transaction;
        using var row = read.ExecuteReader();
        if (!row.Read())
        {
            var defaults = new LoginPolicy();
            return new(false, defaults.MaxFailedAttempts, defaults.LockMinutes, 0, 0, 0);
        }
        return new(row.GetInt32(0) != 0, row.GetInt32(1), row.GetInt32(2), row.GetInt32(3), row.GetInt32(4), row.GetInt32(5),
            row.IsDBNull(6) ? null : row.GetString(6));
    }

    /// <summary>Writes the row inside the caller's transaction (the one its Read checked the versions in).</summary>
    public void Save(StoredLoginPolicy policy, SqliteTransaction transaction)
    {
        using var write = AuthDatabase.Command(transaction.Connection!,
            "INSERT INTO login_policy(id, require_mfa, max_failed_attempts, lock_minutes, auth_version, mfa_version, lockout_version, last_operation_id) " +
            "VALUES(1, $mfa, $max, $lock, $auth, $mfaVersion, $lockout, $operation) " +
            "ON CONFLICT(id) DO UPDATE SET require_mfa = excluded.require_mfa, max_failed_attempts = excluded.max_failed_attempts, " +
            "lock_minutes = excluded.lock_minutes, auth_version = excluded.auth_version, mfa_version = excluded.mfa_version, " +
            "lockout_version = excluded.lockout_version, last_operation_id = excluded.last_operation_id",
            ("$mfa", policy.RequireMfa ? 1 : 0), ("$max", policy.MaxFailedAttempts), ("$lock", policy.LockMinutes),
            ("$auth", policy.AuthVersion), ("$mfaVersion", policy.MfaVersion), ("$lockout", policy.LockoutVersion),
            ("$operation", policy.LastOperationId));
        write.Transaction = transaction;
        write.ExecuteNonQuery();
    }
}
