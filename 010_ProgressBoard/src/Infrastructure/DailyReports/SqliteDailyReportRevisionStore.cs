using System.Data;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.DailyReports;

namespace ProgressBoard.Infrastructure.DailyReports;

/// <summary>
/// Tables are keyed by tenant id and report id, both stored as "D"-format GUID text, so every
/// lookup and join here builds its keys the same way.
/// </summary>
public sealed class SqliteDailyReportRevisionStore : IDailyReportRevisionStore
{
    /// <summary>
    /// Called once per operation; each returned connection is opened, used and disposed by the
    /// calling method.
    /// </summary>
    private readonly Func<SqliteConnection> _connections;
    public const string DeleteNotAllowedText = "日報を消せるのは、作った本人（精算の前）と管理者だけです。";
    public const string RestoreNotAllowedText = "日報を戻すのは管理者だけです。";

    /// <summary>
    /// The blank-string check sits inside the factory lambda, so it runs when a connection is first
    /// requested rather than when this constructor runs.
    /// </summary>
    public SqliteDailyReportRevisionStore(string connectionString) : this(() => new SqliteConnection(
        !string.IsNullOrWhiteSpace(connectionString)
            ? connectionString
            : throw new ArgumentException("Explicit connection string is required.", nameof(connectionString))))
    {
    }

