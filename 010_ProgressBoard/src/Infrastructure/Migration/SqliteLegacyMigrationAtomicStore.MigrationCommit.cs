/*
 * Commits a verified legacy migration plan to SQLite in one transaction, keyed by tenant, project
 * and execution operation. CommitAsync checks the key against the payload, ensures the schema,
 * then looks for a stored receipt so that a repeated call returns the earlier result instead of
 * writing again. Inside the transaction it claims the operation, advances three version counters
 * under an optimistic check, writes entity, mapping and value rows, the commit record and matching
 * ledger, audit and outbox events, then marks the claim committed. The receipt is read back on a
 * second connection. Fault calls sit after the claim, the version update, the row writes and the
 * commit.
 */
using System.Data;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
namespace ProgressBoard.Infrastructure.Migration;
public sealed partial class SqliteLegacyMigrationAtomicStore:ILegacyMigrationAtomicCommitStore,ILegacyHierarchyAtomicCommitStore,ILegacyMigrationCommitStatusReader,ILegacyHierarchyCommitStatusReader,ILegacyMigrationTargetAuthorityReader
{
 public async Task<LegacyMigrationAtomicCommitStoreReceipt> CommitAsync(LegacyMigrationAtomicCommitKey key,LegacyMigrationAtomicCommitPayload p,CancellationToken cancellationToken)
 {
  if(cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
  // A mismatch returns ValidationFailed before any connection is opened, and the command code must
  // equal "Migration.Commit" exactly.
  if(key.TenantId!=p.TenantId||key.ProjectId!=p.ProjectId||key.ExecutionOperationId!=p.ExecutionOperationId||key.CommandCode!="Migration.Commit") return ValidationFailed(p);
  await using SqliteConnection c=await Open(cancellationToken);
  await Schema(c,cancellationToken);
  LegacyMigrationAtomicCommitStoreReceipt? ex=await ReadReceipt(c,p.TenantId,p.ProjectId,key.ExecutionOperationId,cancellationToken);
  // Same fingerprint for this operation returns the stored receipt with Outcome set to Replayed; a
  // different fingerprint for the same operation is a Conflict.
  if(ex is not null) return ex.CommitFingerprint==p.CommitFingerprint?ex with {Outcome=LegacyMigrationAtomicCommitStoreOutcome.Replayed}:Conflict(p);
  // Any non-null result from CommitKind for this operation is treated as a Conflict, even without
  // a receipt.
  if(await CommitKind(c,p.TenantId,p.ProjectId,p.ExecutionOperationId,cancellationToken)is not null) return Conflict(p);
  // The false argument makes the transaction non-deferred, so SQLite takes the write lock when it
  // begins rather than at the first write.
  await using SqliteTransaction t=c.BeginTransaction(IsolationLevel.Serializable,false);
  try
  {
   await Exec(c,t,"INSERT INTO migration_claim(tenant,project,op,claim_id,lease_epoch,state) VALUES($t,$p,$o,$c,1,'Running')",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$c",Guid.NewGuid().ToString("D")));
   Fault(SqliteMigrationFaultPoint.AfterClaim);

   // Optimistic check: the row only changes if all three stored versions equal the expected ones,
   // e.g. expected 4, 7 and 2 become 5, 8 and 3. Any affected count other than 1 rolls back and
   // returns Conflict.
   if(await Exec(c,t,"UPDATE migration_target SET pver=pver+1,hver=hver+1,lver=lver+1,active_run=$r WHERE tenant=$t AND project=$p AND pver=$pv AND hver=$hv AND lver=$lv",cancellationToken,("$r",p.MigrationRunId),("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$pv",p.ExpectedProjectVersion.Value),("$hv",p.ExpectedHierarchyVersion.Value),("$lv",p.ExpectedMigrationLedgerVersion.Value))!=1)
   {await t.RollbackAsync(cancellationToken);return Conflict(p);}
   Fault(SqliteMigrationFaultPoint.AfterVersions);
   // idx keeps list order, and row_hash is Hash of each item's ToString text.
   for(int i=0;i<p.VerifiedPlan.Identities.Count;i++) await Exec(c,t,"INSERT INTO migration_entity(tenant,project,op,idx,entity_type,legacy_key,entity_version,row_hash) VALUES($t,$p,$o,$i,$et,$k,$v,$h)",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$i",i),("$et",(int)p.VerifiedPlan.Identities[i].EntityType),("$k",p.VerifiedPlan.Identities[i].LegacyEntityKey),("$v",p.VerifiedPlan.Identities[i].EntityVersion.Value),("$h",Hash(p.VerifiedPlan.Identities[i].ToString())));
   for(int i=0;i<p.VerifiedPlan.IdMappings.Count;i++) await Exec(c,t,"INSERT INTO migration_mapping(tenant,project,op,idx,stable_id,entity_version,row_hash) VALUES($t,$p,$o,$i,$id,$v,$h)",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$i",i),("$id",p.VerifiedPlan.IdMappings[i].TargetResourceId.ToString("D")),("$v",p.VerifiedPlan.IdMappings[i].EntityVersion.Value),("$h",Hash(p.VerifiedPlan.IdMappings[i].ToString())));
   // CanonicalUtf8, Pointer and ValueKind are read through non-public reflection; a missing
   // property throws and the catch rolls back. value_hash is the hex SHA-256 of the exact bytes
   // stored in value_blob.
   var values=Materialized(p);for(int i=0;i<values.Count;i++){var v=values[i];var bytes=(byte[])v.GetType().GetProperty("CanonicalUtf8",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(v)!;var ptr=(string)v.GetType().GetProperty("Pointer",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(v)!;var kind=Convert.ToInt32(v.GetType().GetProperty("ValueKind",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(v)!);await Exec(c,t,"INSERT INTO migration_value(tenant,project,op,idx,pointer,value_kind,value_hash,value_blob) VALUES($t,$p,$o,$i,$ptr,$k,$h,$b)",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$i",i),("$ptr",ptr),("$k",kind),("$h",Convert.ToHexString(SHA256.HashData(bytes))),("$b",bytes));}
   Fault(SqliteMigrationFaultPoint.AfterRows);
   var commit=Guid.NewGuid();
   // Stored before and after versions are expected and expected+1, matching the increments applied
   // to migration_target above.
   await Exec(c,t,"INSERT INTO migration_commit(tenant,project,op,commit_id,commit_version,fingerprint,executor,evidence_id,evidence_version,migration_run,source_count,mapped_count,entity_count,mapping_count,value_count,ppv,npv,phv,nhv,plv,nlv) VALUES($t,$p,$o,$id,1,$f,$x,$eid,$ev,$run,$s,$m,$e,$map,$v,$pp,$np,$ph,$nh,$pl,$nl)",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$id",commit.ToString("D")),("$f",p.CommitFingerprint),("$x",p.ExecutorUserId.ToString()),("$eid",p.EvidenceId.ToString()),("$ev",p.EvidenceVersion.Value),("$run",p.MigrationRunId),("$s",p.VerifiedReport.SourceEntryCount),("$m",p.VerifiedReport.MappedCount),("$e",p.VerifiedPlan.Identities.Count),("$map",p.VerifiedPlan.IdMappings.Count),("$v",values.Count),("$pp",p.ExpectedProjectVersion.Value),("$np",p.ExpectedProjectVersion.Value+1),("$ph",p.ExpectedHierarchyVersion.Value),("$nh",p.ExpectedHierarchyVersion.Value+1),("$pl",p.ExpectedMigrationLedgerVersion.Value),("$nl",p.ExpectedMigrationLedgerVersion.Value+1));
   // The commit fingerprint is written as event_hash to ledger, audit and outbox, and the claim
   // becomes Committed in the same transaction.
   await Exec(c,t,"INSERT INTO migration_ledger(tenant,project,op,event_hash) VALUES($t,$p,$o,$h); INSERT INTO migration_audit(tenant,project,op,event_hash) VALUES($t,$p,$o,$h); INSERT INTO migration_outbox(tenant,project,op,event_hash) VALUES($t,$p,$o,$h); UPDATE migration_claim SET state='Committed' WHERE tenant=$t AND project=$p AND op=$o",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$h",p.CommitFingerprint));
   // If the fault after commit throws, the catch attempts a rollback, swallows its error and
   // rethrows, but the data stays committed; a retry then replays.
   await t.CommitAsync(cancellationToken);Fault(SqliteMigrationFaultPoint.AfterCommitBeforeResponse);
  }
  catch(Exception){try{await t.RollbackAsync(CancellationToken.None);}catch{}throw;}
  // A fresh connection reads only committed data; a missing receipt throws.
  await using SqliteConnection verify=await Open(cancellationToken);
  return await ReadReceipt(verify,p.TenantId,p.ProjectId,key.ExecutionOperationId,cancellationToken)??throw new InvalidOperationException("commit readback missing");
 }
}
