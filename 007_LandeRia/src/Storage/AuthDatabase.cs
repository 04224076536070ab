using Microsoft.Data.Sqlite;

namespace LandeRia.Storage;

/// <summary>
/// The common-login database (landeria.db) in the company's auth folder: accounts, the sessions
/// handed to apps, app permissions, granted permission codes, identity mappings and AI access
/// policies. Initialize creates the schema; every value goes in as a parameter.
/// </summary>
public sealed class AuthDatabase
{
    public const string DefaultFileName = "landeria.db";

    private const string Schema = """
        CREATE TABLE IF NOT EXISTS users(
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            user_name TEXT NOT NULL UNIQUE COLLATE NOCASE,
            display_name TEXT NOT NULL,
            role TEXT NOT NULL,
            password_hash TEXT NOT NULL,
            password_salt TEXT NOT NULL,
            is_enabled INTEGER NOT NULL,
            disabled_at TEXT,
            created_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS auth_sessions(
            handle TEXT PRIMARY KEY,
            user_id INTEGER NOT NULL,
            app_id TEXT NOT NULL,
            generation TEXT NOT NULL,
            issued_at TEXT NOT NULL,
            expires_at TEXT NOT NULL,
            revoked_at TEXT);
        CREATE TABLE IF NOT EXISTS app_permissions(
            user_id INTEGER NOT NULL,
            app_id TEXT NOT NULL,
            allowed INTEGER NOT NULL,
            PRIMARY KEY(user_id, app_id));
        CREATE TABLE IF NOT EXISTS permission_grants(
            user_id INTEGER NOT NULL,
            app_id TEXT NOT NULL,
            code TEXT NOT NULL,
            PRIMARY KEY(user_id, app_id, code));
        CREATE TABLE IF NOT EXISTS identity_mappings(
            app_id TEXT NOT NULL,
            common_user_id INTEGER NOT NULL,
            tenant_id TEXT NOT NULL,
            user_id TEXT NOT NULL,
            generation INTEGER NOT NULL,
            PRIMARY KEY(app_id, common_user_id));
        CREATE TABLE IF NOT EXISTS ai_access_policies(
            tenant_id TEXT NOT NULL,
            user_id INTEGER NOT NULL,
            app_id TEXT NOT NULL,
            capability TEXT NOT NULL,
            allowed INTEGER NOT NULL,
            expires_at TEXT,
            PRIMARY KEY(tenant_id, user_id, app_id, capability));
        CREATE TABLE IF NOT EXISTS login_policy(
            id INTEGER PRIMARY KEY CHECK(id = 1),
            require_mfa INTEGER NOT NULL,
            max_failed_attempts INTEGER NOT NULL,
            lock_minutes INTEGER NOT NULL,
            auth_version INTEGER NOT NULL,
            mfa_version INTEGER NOT NULL,
            lockout_version INTEGER NOT NULL,
            last_operation_id TEXT);
        """;

    static AuthDatabase() => SQLitePCL.Batteries_V2.Init();

    public AuthDatabase(string folder, string fileName = DefaultFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Folder = folder;
        FilePath = Path.Combine(folder, fileName);
    }

    public string Folder { get; }

    public string FilePath { get; }

    /// <summary>Creates the folder, the file and any missing table; safe to call every start.</summary>
    public void Initialize()
    {
        Directory.CreateDirectory(Folder);
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = Schema;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens a new connection. Pooling is off so that the file on the share is not held open
    /// between calls; writers from other PCs wait up to 5 seconds.
    /// </summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Pooling = false,
            DefaultTimeout = 5,
        }.ToString());
        connection.Open();
        return connection;
    }

    internal int Execute(string sql, params (string Name, object? Value)[] values)
    {
        using var connection = Open();
        using var command = Command(connection, sql, values);
        return command.ExecuteNonQuery();
    }

    internal List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] values)
    {
        using var connection = Open();
        using var command = Command(connection, sql, values);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read()) rows.Add(read(reader));
        return rows;
    }

    internal static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    internal static string Stamp(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("O");

    internal static DateTime ReadStamp(string text) =>
        DateTime.Parse(text, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
}
