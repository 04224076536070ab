/*
 * Copies, deletes and restores a project's rows in the daily-report SQLite ledger, using
 * daily-reports.json inside a room folder as the copy. Every table with a project_id column
 * counts, and rows match the project id in either its D or its N Guid form. Purge refuses to run
 * unless Backup has written the copy. Restore and PutBackAll insert the copy back, and PurgeAll
 * deletes the rows again. The ledger path comes from the DailyReportDatabase delegate; when that
 * path is unset, blank or missing, there is nothing to copy or delete.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ProgressBoard;

/// <summary>
/// プロジェクトの記録（日報の台帳の、そのプロジェクトの行）を、消した物の部屋へ写す・消す・戻す。
/// 台帳の表のうち project_id の列を持つ物を、そのプロジェクトの記録として扱う。
/// </summary>
public static class ProjectRecords
{
    public const string DailyReportName = "日報";

    /// <summary>日報の台帳の場所（無い時は、写す記録も無い）。</summary>
    public static Func<string?>? DailyReportDatabase { get; set; }

    /// <summary>一部の記録だけを消した・戻した時。Names は元へ戻せなかった記録。</summary>
    public sealed class PartialException(IReadOnlyList<string> names, Exception inner)
        : IOException("記録の一部を扱えませんでした。", inner)
    {
        public IReadOnlyList<string> Names { get; } = names;
    }

    /// <summary>
    /// Shape of the JSON copy: the project id, plus each table's rows as maps from column name to
    /// JSON value.
    /// </summary>
    private sealed record Backup1(Guid ProjectId, Dictionary<string, List<Dictionary<string, JsonElement>>> Tables);

    private static string? Database()
    {
        var path = DailyReportDatabase?.Invoke();
        return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : path;
    }

    /// <summary>ProjectDeletion.DailyReportFile と同じ名前。</summary>
    private static string BackupPath(string room) => Path.Combine(room, "daily-reports.json");

    private static SqliteConnection Open(string path)
    {
        // ReadWrite mode opens only an existing file and does not create one; pooling is off, so
        // disposing the connection releases the file.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        c.Open();
        return c;
    }

    private static List<string> ProjectTables(SqliteConnection c)
    {
        var tables = new List<string>();
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
            using var r = cmd.ExecuteReader();
            while (r.Read()) tables.Add(r.GetString(0));
        }
        return tables.Where(t =>
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM pragma_table_info($t) WHERE name='project_id'";
            cmd.Parameters.AddWithValue("$t", t);
            return cmd.ExecuteScalar() != null;
        }).ToList();
    }

    /// <summary>
    /// Identifiers cannot be bound as parameters, so names are wrapped in double quotes with inner
    /// quotes doubled; for example, a"b becomes "a""b".
    /// </summary>
    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>お願い中の依頼（片付いていない・止めていない、頼んだ人のあるタスク）の件数。</summary>
    public static int OpenRequests(ProjectData project)
        => (project.Tasks ?? new List<TaskData>()).Count(t => !t.IsDone && !TaskLimit.IsParked(t) && !string.IsNullOrWhiteSpace(t.RequestedBy));

    /// <summary>消す前に、そのプロジェクトの記録の写しを部屋へ置く（台帳が無くても、空の写しを置く）。</summary>
    public static void Backup(string room, ProjectData project)
    {
        var tables = new Dictionary<string, List<Dictionary<string, JsonElement>>>();
        if (Database() is { } db)
        {
            using var c = Open(db);
            foreach (var t in ProjectTables(c))
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = $"SELECT * FROM {Quote(t)} WHERE project_id=$id OR project_id=$n";
                cmd.Parameters.AddWithValue("$id", project.ProjectId.ToString("D"));
                cmd.Parameters.AddWithValue("$n", project.ProjectId.ToString("N"));
                using var r = cmd.ExecuteReader();
                var rows = new List<Dictionary<string, JsonElement>>();
                while (r.Read())
                {
                    var row = new Dictionary<string, JsonElement>();
                    for (var i = 0; i < r.FieldCount; i++)
                        row[r.GetName(i)] = JsonSerializer.SerializeToElement(r.IsDBNull(i) ? null : r.GetValue(i));
                    rows.Add(row);
                }
                tables[t] = rows;
            }
        }
        // The copy is written even without a ledger, holding an empty table map, so that Purge
        // finds a file later.
        File.WriteAllText(BackupPath(room), JsonSerializer.Serialize(new Backup1(project.ProjectId, tables)));
    }

    /// <summary>写しが部屋に置いてあることを確かめてから、そのプロジェクトの記録を台帳から消す。</summary>
    public static void Purge(string room, Guid projectId)
    {
        if (!File.Exists(BackupPath(room))) throw new IOException("記録の写しがありません。");
        try { Remove(projectId); }
        catch (Exception ex) when (ex is SqliteException or IOException) { throw new PartialException([DailyReportName], ex); }
    }

    private static void Remove(Guid projectId)
    {
        if (Database() is not { } db) return;
        using var c = Open(db);
        // All the deletes share one transaction, so a failure in any table leaves every table
        // uncommitted.
        using var tx = c.BeginTransaction();
        foreach (var t in ProjectTables(c))
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = $"DELETE FROM {Quote(t)} WHERE project_id=$id OR project_id=$n";
            cmd.Parameters.AddWithValue("$id", projectId.ToString("D"));
            cmd.Parameters.AddWithValue("$n", projectId.ToString("N"));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>部屋の写しから、記録を台帳へ戻す（同じ行は重ねない）。</summary>
    public static void Restore(string room, Guid projectId)
    {
        var backup = JsonSerializer.Deserialize<Backup1>(File.ReadAllText(BackupPath(room)))
            ?? throw new InvalidDataException("記録の写しを読めませんでした。");
        if (backup.ProjectId != projectId) throw new InvalidDataException("記録の写しが別のプロジェクトの物です。");
        // A copy with no rows returns before the ledger is looked up, so restoring an empty copy
        // succeeds even when there is no ledger.
        if (backup.Tables.All(t => t.Value.Count == 0)) return;
        var db = Database() ?? throw new IOException("日報の台帳が見つかりません。");
        try
        {
            using var c = Open(db);
            using var tx = c.BeginTransaction();
            foreach (var (table, rows) in backup.Tables)
                foreach (var row in rows)
                {
                    using var cmd = c.CreateCommand();
                    // Columns come from the copied row, and the values are bound as $p0, $p1 and
                    // so on in the same key order; OR IGNORE skips rows that conflict with an
                    // existing key, so rows already present are not duplicated.
                    cmd.CommandText = $"INSERT OR IGNORE INTO {Quote(table)} ({string.Join(",", row.Keys.Select(Quote))}) VALUES ({string.Join(",", row.Keys.Select((_, i) => "$p" + i))})";
                    var i = 0;
                    foreach (var value in row.Values) cmd.Parameters.AddWithValue("$p" + i++, Value(value));
                    cmd.ExecuteNonQuery();
                }
            tx.Commit();
        }
        catch (SqliteException ex) { throw new PartialException([DailyReportName], ex); }
    }

    /// <summary>
    /// Integral numbers become long and other numbers double, booleans become 1 and 0, strings stay
    /// as they are, and objects or arrays become their raw JSON text.
    /// </summary>
    private static object Value(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => DBNull.Value,
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        JsonValueKind.String => e.GetString()!,
        _ => e.GetRawText(),
    };

    /// <summary>部屋の写しのとおりに、記録を元へ戻す。戻せなかった記録の名前を返す。</summary>
    public static IReadOnlyList<string> PutBackAll(string room)
    {
        try
        {
            // When there is no copy, nothing needs putting back and the call counts as success; a
            // null copy or any listed failure reports the daily report as not restored.
            if (!File.Exists(BackupPath(room))) return Array.Empty<string>();
            var backup = JsonSerializer.Deserialize<Backup1>(File.ReadAllText(BackupPath(room)));
            if (backup == null) return [DailyReportName];
            Restore(room, backup.ProjectId);
            return Array.Empty<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or SqliteException) { return [DailyReportName]; }
    }

    /// <summary>戻した記録を、もう一度台帳から消す。消せなかった記録の名前を返す。</summary>
    public static IReadOnlyList<string> PurgeAll(Guid projectId, string room)
    {
        // Unlike Purge, this does not require a copy, and it reports failure as a list instead of
        // throwing.
        try { Remove(projectId); return Array.Empty<string>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException) { return [DailyReportName]; }
    }

    /// <summary>部屋に無い記録の写し（記録の形が 2 以上の部屋だけ、写しを求める）。</summary>
    public static IReadOnlyList<string> MissingBackups(string room, bool required)
        => required && !File.Exists(BackupPath(room)) ? [DailyReportName] : Array.Empty<string>();
}
