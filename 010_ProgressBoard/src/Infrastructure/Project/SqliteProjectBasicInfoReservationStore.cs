/*
 * Hands out a project id and a basic-info id once per tenant and operation id, and stores them in
 * SQLite so a retried create gets the same ids back. ReserveAsync looks the operation up inside a
 * serializable transaction. It returns any stored reservation marked Replayed or Conflict, or else
 * inserts fresh Guids and reports Committed. CompleteAsync must follow with the same key and the
 * reserved ids to record the store outcome and aggregate fingerprint. Read then rebuilds that
 * completion for later replays.
 */
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Project; using ProgressBoard.Core.Identity; using ProgressBoard.Domain.Common;
namespace ProgressBoard.Infrastructure.Project;
public sealed class SqliteProjectBasicInfoReservationStore : IProjectBasicInfoReservationStore
{
 private readonly Func<SqliteConnection> factory;private readonly Func<DateTimeOffset> utcNow;
 public SqliteProjectBasicInfoReservationStore(Func<SqliteConnection> connectionFactory,Func<DateTimeOffset>? clock=null){factory=connectionFactory??throw new ArgumentNullException(nameof(connectionFactory));utcNow=clock??(()=>DateTimeOffset.UtcNow);}
 public async Task<ProjectBasicInfoReservation> ReserveAsync(ProjectBasicInfoReservationKey key,CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();await using var c=factory();await SqliteConnectionOpen.EnsureOpenAsync(c,ct);SqliteProjectAuthoritySchema.Ensure(c);
  // Starting the transaction immediately makes the lookup and the insert one step, so two
  // concurrent first calls for one operation cannot both see no row.
  await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable,deferred:false);
  // A reservation for this tenant and operation already exists, so no new identifiers are issued.
  // The same actor, command and intent fingerprint replays the stored ids; anything else reports
  // Conflict with the stored ids.
  var existing=Read(c,tx,key);if(existing is not null){await tx.CommitAsync(ct);return existing.Outcome==ProjectBasicInfoReservationOutcome.Replayed&&existing.IntentFingerprint==key.IntentFingerprint?existing with{Outcome=ProjectBasicInfoReservationOutcome.Replayed}:existing with{Outcome=ProjectBasicInfoReservationOutcome.Conflict};}
  // Fresh random Guids are issued only when no reservation exists, and the timestamp is normalised
  // to UTC.
  var pid=new ResourceId(Guid.NewGuid());var bid=new ResourceId(Guid.NewGuid());var ts=utcNow().ToUniversalTime();
  await using(var insert=c.CreateCommand())
  {
   // VALUES is positional, so it relies on the table's column order. The trailing NULLs leave the
   // completion empty until CompleteAsync fills it.
   insert.Transaction=tx;insert.CommandText="INSERT INTO project_creation_reservation VALUES($t,$o,$u,$c,$i,$p,$b,$at,NULL,NULL)";
   Bind(insert,key);insert.Parameters.AddWithValue("$p",pid.Value.ToString("D"));insert.Parameters.AddWithValue("$b",bid.Value.ToString("D"));insert.Parameters.AddWithValue("$at",ts.ToString("O"));await insert.ExecuteNonQueryAsync(ct);
   // A new reservation carries no completed receipt.
   await tx.CommitAsync(ct);return new ProjectBasicInfoReservation(ProjectBasicInfoReservationOutcome.Committed,pid,bid,ts,key.IntentFingerprint,null);
  }
 }
 public async Task CompleteAsync(ProjectBasicInfoReservationKey key,ProjectBasicInfoCreateStoreReceipt receipt,CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();await using var c=factory();await SqliteConnectionOpen.EnsureOpenAsync(c,ct);SqliteProjectAuthoritySchema.Ensure(c);
  // The WHERE clause repeats every key part and both reserved ids. It only writes over an empty
  // completion or one with the same fingerprint, so repeating a completion updates the row again.
  // A different fingerprint, actor, intent or id matches nothing.
  await using var q=c.CreateCommand();q.CommandText="UPDATE project_creation_reservation SET completion_outcome=$out,completion_fingerprint=$fp WHERE tenant_id=$t AND operation_id=$o AND actor_user_id=$u AND command_code=$c AND intent_fingerprint=$i AND project_id=$p AND basic_info_id=$b AND (completion_fingerprint IS NULL OR completion_fingerprint=$fp)";
  // Exactly one row must change; zero rows means the completion does not fit the reservation, and
  // the method throws.
  Bind(q,key);q.Parameters.AddWithValue("$out",receipt.Outcome.ToString());q.Parameters.AddWithValue("$fp",receipt.AggregateFingerprint);q.Parameters.AddWithValue("$p",receipt.ProjectId.Value.ToString("D"));q.Parameters.AddWithValue("$b",receipt.BasicInfoId.Value.ToString("D"));if(await q.ExecuteNonQueryAsync(ct)!=1)throw new InvalidOperationException("採番予約と保存結果が一致しません。");
 }
 private static ProjectBasicInfoReservation? Read(SqliteConnection c,SqliteTransaction tx,ProjectBasicInfoReservationKey key)
 {
  // The lookup uses only the tenant and operation, so a different actor or command still finds the
  // row and is judged below.
  using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT actor_user_id,command_code,intent_fingerprint,project_id,basic_info_id,created_at_utc,completion_outcome,completion_fingerprint FROM project_creation_reservation WHERE tenant_id=$t AND operation_id=$o";q.Parameters.AddWithValue("$t",key.TenantId.Value.ToString("D"));q.Parameters.AddWithValue("$o",key.OperationId.Value);using var r=q.ExecuteReader();if(!r.Read())return null;
  // Replayed here only means actor and command match; the caller keeps Conflict and turns
  // Replayed into Conflict too when the intent fingerprints differ.
  var outcome=r.GetString(0)==key.ActorUserId.Value.ToString("D")&&r.GetString(1)==key.CommandCode?ProjectBasicInfoReservationOutcome.Replayed:ProjectBasicInfoReservationOutcome.Conflict;
  // A completed receipt is rebuilt only when both completion columns are set and the outcome text
  // parses back to the enum. The selected columns hold no versions, so both are set to 1.
  ProjectBasicInfoCreateStoreReceipt? completed=null;if(!r.IsDBNull(6)&&!r.IsDBNull(7)&&Enum.TryParse<ProjectBasicInfoCreateStoreOutcome>(r.GetString(6),out var co))completed=new ProjectBasicInfoCreateStoreReceipt(co,new ResourceId(Guid.Parse(r.GetString(3))),new ResourceId(Guid.Parse(r.GetString(4))),r.GetString(7),new EntityVersion(1),new EntityVersion(1));
  // The creation time parses back from the round-trip string that ReserveAsync wrote.
  return new ProjectBasicInfoReservation(outcome,new ResourceId(Guid.Parse(r.GetString(3))),new ResourceId(Guid.Parse(r.GetString(4))),DateTimeOffset.Parse(r.GetString(5)),r.GetString(2),completed);
 }
 /// <summary>
 /// Binds the five key parameters shared by the insert and the completion update. The operation id
 /// is bound as its raw value, the other ids as Guid strings.
 /// </summary>
 private static void Bind(SqliteCommand q,ProjectBasicInfoReservationKey k){q.Parameters.AddWithValue("$t",k.TenantId.Value.ToString("D"));q.Parameters.AddWithValue("$o",k.OperationId.Value);q.Parameters.AddWithValue("$u",k.ActorUserId.Value.ToString("D"));q.Parameters.AddWithValue("$c",k.CommandCode);q.Parameters.AddWithValue("$i",k.IntentFingerprint);}
}
