using System.Security.Cryptography;

namespace LandeRia.Storage;

/// <summary>Answers whether a session handed to an app may still be used.</summary>
public interface IAuthSessionAuthority
{
    ReauthorizeResult Reauthorize(ReauthorizeRequest request);
}

/// <summary>A session that the common login handed to one app for one user.</summary>
public sealed record IssuedAuthSession(string Handle, int UserId, string AppId, string Generation, DateTime ExpiresAtUtc);

public sealed record ReauthorizeRequest(string Handle, int UserId, string Generation, string AppId);

/// <summary>Reason is empty when Allowed; User and ExpiresAtUtc are set only when Allowed.</summary>
public sealed record ReauthorizeResult(bool Allowed, string Reason, StoredUser? User, DateTime? ExpiresAtUtc)
{
    internal static ReauthorizeResult Deny(string reason) => new(false, reason, null, null);
}

/// <summary>
/// Sessions and app permissions in landeria.db. A session stays usable while it is not revoked
/// or expired, its user exists and is enabled, and the user may still use the app. An app with
/// no permission row is allowed; SetAppPermission(false) takes it away.
/// </summary>
public sealed class SqliteAuthSessionAuthority : IAuthSessionAuthority
{
    private readonly AuthDatabase db;
    private readonly Func<DateTime> clock;

    public SqliteAuthSessionAuthority(AuthDatabase db, Func<DateTime>? clock = null)
    {
        this.db = db;
        this.clock = clock ?? (() => DateTime.UtcNow);
    }

    public IssuedAuthSession Issue(int userId, string appId, TimeSpan lifetime)
    {
        var user = new UserRepository(db).FindById(userId);
        if (user is not { IsEnabled: true } || !IsAppAllowed(userId, appId))
            throw new InvalidOperationException("この利用者には、このアプリを開く許可がありません。");
        var now = clock();
        var session = new IssuedAuthSession(Token(), userId, appId, Token(), now + lifetime);
        db.Execute("INSERT INTO auth_sessions(handle, user_id, app_id, generation, issued_at, expires_at) " +
                   "VALUES($handle, $user, $app, $generation, $issued, $expires)",
            ("$handle", session.Handle), ("$user", userId), ("$app", appId), ("$generation", session.Generation),
            ("$issued", AuthDatabase.Stamp(now)), ("$expires", AuthDatabase.Stamp(session.ExpiresAtUtc)));
        return session;
    }

    /// <summary>The session under this handle, revoked or not; null when there is none.</summary>
    public IssuedAuthSession? Find(string handle) =>
        db.Query("SELECT handle, user_id, app_id, generation, expires_at FROM auth_sessions WHERE handle = $handle",
            r => new IssuedAuthSession(r.GetString(0), r.GetInt32(1), r.GetString(2), r.GetString(3), AuthDatabase.ReadStamp(r.GetString(4))),
            ("$handle", handle)).SingleOrDefault();

    public ReauthorizeResult Reauthorize(ReauthorizeRequest request)
    {
        var row = db.Query("SELECT user_id, app_id, generation, expires_at, revoked_at FROM auth_sessions WHERE handle = $handle",
            r => (UserId: r.GetInt32(0), AppId: r.GetString(1), Generation: r.GetString(2),
                  Expires: AuthDatabase.ReadStamp(r.GetString(3)), Revoked: !r.IsDBNull(4)),
            ("$handle", request.Handle)).SingleOrDefault();
        if (row.AppId is null) return ReauthorizeResult.Deny("SESSION_NOT_FOUND");
        if (row.Revoked) return ReauthorizeResult.Deny("SESSION_REVOKED");
        if (row.UserId != request.UserId || !string.Equals(row.Generation, request.Generation, StringComparison.Ordinal)
            || !string.Equals(row.AppId, request.AppId, StringComparison.Ordinal))
            return ReauthorizeResult.Deny("SESSION_MISMATCH");
        if (clock() >= row.Expires) return ReauthorizeResult.Deny("SESSION_EXPIRED");
        var user = new UserRepository(db).FindById(row.UserId);
        if (user is not { IsEnabled: true }) return ReauthorizeResult.Deny("USER_DISABLED");
        if (!IsAppAllowed(row.UserId, row.AppId)) return ReauthorizeResult.Deny("APP_NOT_ALLOWED");
        return new ReauthorizeResult(true, "", user, row.Expires);
    }

    public void Revoke(string handle) =>
        db.Execute("UPDATE auth_sessions SET revoked_at = $at WHERE handle = $handle AND revoked_at IS NULL",
            ("$at", AuthDatabase.Stamp(clock())), ("$handle", handle));

    public bool IsAppAllowed(int userId, string appId) =>
        db.Query("SELECT allowed FROM app_permissions WHERE user_id = $user AND app_id = $app",
            r => r.GetInt32(0) != 0, ("$user", userId), ("$app", appId)).DefaultIfEmpty(true).Single();

    public void SetAppPermission(int userId, string appId, bool allowed) =>
        db.Execute("INSERT INTO app_permissions(user_id, app_id, allowed) VALUES($user, $app, $allowed) " +
                   "ON CONFLICT(user_id, app_id) DO UPDATE SET allowed = excluded.allowed",
            ("$user", userId), ("$app", appId), ("$allowed", allowed ? 1 : 0));

    /// <summary>The permission codes granted to the user for the app in the authorization ledger.</summary>
    public IReadOnlyList<string> GrantedPermissionCodes(int userId, string appId) =>
        db.Query("SELECT code FROM permission_grants WHERE user_id = $user AND app_id = $app ORDER BY code",
            r => r.GetString(0), ("$user", userId), ("$app", appId));

    /// <summary>Grants (or revokes) one permission code for the user in the app; sign-in reads them through GrantedPermissionCodes.</summary>
    public void SetPermissionGrant(int userId, string appId, string code, bool granted) =>
        db.Execute(granted
                ? "INSERT INTO permission_grants(user_id, app_id, code) VALUES($user, $app, $code) ON CONFLICT(user_id, app_id, code) DO NOTHING"
                : "DELETE FROM permission_grants WHERE user_id = $user AND app_id = $app AND code = $code",
            ("$user", userId), ("$app", appId), ("$code", code));

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