    public SqliteDailyReportRevisionStore(Func<SqliteConnection> connectionFactory) =>
        _connections = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));

    /// <summary>
    /// Reads the committed revision state; a report that has never been committed yields an empty
    /// working set at version 0 rather than null.
    /// </summary>
    public async Task<DailyReportRevisionWorkingSet> ReadAsync(Guid tenantId, Guid dailyReportId, CancellationToken cancellationToken)
    {
        ValidateIds(tenantId, dailyReportId);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        return await ReadAsync(connection, null, tenantId, dailyReportId, cancellationToken).ConfigureAwait(false) ?? Empty(tenantId, dailyReportId);
    }

    public async Task<DailyReportRevisionStoreResult> CommitAsync(DailyReportRevisionCommit commit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(commit);
        var tenantId = commit.Receipt.TenantId;
        var reportId = commit.Receipt.DailyReportId;
        ValidateIds(tenantId, reportId);
        // Rejects a working set that belongs to another tenant or report before any connection is
        // opened, so a mismatched commit never reaches the database.
        if (commit.WorkingSet.Pointer.TenantId != tenantId || commit.WorkingSet.Pointer.DailyReportId != reportId)
            return new DailyReportRevisionStoreResult(DailyReportRevisionStoreOutcome.Conflict);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // Reading inside the transaction makes the idempotency and version checks below see the
        // same state the upsert will change; a missing row becomes the empty set at version 0, so
        // a first commit must carry PreviousCurrentVersion 0.
        var existing = await ReadAsync(connection, transaction, tenantId, reportId, cancellationToken).ConfigureAwait(false) ?? Empty(tenantId, reportId);
        // SingleOrDefault throws if the stored state somehow holds two receipts with the same
        // operation id.
        var prior = existing.Receipts.SingleOrDefault(x => x.OperationId == commit.Receipt.OperationId);
        if (prior is not null)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            // A repeated operation id with the same request hash is a replay and is reported as
            // Replayed without writing. The same id with a different hash means two different
            // requests share one key.
            return new DailyReportRevisionStoreResult(prior.RequestHash == commit.Receipt.RequestHash ? DailyReportRevisionStoreOutcome.Replayed : DailyReportRevisionStoreOutcome.Conflict);
        }
        // Optimistic concurrency: if stored version 3 is current but the caller built its change
        // from version 2, the commit is refused as a conflict and nothing is written.
        if (existing.Pointer.CurrentVersion != commit.Receipt.PreviousCurrentVersion)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new DailyReportRevisionStoreResult(DailyReportRevisionStoreOutcome.Conflict);
        }
        var json = JsonSerializer.Serialize(commit.WorkingSet);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A new report takes the INSERT branch, which the WHERE does not filter; an existing row
        // is updated only while its current_version still equals $expected. If another writer
        // moved it in between, zero rows change and the commit is reported as a conflict.
        command.CommandText = """
INSERT INTO daily_report_revision_state(tenant_id,daily_report_id,current_version,state_json)
VALUES($tenant,$report,$version,$json)
ON CONFLICT(tenant_id,daily_report_id) DO UPDATE SET
  current_version=excluded.current_version,
  state_json=excluded.state_json
WHERE daily_report_revision_state.current_version=$expected;
""";
        command.Parameters.AddWithValue("$tenant", tenantId.ToString("D"));
        command.Parameters.AddWithValue("$report", reportId.ToString("D"));
        command.Parameters.AddWithValue("$version", commit.WorkingSet.Pointer.CurrentVersion);
        command.Parameters.AddWithValue("$json", json);
        command.Parameters.AddWithValue("$expected", commit.Receipt.PreviousCurrentVersion);
        // Exactly one changed row means the insert or the guarded update took effect; any other
        // count rolls back the whole transaction.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new DailyReportRevisionStoreResult(DailyReportRevisionStoreOutcome.Conflict);
        }
        // The index row is written in the same transaction as the state, so list screens never
        // show metadata for a state that was rolled back.
        await UpsertIndexAsync(connection, transaction, commit.Snapshot, cancellationToken).ConfigureAwait(false);
        // 作成と提出を分けるため、初めて保存される版だけその日の提出日を記録する。
        await using (var submitted = connection.CreateCommand())
        {
            submitted.Transaction = transaction;
            // INSERT OR IGNORE against the primary key keeps the date of the first commit; later
            // revisions of the same report leave submitted_on unchanged.
            submitted.CommandText = "INSERT OR IGNORE INTO daily_report_submitted(tenant_id,daily_report_id,submitted_on) VALUES($tenant,$report,$on)";
            submitted.Parameters.AddWithValue("$tenant", tenantId.ToString("D"));
            submitted.Parameters.AddWithValue("$report", reportId.ToString("D"));
            // Uses the replaceable TodayText clock, so the recorded date follows whatever delegate
            // is installed at that moment.
            submitted.Parameters.AddWithValue("$on", TodayText());
            await submitted.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new DailyReportRevisionStoreResult(DailyReportRevisionStoreOutcome.Committed);
    }

    // 日報一覧の基になる索引（メタデータ。本文 state_json は読まない）
    public async Task<IReadOnlyList<DailyReportIndexRow>> ListByUserAsync(Guid tenantId, int userId, CancellationToken cancellationToken)
    {
        // Only reports that CommitAsync indexed appear here, because the query reads
        // daily_report_index and never the JSON state.
        if (tenantId == Guid.Empty || userId <= 0) throw new ArgumentException("TenantId and UserId are required.");
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Soft-deleted reports are hidden through the tombstone table. rowid DESC lists the most
        // recently first-inserted reports first; an ON CONFLICT update keeps the existing rowid,
        // so editing a report does not move it up.
        command.CommandText = """
SELECT daily_report_id,project_id,task_id,subject,category,audience,work_minutes,status,current_version
FROM daily_report_index i WHERE i.tenant_id=$tenant AND i.user_id=$user
  AND NOT EXISTS (SELECT 1 FROM daily_report_deleted d WHERE d.tenant_id=i.tenant_id AND d.daily_report_id=i.daily_report_id)
ORDER BY i.rowid DESC
""";
        command.Parameters.AddWithValue("$tenant", tenantId.ToString("D"));
        command.Parameters.AddWithValue("$user", userId);
        var rows = new List<DailyReportIndexRow>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(new DailyReportIndexRow(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), Guid.Parse(reader.GetString(2)),
                reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetInt32(6), reader.GetString(7), reader.GetInt64(8)));
        return rows;
    }

    // 部署内の全員の日報と、提出日・精算状態
    public async Task<IReadOnlyList<EmployeeDailyReportRow>> ListForTenantAsync(
        Guid tenantId, int? userId, DateOnly? from, DateOnly? to, CancellationToken cancellationToken)
    {
        if (tenantId == Guid.Empty) throw new ArgumentException("TenantId is required.");
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The LEFT JOINs keep reports that were never submitted or settled, and COALESCE turns
        // their missing values into an empty string or 0. Once a from or to date is given,
        // s.submitted_on is NULL for unsubmitted reports, so the comparison fails and those
        // reports drop out. Dates are yyyy-MM-dd text, so string comparison matches calendar
        // order. Unsubmitted reports sort after all dated ones.
        command.CommandText = """
SELECT i.daily_report_id,i.project_id,i.task_id,i.subject,i.category,i.audience,i.work_minutes,i.status,i.current_version,
       i.user_id,COALESCE(s.submitted_on,''),COALESCE(z.settled,0),COALESCE(z.settled_by,''),COALESCE(z.settled_at,'')
FROM daily_report_index i
LEFT JOIN daily_report_submitted s ON s.tenant_id=i.tenant_id AND s.daily_report_id=i.daily_report_id
LEFT JOIN daily_report_settlement z ON z.tenant_id=i.tenant_id AND z.daily_report_id=i.daily_report_id
WHERE i.tenant_id=$tenant
  AND NOT EXISTS (SELECT 1 FROM daily_report_deleted d WHERE d.tenant_id=i.tenant_id AND d.daily_report_id=i.daily_report_id)
  AND ($user IS NULL OR i.user_id=$user)
  AND ($from IS NULL OR s.submitted_on>=$from)
  AND ($to IS NULL OR s.submitted_on<=$to)
ORDER BY CASE WHEN s.submitted_on IS NULL THEN 1 ELSE 0 END, s.submitted_on, i.rowid
""";
        command.Parameters.AddWithValue("$tenant", tenantId.ToString("D"));
        // A null or non-positive userId binds NULL, which turns the user filter off and returns
        // the whole tenant.
        command.Parameters.AddWithValue("$user", userId.HasValue && userId.Value > 0 ? userId.Value : DBNull.Value);
        // Formatting with the same yyyy-MM-dd pattern that TodayText writes keeps the text
        // comparison in the query consistent.
        command.Parameters.AddWithValue("$from", from.HasValue ? from.Value.ToString("yyyy-MM-dd") : DBNull.Value);
        command.Parameters.AddWithValue("$to", to.HasValue ? to.Value.ToString("yyyy-MM-dd") : DBNull.Value);
        var rows = new List<EmployeeDailyReportRow>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(new EmployeeDailyReportRow(
                new DailyReportIndexRow(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), Guid.Parse(reader.GetString(2)),
                    reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetInt32(6), reader.GetString(7), reader.GetInt64(8)),
                reader.GetInt32(9), reader.GetString(10), reader.GetInt64(11) != 0, reader.GetString(12), reader.GetString(13)));
        return rows;
    }

    // 案件ごとの「誰かが最後に日報を出した日」。同期の読み取り専用で開く。
    public static IReadOnlyDictionary<Guid, DateOnly> LatestSubmittedByProject(string databasePath)
    {
        var result = new Dictionary<Guid, DateOnly>();
        // A blank path or a missing file returns an empty map without trying to open anything.
        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return result;
        try
        {
            // The read-only open cannot create the database or its tables, which is why the query
            // below adapts to whether the tombstone table exists.
            var builder = new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var existsCommand = connection.CreateCommand();
            existsCommand.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='daily_report_deleted'";
            // Skipping the NOT EXISTS clause when daily_report_deleted is absent stops the query
            // from failing on a database where the schema was never fully created.
            var hasDeleted = Convert.ToInt64(existsCommand.ExecuteScalar()) > 0;
            using var command = connection.CreateCommand();
            // The inner join keeps only submitted reports, and MAX over yyyy-MM-dd text picks the
            // latest date per project.
            command.CommandText = "SELECT i.project_id, MAX(s.submitted_on)\n"
                                  + "FROM daily_report_index i\n"
                                  + "JOIN daily_report_submitted s ON s.tenant_id=i.tenant_id AND s.daily_report_id=i.daily_report_id\n"
                                  + (hasDeleted
                                      ? "WHERE NOT EXISTS (SELECT 1 FROM daily_report_deleted d WHERE d.tenant_id=i.tenant_id AND d.daily_report_id=i.daily_report_id)"
                                      : "")
                                  + "\nGROUP BY i.project_id";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Rows whose project id or date does not parse are skipped instead of failing the
                // whole map.
                if (Guid.TryParse(reader.GetString(0), out var projectId)
                    && !reader.IsDBNull(1)
                    && DateOnly.TryParse(reader.GetString(1), out var d))
                    result[projectId] = d;
            }
        }
        catch (Exception)
        {
            // DBが取れない・まだ作られていない場合は空で返す（画面を止めない）
        }
        return result;
    }

    // 精算チェックの印を記録する
    public async Task SetSettledAsync(Guid tenantId, Guid dailyReportId, bool settled, string by, CancellationToken cancellationToken)
    {
        // Writes the mark without checking that the report exists or is not deleted; a repeat call
        // overwrites the previous mark, name and time.
        ValidateIds(tenantId, dailyReportId);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO daily_report_settlement(tenant_id,daily_report_id,settled,settled_by,settled_at)
VALUES($tenant,$report,$settled,$by,$at)
ON CONFLICT(tenant_id,daily_report_id) DO UPDATE SET settled=excluded.settled,settled_by=excluded.settled_by,settled_at=excluded.settled_at
""";
        command.Parameters.AddWithValue("$tenant", tenantId.ToString("D"));
        command.Parameters.AddWithValue("$report", dailyReportId.ToString("D"));
        command.Parameters.AddWithValue("$settled", settled ? 1 : 0);
        command.Parameters.AddWithValue("$by", (by ?? "").Trim());
        // Local time to the minute, stored as text.
        command.Parameters.AddWithValue("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Static and settable, so replacing it changes the submission date for every instance in the
    /// process.
    /// </summary>
    public static Func<string> TodayText { get; set; } = () => DateTime.Now.ToString("yyyy-MM-dd");

    // 削除（論理削除。物理的には消さない）。本人（精算済みなら駄目）か管理者のみ
    public async Task<(bool Ok, string Message)> DeleteAsync(Guid tenantId, Guid dailyReportId, int actorUserId, bool actorIsAdmin, string by, CancellationToken cancellationToken)
    {
        ValidateIds(tenantId, dailyReportId);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        // The permission checks and the tombstone insert share one transaction, so the settlement
        // and deleted state that are read are the ones the decision acts on.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // 削除前の作成者・精算状態・既存削除フラグを削除と同じトランザクションで読む
        int createdByUserId;
        bool settled;
        bool alreadyDeleted;
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            // One row per indexed report; a report that was never indexed, for example one whose
            // snapshot lacked project, task or user, is reported as not found.
            read.CommandText = """
SELECT i.user_id,
       EXISTS(SELECT 1 FROM daily_report_submitted s WHERE s.tenant_id=i.tenant_id AND s.daily_report_id=i.daily_report_id),
       COALESCE((SELECT z.settled FROM daily_report_settlement z WHERE z.tenant_id=i.tenant_id AND z.daily_report_id=i.daily_report_id),0),
       EXISTS(SELECT 1 FROM daily_report_deleted d WHERE d.tenant_id=i.tenant_id AND d.daily_report_id=i.daily_report_id)
FROM daily_report_index i WHERE i.tenant_id=$tenant AND i.daily_report_id=$report
""";
            read.Parameters.AddWithValue("$tenant", tenantId.ToString("D"));
            read.Parameters.AddWithValue("$report", dailyReportId.ToString("D"));
            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Returning here disposes the transaction without committing it, so nothing is
            // written.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                return (false, "その日報が見つかりません。一覧を開き直してください。");
            createdByUserId = reader.GetInt32(0);
            _ = reader.GetInt64(1);
            settled = reader.GetInt64(2) != 0;
            alreadyDeleted = reader.GetInt64(3) != 0;
        }

        if (alreadyDeleted) return (false, "その日報はもう削除されています。");
        // Admins may always delete; anyone else must be the positive user id that created the
        // report, and the report must not be settled. Example: actor 7 on a report created by 7
        // and settled is refused and gets the extra hint to ask an admin; actor 8 on the same
        // report gets only the base text.
        if (!(actorIsAdmin || (actorUserId > 0 && actorUserId == createdByUserId && !settled)))
            return (false, DeleteNotAllowedText + (actorUserId == createdByUserId && settled
                ? "（精算済みの日報は管理者に頼んでください）"
                : ""));

        var at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The tombstone and the log entry go in one command inside the transaction, so both are
        // written or neither is; the tombstone's primary key would also refuse a second deletion.
        command.CommandText = "INSERT INTO daily_report_deleted(tenant_id,daily_report_id,deleted_at,deleted_by) VALUES($tenant,$report,$at,$by);\n"
                              + "INSERT INTO daily_report_delete_log(tenant_id,daily_report_id,action,by_name,at) VALUES($tenant,$report,'削除',$by,$at);";
        command.Parameters.AddWithValue("$tenant", tenantId.ToString("D"));
        command.Parameters.AddWithValue("$report", dailyReportId.ToString("D"));
        command.Parameters.AddWithValue("$at", at);
        command.Parameters.AddWithValue("$by", (by ?? "").Trim());
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return (true, "日報を削除しました（消してはいません。管理者が戻せます）。");
    }

    // 管理者だけが戻せる（削除ログに記録を残す）
    public async Task<(bool Ok, string Message)> RestoreAsync(Guid tenantId, Guid dailyReportId, bool actorIsAdmin, string by, CancellationToken cancellationToken)
    {
        ValidateIds(tenantId, dailyReportId);
        // The admin check comes before any connection is opened.
        if (!actorIsAdmin) return (false, RestoreNotAllowedText);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // changes() in the second statement counts the rows removed by the DELETE, so a log entry
        // is written only when a tombstone was actually removed.
        command.CommandText = "DELETE FROM daily_report_deleted WHERE tenant_id=$tenant AND daily_report_id=$report;\n"
                              + "INSERT INTO daily_report_delete_log(tenant_id,daily_report_id,action,by_name,at) SELECT $tenant,$report,'戻す',$by,$at WHERE changes()>0;";
        command.Parameters.AddWithValue("$tenant", tenantId.ToString("D"));
        command.Parameters.AddWithValue("$report", dailyReportId.ToString("D"));
        command.Parameters.AddWithValue("$by", (by ?? "").Trim());
        command.Parameters.AddWithValue("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        var affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // affected covers both statements: 0 means no tombstone existed, and a successful restore
        // counts the deleted row plus the log row.
        return affected > 0 ? (true, "日報を戻しました。") : (false, "その日報は削除されていません。");
    }

    public async Task<IReadOnlyList<DeletedDailyReportRow>> ListDeletedAsync(Guid tenantId, CancellationToken cancellationToken)
    {
        if (tenantId == Guid.Empty) throw new ArgumentException("TenantId is required.");
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The inner join drops tombstones whose report has no index row. deleted_at is yyyy-MM-dd
        // HH:mm:ss text, so the descending sort puts the newest deletion first.
        command.CommandText = """
SELECT i.daily_report_id,i.project_id,i.task_id,i.user_id,i.subject,d.deleted_at,d.deleted_by
FROM daily_report_deleted d JOIN daily_report_index i ON i.tenant_id=d.tenant_id AND i.daily_report_id=d.daily_report_id
WHERE d.tenant_id=$tenant ORDER BY d.deleted_at DESC
""";
        command.Parameters.AddWithValue("$tenant", tenantId.ToString("D"));
        var rows = new List<DeletedDailyReportRow>();
        await using var r = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await r.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(new DeletedDailyReportRow(Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), Guid.Parse(r.GetString(2)),
                r.GetInt32(3), r.GetString(4), r.GetString(5), r.GetString(6)));
        return rows;
    }

    /// <summary>
    /// One row of the deleted-reports list; DeletedAt and DeletedBy are the raw text stored at
    /// deletion.
    /// </summary>
    public sealed record DeletedDailyReportRow(Guid DailyReportId, Guid ProjectId, Guid TaskId, int UserId, string Subject, string DeletedAt, string DeletedBy);

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // A factory that returns null fails here with a clear message instead of a null reference
        // later.
        var connection = _connections() ?? throw new InvalidOperationException("Connection factory returned null.");
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var pragma = connection.CreateCommand();
        // foreign_keys is a per-connection setting, so it is applied on every open; busy_timeout
        // makes a locked database wait up to 5000 ms before failing.
        pragma.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Runs before every operation; each statement uses IF NOT EXISTS, so repeated runs change
    /// nothing once the tables exist.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS daily_report_revision_state(
  tenant_id TEXT NOT NULL,
  daily_report_id TEXT NOT NULL,
  current_version INTEGER NOT NULL CHECK(current_version >= 0),
  state_json TEXT NOT NULL,
  PRIMARY KEY(tenant_id,daily_report_id)
);
CREATE TABLE IF NOT EXISTS daily_report_index(
  tenant_id TEXT NOT NULL,
  daily_report_id TEXT NOT NULL,
  project_id TEXT NOT NULL,
  task_id TEXT NOT NULL,
  user_id INTEGER NOT NULL,
  subject TEXT NOT NULL,
  category TEXT NOT NULL,
  audience TEXT NOT NULL,
  work_minutes INTEGER NOT NULL,
  status TEXT NOT NULL,
  current_version INTEGER NOT NULL,
  PRIMARY KEY(tenant_id,daily_report_id)
);
CREATE INDEX IF NOT EXISTS ix_daily_report_index_user ON daily_report_index(tenant_id,user_id);
CREATE TABLE IF NOT EXISTS daily_report_submitted(
  tenant_id TEXT NOT NULL,
  daily_report_id TEXT NOT NULL,
  submitted_on TEXT NOT NULL,
  PRIMARY KEY(tenant_id,daily_report_id)
);
CREATE TABLE IF NOT EXISTS daily_report_settlement(
  tenant_id TEXT NOT NULL,
  daily_report_id TEXT NOT NULL,
  settled INTEGER NOT NULL,
  settled_by TEXT NOT NULL,
  settled_at TEXT NOT NULL,
  PRIMARY KEY(tenant_id,daily_report_id)
);
CREATE TABLE IF NOT EXISTS daily_report_deleted(
  tenant_id TEXT NOT NULL,
  daily_report_id TEXT NOT NULL,
  deleted_at TEXT NOT NULL,
  deleted_by TEXT NOT NULL,
  PRIMARY KEY(tenant_id,daily_report_id)
);
CREATE TABLE IF NOT EXISTS daily_report_delete_log(
  tenant_id TEXT NOT NULL,
  daily_report_id TEXT NOT NULL,
  action TEXT NOT NULL,
  by_name TEXT NOT NULL,
  at TEXT NOT NULL
);
""";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A snapshot with an empty project or task id, or a non-positive user id, is not indexed, so
    /// that report stays out of every list and cannot be deleted through DeleteAsync.
    /// </summary>
    private static async Task UpsertIndexAsync(SqliteConnection connection, SqliteTransaction transaction, DailyReportRevisionSnapshot snapshot, CancellationToken cancellationToken)
    {
        if (snapshot.ProjectId == Guid.Empty || snapshot.TaskId == Guid.Empty || snapshot.UserId <= 0) return;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Overwrites every metadata column on conflict, so the index always mirrors the latest
        // committed snapshot.
        command.CommandText = """
INSERT INTO daily_report_index(tenant_id,daily_report_id,project_id,task_id,user_id,subject,category,audience,work_minutes,status,current_version)
VALUES($tenant,$report,$project,$task,$user,$subject,$category,$audience,$minutes,$status,$version)
ON CONFLICT(tenant_id,daily_report_id) DO UPDATE SET project_id=excluded.project_id,task_id=excluded.task_id,
  user_id=excluded.user_id,subject=excluded.subject,category=excluded.category,audience=excluded.audience,
  work_minutes=excluded.work_minutes,status=excluded.status,current_version=excluded.current_version;
""";
        command.Parameters.AddWithValue("$tenant", snapshot.TenantId.ToString("D"));
        command.Parameters.AddWithValue("$report", snapshot.DailyReportId.ToString("D"));
        command.Parameters.AddWithValue("$project", snapshot.ProjectId.ToString("D"));
        command.Parameters.AddWithValue("$task", snapshot.TaskId.ToString("D"));
        command.Parameters.AddWithValue("$user", snapshot.UserId);
        command.Parameters.AddWithValue("$subject", snapshot.Subject);
        command.Parameters.AddWithValue("$category", snapshot.Category);
        command.Parameters.AddWithValue("$audience", snapshot.Audience);
        command.Parameters.AddWithValue("$minutes", snapshot.WorkMinutes);
        command.Parameters.AddWithValue("$status", snapshot.Status);
        command.Parameters.AddWithValue("$version", snapshot.ReportVersion);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the public read and by CommitAsync; a null transaction means the read runs outside
    /// any transaction.
    /// </summary>
    private static async Task<DailyReportRevisionWorkingSet?> ReadAsync(SqliteConnection connection, SqliteTransaction? transaction, Guid tenantId, Guid reportId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT state_json FROM daily_report_revision_state WHERE tenant_id=$tenant AND daily_report_id=$report";
        command.Parameters.AddWithValue("$tenant", tenantId.ToString("D"));
        command.Parameters.AddWithValue("$report", reportId.ToString("D"));
        // ExecuteScalarAsync yields null when no row matches, and that is the only case treated as
        // a missing report.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string json) return null;
        // A stored row that deserializes to null is treated as corrupt rather than as missing.
        var state = JsonSerializer.Deserialize<DailyReportRevisionWorkingSet>(json) ?? throw new InvalidDataException("Daily report revision state is invalid.");
        // Guards against JSON stored under one key but describing a different tenant or report.
        if (state.Pointer.TenantId != tenantId || state.Pointer.DailyReportId != reportId) throw new InvalidDataException("Daily report revision scope mismatch.");
        return state;
    }

    /// <summary>
    /// The starting point for a report with no stored state: pointer at version 0 and empty
    /// snapshot, receipt and projection lists.
    /// </summary>
    private static DailyReportRevisionWorkingSet Empty(Guid tenantId, Guid reportId) => new(
        new DailyReportRevisionCurrentPointer(tenantId, reportId, 0, string.Empty),
        Array.Empty<DailyReportRevisionSnapshot>(),
        Array.Empty<DailyReportRevisionReceipt>(),
        Array.Empty<DailyReportProjectionRecord>());

    /// <summary>
    /// Guid.Empty is rejected for either id; callers that check ids themselves do so because they
    /// take different arguments.
    /// </summary>
    private static void ValidateIds(Guid tenantId, Guid reportId)
    {
        if (tenantId == Guid.Empty) throw new ArgumentException("TenantId is required.", nameof(tenantId));
        if (reportId == Guid.Empty) throw new ArgumentException("DailyReportId is required.", nameof(reportId));
    }
}
