/*
 * Keeps expense claims in SQLite, one row per tenant and expense id, with optimistic versions and
 * an operation log that makes repeated saves idempotent. Every public call gets a new connection
 * from the factory, sets a busy timeout and runs the schema step before reading or writing. A save
 * runs in one transaction in this order: check the operation log, compare the expected version, do
 * a version-guarded upsert, record the operation, then commit.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.DailyReports;
namespace ProgressBoard.Infrastructure.DailyReports;
public sealed class SqliteExpenseClaimStore : IExpenseClaimStore
{ readonly Func<SqliteConnection> _connections;
 /// <summary>
 /// Each call builds a new connection from the string, which the calling method disposes.
 /// </summary>
 public SqliteExpenseClaimStore(string connectionString):this(()=>new SqliteConnection(connectionString)){}
 /// <summary>
 /// The factory must not be null, and this store disposes every connection it returns.
 /// </summary>
 public SqliteExpenseClaimStore(Func<SqliteConnection> connectionFactory){_connections=connectionFactory??throw new ArgumentNullException(nameof(connectionFactory));}
 public async Task<ExpenseClaimSnapshot?> ReadAsync(Guid tenantId,Guid expenseId,CancellationToken cancellationToken)
 {using var c=await OpenAsync(cancellationToken);await SchemaAsync(c,cancellationToken);return await ReadAsync(c,null,tenantId,expenseId,cancellationToken);}
 /// <summary>
 /// Lists only that user's claims within the tenant.
 /// </summary>
 public Task<IReadOnlyList<ExpenseClaimSnapshot>> ListByUserAsync(Guid tenantId,int userId,CancellationToken cancellationToken)=>ListAsync(tenantId,userId,cancellationToken);
 /// <summary>
 /// Lists every claim in the tenant, with no user filter.
 /// </summary>
 public Task<IReadOnlyList<ExpenseClaimSnapshot>> ListForAccountingAsync(Guid tenantId,CancellationToken cancellationToken)=>ListAsync(tenantId,null,cancellationToken);
 /// <summary>
 /// Rejects an empty tenant and a user id of zero or below. The user clause and its parameter are
 /// added only when a user id is given. Rows are sorted by timestamp text, newest first, which
 /// follows time order because the timestamps are written here in round-trip format at UTC.
 /// </summary>
 async Task<IReadOnlyList<ExpenseClaimSnapshot>> ListAsync(Guid tenantId,int? userId,CancellationToken ct)
 {if(tenantId==Guid.Empty||(userId!=null&&userId<=0))throw new ArgumentException("Valid scope is required.");using var c=await OpenAsync(ct);await SchemaAsync(c,ct);using var q=c.CreateCommand();q.CommandText="SELECT tenant_id,expense_id,daily_report_id,project_id,task_id,user_id,version,payment_method,amount,purpose,status,payload_hash,created_at_utc,updated_at_utc FROM expense_claims WHERE tenant_id=$t"+(userId==null?"":" AND user_id=$u")+" ORDER BY updated_at_utc DESC";q.Parameters.AddWithValue("$t",tenantId.ToString("D"));if(userId!=null)q.Parameters.AddWithValue("$u",userId.Value);var rows=new List<ExpenseClaimSnapshot>();await using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(Map(r));return rows;}
 /// <summary>
 /// The busy timeout of 5000 ms makes SQLite wait up to five seconds for a lock held by another
 /// connection instead of failing at once.
 /// </summary>
 async Task<SqliteConnection> OpenAsync(CancellationToken ct){var c=_connections()??throw new InvalidOperationException("Connection factory returned null.");await c.OpenAsync(ct);using var p=c.CreateCommand();p.CommandText="PRAGMA busy_timeout=5000;";await p.ExecuteNonQueryAsync(ct);return c;}
 /// <summary>
 /// Runs on every call and can repeat without harm. Older tables without the timestamp columns get
 /// them added with an empty default. Empty timestamps are then filled with the current time, so
 /// Map never has to parse an empty string.
 /// </summary>
 static async Task SchemaAsync(SqliteConnection c,CancellationToken ct){using var q=c.CreateCommand();q.CommandText="CREATE TABLE IF NOT EXISTS expense_claims(tenant_id TEXT NOT NULL,expense_id TEXT NOT NULL,daily_report_id TEXT NOT NULL,project_id TEXT NOT NULL,task_id TEXT NOT NULL,user_id INTEGER NOT NULL,version INTEGER NOT NULL,payment_method TEXT NOT NULL,amount TEXT NOT NULL,purpose TEXT NOT NULL,status TEXT NOT NULL,payload_hash TEXT NOT NULL,created_at_utc TEXT NOT NULL,updated_at_utc TEXT NOT NULL,PRIMARY KEY(tenant_id,expense_id));\r\nCREATE INDEX IF NOT EXISTS ix_expense_claims_user ON expense_claims(tenant_id,user_id);\r\nCREATE TABLE IF NOT EXISTS expense_operations(tenant_id TEXT NOT NULL,operation_id TEXT NOT NULL,expense_id TEXT NOT NULL,payload_hash TEXT NOT NULL,result_version INTEGER NOT NULL,PRIMARY KEY(tenant_id,operation_id));";await q.ExecuteNonQueryAsync(ct);await AddColumnAsync(c,"created_at_utc",ct);await AddColumnAsync(c,"updated_at_utc",ct);using var normalize=c.CreateCommand();normalize.CommandText="UPDATE expense_claims SET created_at_utc=CASE WHEN created_at_utc='' THEN $now ELSE created_at_utc END, updated_at_utc=CASE WHEN updated_at_utc='' THEN $now ELSE updated_at_utc END";normalize.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));await normalize.ExecuteNonQueryAsync(ct);}
 /// <summary>
 /// A SQLite error 1 whose message says the column is a duplicate means the column already exists,
 /// so it is ignored. Any other failure propagates.
 /// </summary>
 static async Task AddColumnAsync(SqliteConnection c,string name,CancellationToken ct){try{using var q=c.CreateCommand();q.CommandText="ALTER TABLE expense_claims ADD COLUMN "+name+" TEXT NOT NULL DEFAULT ''";await q.ExecuteNonQueryAsync(ct);}catch(SqliteException ex) when(ex.SqliteErrorCode==1&&ex.Message.Contains("duplicate column name",StringComparison.OrdinalIgnoreCase)){}}
 /// <summary>
 /// Passing the save's transaction makes the read part of it; standalone reads pass null. At most
 /// one row can match because tenant and expense form the primary key.
 /// </summary>
 static async Task<ExpenseClaimSnapshot?> ReadAsync(SqliteConnection c,SqliteTransaction? tx,Guid tenant,Guid expense,CancellationToken ct){using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT tenant_id,expense_id,daily_report_id,project_id,task_id,user_id,version,payment_method,amount,purpose,status,payload_hash,created_at_utc,updated_at_utc FROM expense_claims WHERE tenant_id=$t AND expense_id=$e";q.Parameters.AddWithValue("$t",tenant.ToString("D"));q.Parameters.AddWithValue("$e",expense.ToString("D"));await using var r=await q.ExecuteReaderAsync(ct);return await r.ReadAsync(ct)?Map(r):null;}
 /// <summary>
 /// Ordinals must match the column order of both SELECT lists. Amount is stored as invariant text
 /// and status by enum name, so an unknown status name throws here.
 /// </summary>
 static ExpenseClaimSnapshot Map(SqliteDataReader r)=>new(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),Guid.Parse(r.GetString(2)),Guid.Parse(r.GetString(3)),Guid.Parse(r.GetString(4)),r.GetInt32(5),r.GetInt64(6),r.GetString(7),decimal.Parse(r.GetString(8),CultureInfo.InvariantCulture),r.GetString(9),Enum.Parse<ExpenseClaimStatus>(r.GetString(10)),r.GetString(11),DateTimeOffset.Parse(r.GetString(12),CultureInfo.InvariantCulture),DateTimeOffset.Parse(r.GetString(13),CultureInfo.InvariantCulture));
 /// <summary>
 /// Binds the parameter names the upsert uses. Amount uses invariant culture and timestamps use the
 /// round-trip "O" format, matching what Map parses.
 /// </summary>
 static void Bind(SqliteCommand q,ExpenseClaimSnapshot s){q.Parameters.AddWithValue("$t",s.TenantId.ToString("D"));q.Parameters.AddWithValue("$e",s.ExpenseId.ToString("D"));q.Parameters.AddWithValue("$d",s.DailyReportId.ToString("D"));q.Parameters.AddWithValue("$p",s.ProjectId.ToString("D"));q.Parameters.AddWithValue("$task",s.TaskId.ToString("D"));q.Parameters.AddWithValue("$u",s.UserId);q.Parameters.AddWithValue("$v",s.Version);q.Parameters.AddWithValue("$method",s.PaymentMethod);q.Parameters.AddWithValue("$amount",s.Amount.ToString(CultureInfo.InvariantCulture));q.Parameters.AddWithValue("$purpose",s.Purpose);q.Parameters.AddWithValue("$status",s.Status.ToString());q.Parameters.AddWithValue("$hash",s.PayloadHash);q.Parameters.AddWithValue("$created",s.CreatedAtUtc.ToString("O"));q.Parameters.AddWithValue("$updated",s.UpdatedAtUtc.ToString("O"));}
 /// <summary>
 /// ExpectedVersion 0 means the claim is new. Amount must be above 0 and at most 1,000,000,000.
 /// Purpose length is checked before trimming.
 /// </summary>
 static bool Valid(ExpenseClaimSaveRequest r)=>r!=null&&r.TenantId!=Guid.Empty&&r.ExpenseId!=Guid.Empty&&r.DailyReportId!=Guid.Empty&&r.ProjectId!=Guid.Empty&&r.TaskId!=Guid.Empty&&r.UserId>0&&r.ExpectedVersion>=0&&r.OperationId!=Guid.Empty&&!string.IsNullOrWhiteSpace(r.PaymentMethod)&&r.Amount>0m&&r.Amount<=1000000000m&&!string.IsNullOrWhiteSpace(r.Purpose)&&r.Purpose.Length<=500;
 /// <summary>
 /// Hashes the whole request as JSON, including OperationId and ExpectedVersion, using the
 /// untrimmed values. Only a byte-identical retry of a request gets the same hash.
 /// </summary>
 static string Hash(ExpenseClaimSaveRequest r)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r))));
 public async Task<ExpenseClaimSaveResult> SaveAsync(ExpenseClaimSaveRequest request,CancellationToken cancellationToken)
 {if(!Valid(request))return new ExpenseClaimSaveResult(ExpenseClaimSaveOutcome.ValidationFailed,null);var hash=Hash(request);using var c=await OpenAsync(cancellationToken);await SchemaAsync(c,cancellationToken);await using var tx=c.BeginTransaction();
  // A known operation id with the same hash returns Replayed with the claim as currently stored. A
  // different hash returns Conflict. Nothing has been written, so the transaction is rolled back.
  using var op=c.CreateCommand();op.Transaction=tx;op.CommandText="SELECT payload_hash FROM expense_operations WHERE tenant_id=$t AND operation_id=$o";op.Parameters.AddWithValue("$t",request.TenantId.ToString("D"));op.Parameters.AddWithValue("$o",request.OperationId.ToString("D"));var existing=await op.ExecuteScalarAsync(cancellationToken)as string;if(existing!=null){var prior=await ReadAsync(c,tx,request.TenantId,request.ExpenseId,cancellationToken);await tx.RollbackAsync(cancellationToken);return new ExpenseClaimSaveResult(existing==hash?ExpenseClaimSaveOutcome.Replayed:ExpenseClaimSaveOutcome.Conflict,existing==hash?prior:null);}
  // A missing row counts as version 0. For example, expected 0 for a new claim passes, while
  // expected 2 against a stored 3 is a Conflict.
  var current=await ReadAsync(c,tx,request.TenantId,request.ExpenseId,cancellationToken);if((current?.Version??0)!=request.ExpectedVersion){await tx.RollbackAsync(cancellationToken);return new ExpenseClaimSaveResult(ExpenseClaimSaveOutcome.Conflict,null);}
  // The new version is expected + 1. CreatedAtUtc is kept from the existing row and set to now
  // only on the first insert.
  var now=DateTimeOffset.UtcNow;var next=new ExpenseClaimSnapshot(request.TenantId,request.ExpenseId,request.DailyReportId,request.ProjectId,request.TaskId,request.UserId,request.ExpectedVersion+1,request.PaymentMethod.Trim(),request.Amount,request.Purpose.Trim(),request.Status,hash,current?.CreatedAtUtc??now,now);
  // On conflict only the mutable fields change, so report, project, task, user and creation time
  // stay as first inserted. The WHERE guard makes the update touch 0 rows if the stored version no
  // longer equals the expected one, which is returned as Conflict.
  using var upsert=c.CreateCommand();upsert.Transaction=tx;upsert.CommandText="INSERT INTO expense_claims(tenant_id,expense_id,daily_report_id,project_id,task_id,user_id,version,payment_method,amount,purpose,status,payload_hash,created_at_utc,updated_at_utc)\r\nVALUES($t,$e,$d,$p,$task,$u,$v,$method,$amount,$purpose,$status,$hash,$created,$updated)\r\nON CONFLICT(tenant_id,expense_id) DO UPDATE SET version=excluded.version,payment_method=excluded.payment_method,\r\n  amount=excluded.amount,purpose=excluded.purpose,status=excluded.status,payload_hash=excluded.payload_hash,updated_at_utc=excluded.updated_at_utc\r\nWHERE expense_claims.version=$expected;";Bind(upsert,next);upsert.Parameters.AddWithValue("$expected",request.ExpectedVersion);if(await upsert.ExecuteNonQueryAsync(cancellationToken)!=1){await tx.RollbackAsync(cancellationToken);return new ExpenseClaimSaveResult(ExpenseClaimSaveOutcome.Conflict,null);}
  // Records the operation so that a retry with the same OperationId is treated as a replay. A
  // duplicate key here throws, and the uncommitted transaction is disposed without applying the
  // upsert.
  using var log=c.CreateCommand();log.Transaction=tx;log.CommandText="INSERT INTO expense_operations(tenant_id,operation_id,expense_id,payload_hash,result_version) VALUES($t,$o,$e,$h,$v)";log.Parameters.AddWithValue("$t",request.TenantId.ToString("D"));log.Parameters.AddWithValue("$o",request.OperationId.ToString("D"));log.Parameters.AddWithValue("$e",request.ExpenseId.ToString("D"));log.Parameters.AddWithValue("$h",hash);log.Parameters.AddWithValue("$v",next.Version);await log.ExecuteNonQueryAsync(cancellationToken);
  // Commits the claim and its operation record together.
  await tx.CommitAsync(cancellationToken);return new ExpenseClaimSaveResult(ExpenseClaimSaveOutcome.Committed,next);}
}
