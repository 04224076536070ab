using Microsoft.Data.Sqlite;

namespace LandeRia.Storage;

/// <summary>
/// Accounts in landeria.db. Passwords are hashed and accounts disabled through BrilevioUser, so the
/// stored hash, salt and disabled state are the login core's own.
/// </summary>
public sealed class UserRepository
{
    private const string Columns =
        "id, user_name, display_name, role, password_hash, password_salt, is_enabled, disabled_at, created_at";

    private readonly AuthDatabase db;

    public UserRepository(AuthDatabase db) => this.db = db;

    public IReadOnlyList<StoredUser> GetAll() =>
        db.Query($"SELECT {Columns} FROM users ORDER BY id", ReadStored);

    public StoredUser? FindById(int id) =>
        db.Query($"SELECT {Columns} FROM users WHERE id = $id", ReadStored, ("$id", id)).SingleOrDefault();

    /// <summary>Accounts with their hashes, for LoginService.</summary>
    public IReadOnlyList<BrilevioUser> LoadAccounts() =>
        db.Query($"SELECT {Columns} FROM users ORDER BY id", ReadAccount);

    /// <summary>Adds an enabled account; the name must not be taken, ignoring case.</summary>
    public StoredUser Create(string userName, string displayName, UserRole role, string password, DateTime nowUtc)
    {
        var account = BrilevioUser.Create(0, userName, displayName, role, password, nowUtc);
        using var connection = db.Open();
        using var command = AuthDatabase.Command(connection,
            "INSERT INTO users(user_name, display_name, role, password_hash, password_salt, is_enabled, created_at) " +
            "VALUES($name, $display, $role, $hash, $salt, 1, $created) RETURNING id",
            ("$name", account.UserName), ("$display", account.DisplayName), ("$role", role.ToString()),
            ("$hash", account.PasswordHash), ("$salt", account.PasswordSalt), ("$created", AuthDatabase.Stamp(nowUtc)));
        try
        {
            var id = Convert.ToInt32(command.ExecuteScalar());
            return FindById(id)!;
        }
        catch (SqliteException e) when (e.SqliteErrorCode == 19)
        {
            throw new InvalidOperationException("そのログイン名は、もう使われています。", e);
        }
    }

    /// <summary>Changes the shown name and the role.</summary>
    public void Update(StoredUser user) =>
        db.Execute("UPDATE users SET display_name = $display, role = $role WHERE id = $id",
            ("$display", user.DisplayName ?? ""), ("$role", user.Role.ToString()), ("$id", user.Id));

    public void ChangePassword(int id, string password)
    {
        var account = FindAccount(id);
        account.ChangePassword(password);
        db.Execute("UPDATE users SET password_hash = $hash, password_salt = $salt WHERE id = $id",
            ("$hash", account.PasswordHash), ("$salt", account.PasswordSalt), ("$id", id));
    }

    /// <summary>Disabling keeps the account's data; LoginService then refuses it.</summary>
    public void SetEnabled(int id, bool enabled, DateTime nowUtc)
    {
        var account = FindAccount(id);
        if (enabled) account.Enable(); else account.Disable(nowUtc);
        db.Execute("UPDATE users SET is_enabled = $enabled, disabled_at = $at WHERE id = $id",
            ("$enabled", account.IsEnabled ? 1 : 0),
            ("$at", account.DisabledAt is { } at ? AuthDatabase.Stamp(at) : null), ("$id", id));
    }

    private BrilevioUser FindAccount(int id) =>
        db.Query($"SELECT {Columns} FROM users WHERE id = $id", ReadAccount, ("$id", id)).SingleOrDefault()
        ?? throw new InvalidOperationException("その利用者は見つかりません。");

    private static StoredUser ReadStored(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        UserName = r.GetString(1),
        DisplayName = r.GetString(2),
        Role = Enum.Parse<UserRole>(r.GetString(3)),
        IsEnabled = r.GetInt32(6) != 0,
        CreatedAt = AuthDatabase.ReadStamp(r.GetString(8)),
    };

    private static BrilevioUser ReadAccount(SqliteDataReader r)
    {
        var account = new BrilevioUser(r.GetInt32(0), r.GetString(1), r.GetString(2), Enum.Parse<UserRole>(r.GetString(3)),
            r.GetString(4), r.GetString(5), AuthDatabase.ReadStamp(r.GetString(8)));
        if (r.GetInt32(6) == 0) account.Disable(r.IsDBNull(7) ? DateTime.MinValue : AuthDatabase.ReadStamp(r.GetString(7)));
        return account;
    }
}

/// <summary>
/// Sign-in against the accounts in landeria.db through LoginService, under the policy saved there
/// unless one is given. Failure counts and locks live in this instance (the login window keeps one
/// for as long as it is open).
/// </summary>
public sealed class DatabaseLogin
{
    private readonly UserRepository users;
    private readonly LoginService service;

    public DatabaseLogin(AuthDatabase db, LoginPolicy? policy = null, Func<DateTime>? clock = null)
    {
        users = new UserRepository(db);
        service = new LoginService(users.LoadAccounts(), policy ?? new LoginPolicyStore(db).Read().ToLoginPolicy(), clock);
    }

    /// <summary>On Success, user is the signed-in account as stored; otherwise null.</summary>
    public LoginResponse Login(string userName, string password, out StoredUser? user)
    {
        var response = service.Login(userName.Trim(), password);
        user = response.Session is { } session ? users.FindById(session.UserId) : null;
        return response;
    }
}
