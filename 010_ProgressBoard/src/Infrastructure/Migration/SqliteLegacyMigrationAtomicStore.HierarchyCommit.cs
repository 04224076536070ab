/*
 * Writes a verified legacy hierarchy migration into SQLite as one serializable transaction, or
 * answers with a replay, a conflict or a validation result. CommitAsync first checks the key
 * against the payload and looks up any receipt for the same tenant, project and operation. A
 * matching receipt is replayed, and a different one is a conflict. A new commit claims the
 * operation and bumps three target versions under optimistic concurrency. It then stores entities,
 * mappings, values and rows, the commit record, and the ledger, audit and outbox entries, and
 * marks the claim committed. After commit it reads the receipt back on a fresh connection and
 * compares it with the payload before returning it.
 */
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Reflection;

namespace ProgressBoard.Infrastructure.Migration;
public sealed partial class SqliteLegacyMigrationAtomicStore : ILegacyMigrationAtomicCommitStore, ILegacyHierarchyAtomicCommitStore, ILegacyMigrationCommitStatusReader, ILegacyHierarchyCommitStatusReader, ILegacyMigrationTargetAuthorityReader
{
    public async Task<LegacyHierarchyAtomicStoreReceipt> CommitAsync(LegacyHierarchyAtomicCommitKey key, LegacyHierarchyAtomicCommitPayload p, CancellationToken cancellationToken)
    {
        // Cancellation is checked before validation, so a cancelled call throws rather than
        // returning any outcome.
        if (cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
        // A key that disagrees with the payload, a command code other than the hierarchy commit
        // code, or a payload failing VerifyPayload is rejected before any connection is opened.
        if (key.TenantId != p.TenantId || key.ProjectId != p.ProjectId || key.ExecutionOperationId!=p.ExecutionOperationId || key.CommandCode!="Migration.Hierarchy.Commit" || !LegacyHierarchyAtomicCommitService.VerifyPayload(p)) return HierarchyValidation(p);
        await using var c=await Open(cancellationToken);
        await Schema(c,cancellationToken);
        var existing=await ReadHierarchyReceipt(c,p.TenantId,p.ProjectId,p.ExecutionOperationId,cancellationToken);
        // A receipt counts as a replay only if its fingerprint matches and the stored snapshot
        // matches exactly. Format, cast and overflow errors while comparing leave same false, so
        // unreadable stored data gives a conflict instead of an exception.
        if(existing is not null){ bool same=false; try { same=existing.CommitFingerprint==p.CommitFingerprint && await HierarchySnapshotExact(c,p,existing,cancellationToken); } catch(FormatException){} catch(InvalidCastException){} catch(OverflowException){}
            return !same ? HierarchyConflict(p) : existing with { Outcome=LegacyHierarchyAtomicStoreOutcome.Replayed };
        }
        // No hierarchy receipt exists here, so any other commit kind already recorded for this
        // operation means the operation id is taken, and the call returns a conflict.
        if(await CommitKind(c,p.TenantId,p.ProjectId,p.ExecutionOperationId,cancellationToken)!=null)return HierarchyConflict(p);
        // Serializable isolation keeps the version check and all inserts on one consistent view;
        // every write below uses transaction t.
        await using var t=c.BeginTransaction(System.Data.IsolationLevel.Serializable,false);
        // Any exception in this block rolls back with CancellationToken.None, so rollback still
        // runs after a cancellation. The empty catch swallows a rollback failure, for example
        // after CommitAsync already succeeded, and the original exception is rethrown with its
        // stack trace.
        try {
            // The claim starts as Running with lease_epoch 1 and is set to Committed later in the
            // same transaction, so a rollback removes it entirely.
            await Exec(c,t,"INSERT INTO migration_claim(tenant,project,op,claim_id,lease_epoch,state) VALUES($t,$p,$o,$c,1,'Running')",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$c",Guid.NewGuid().ToString("D")));
            Fault(SqliteMigrationFaultPoint.AfterClaim);
            // Optimistic concurrency: the update matches only when all three stored versions equal
            // the expected ones. If the expected values are 4, 7 and 2, the row becomes 5, 8 and
            // 3. Any count other than 1 means the target moved or is absent, so the transaction
            // rolls back and the call reports a conflict.
            if(await Exec(c,t,"UPDATE migration_target SET pver=pver+1,hver=hver+1,lver=lver+1,active_run=$r WHERE tenant=$t AND project=$p AND pver=$pv AND hver=$hv AND lver=$lv",cancellationToken,("$r",p.MigrationRunId),("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$pv",p.ExpectedProjectVersion.Value),("$hv",p.ExpectedHierarchyVersion.Value),("$lv",p.ExpectedMigrationLedgerVersion.Value))!=1){
                await t.RollbackAsync(cancellationToken);return HierarchyConflict(p);
            }
            Fault(SqliteMigrationFaultPoint.AfterVersions);
            // The idx column is the position in the plan list, and row_hash is computed from the
            // identity's ToString text.
            for(int i=0;i<p.VerifiedPlan.Identities.Count;i++)await Exec(c,t,"INSERT INTO migration_entity(tenant,project,op,idx,entity_type,legacy_key,entity_version,row_hash) VALUES($t,$p,$o,$i,$et,$k,$v,$h)",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$i",i),("$et",(int)p.VerifiedPlan.Identities[i].EntityType),("$k",p.VerifiedPlan.Identities[i].LegacyEntityKey),("$v",p.VerifiedPlan.Identities[i].EntityVersion.Value),("$h",Hash(p.VerifiedPlan.Identities[i].ToString())));
            for(int i=0;i<p.VerifiedPlan.IdMappings.Count;i++)await Exec(c,t,"INSERT INTO migration_mapping(tenant,project,op,idx,stable_id,entity_version,row_hash) VALUES($t,$p,$o,$i,$id,$v,$h)",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$i",i),("$id",p.VerifiedPlan.IdMappings[i].TargetResourceId.ToString("D")),("$v",p.VerifiedPlan.IdMappings[i].EntityVersion.Value),("$h",Hash(p.VerifiedPlan.IdMappings[i].ToString())));
            var materialized=HierarchyMaterialized(p);
            // Pointer, kind and canonical bytes are read through reflection on non-public instance
            // properties. If a property is missing, the null-forgiving access throws and the catch
            // rolls everything back. value_hash is the uppercase hex SHA-256 of the exact blob
            // stored.
            for(int i=0;i<materialized.Count;i++){ var value=(byte[])materialized[i].GetType().GetProperty("CanonicalUtf8",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(materialized[i])!; var pointer=(string)materialized[i].GetType().GetProperty("Pointer",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(materialized[i])!; var kind=Convert.ToInt32(materialized[i].GetType().GetProperty("ValueKind",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(materialized[i])!); await Exec(c,t,"INSERT INTO migration_value(tenant,project,op,idx,pointer,value_kind,value_hash,value_blob) VALUES($t,$p,$o,$i,$ptr,$k,$h,$b)",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$i",i),("$ptr",pointer),("$k",kind),("$h",Convert.ToHexString(SHA256.HashData(value))),("$b",value)); }
            // A row without a parent stores DBNull in parent_id rather than an empty string.
            for(int i=0;i<p.Rows.Count;i++){ var row=p.Rows[i]; await Exec(c,t,"INSERT INTO migration_hierarchy_row(tenant,project,op,idx,entity_type,legacy_key,target_id,parent_id,entity_version,row_hash) VALUES($t,$p,$o,$i,$et,$k,$id,$parent,$v,$h)",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$i",i),("$et",(int)row.EntityType),("$k",row.LegacyEntityKey),("$id",row.TargetResourceId.ToString("D")),("$parent",(object?)row.ParentTargetResourceId?.ToString("D")??DBNull.Value),("$v",row.EntityVersion.Value),("$h",HierarchyRowHash(row)));}
            Fault(SqliteMigrationFaultPoint.AfterRows);
            // Per-type counts are stored on the commit record; a row of any other entity type is
            // counted in none of them.
            var projectCount=p.Rows.Count(x=>x.EntityType==LegacyEntityType.Project); var majorCount=p.Rows.Count(x=>x.EntityType==LegacyEntityType.Major); var middleCount=p.Rows.Count(x=>x.EntityType==LegacyEntityType.Middle); var taskCount=p.Rows.Count(x=>x.EntityType==LegacyEntityType.Task);
            // The storage fingerprint is computed inside transaction t, so it covers the rows just
            // inserted. A null result throws and rolls back.
            var storageFingerprint=await HierarchyStorageFingerprint(c,t,p.TenantId,p.ProjectId,p.ExecutionOperationId,cancellationToken)??throw new InvalidOperationException("hierarchy storage fingerprint unavailable"); var commitId=Guid.NewGuid();
            // The commit record stores each version before and after the bump, with the new value
            // as expected + 1 to match the update above. For example, an expected project version
            // of 4 gives ppv 4 and npv 5.
            await Exec(c,t,"INSERT INTO migration_commit(tenant,project,op,commit_id,commit_version,fingerprint,executor,evidence_id,evidence_version,migration_run,source_count,mapped_count,entity_count,mapping_count,value_count,ppv,npv,phv,nhv,plv,nlv,commit_kind,base_authority_fingerprint,combined_binding_fingerprint,policy_version,policy_hash,graph_fingerprint,project_row_count,major_row_count,middle_row_count,task_row_count,hierarchy_storage_fingerprint) VALUES($t,$p,$o,$id,1,$f,$x,$eid,$ev,$run,$s,$m,$e,$map,$v,$pp,$np,$ph,$nh,$pl,$nl,'hierarchy',$baf,$cbf,$polv,$polh,$gf,$pc,$mac,$mic,$tc,$hsf)",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$id",commitId.ToString("D")),("$f",p.CommitFingerprint),("$x",p.ExecutorUserId.ToString()),("$eid",p.EvidenceId.ToString()),("$ev",p.EvidenceVersion.Value),("$run",p.MigrationRunId),("$s",p.VerifiedReport.SourceEntryCount),("$m",p.VerifiedReport.MappedCount),("$e",p.VerifiedPlan.Identities.Count),("$map",p.VerifiedPlan.IdMappings.Count),("$v",materialized.Count),("$pp",p.ExpectedProjectVersion.Value),("$np",p.ExpectedProjectVersion.Value+1),("$ph",p.ExpectedHierarchyVersion.Value),("$nh",p.ExpectedHierarchyVersion.Value+1),("$pl",p.ExpectedMigrationLedgerVersion.Value),("$nl",p.ExpectedMigrationLedgerVersion.Value+1),("$baf",p.BaseAuthorityFingerprint),("$cbf",p.CombinedBindingFingerprint),("$polv",p.PolicyVersion),("$polh",p.PolicyHash),("$gf",p.GraphFingerprint),("$pc",projectCount),("$mac",majorCount),("$mic",middleCount),("$tc",taskCount),("$hsf",storageFingerprint));
            // The commit fingerprint is the event hash for all of the ledger, audit and outbox
            // entries. The claim flips to Committed in the same statement batch, so both become
            // visible together or not at all.
            await Exec(c,t,"INSERT INTO migration_ledger(tenant,project,op,event_hash) VALUES($t,$p,$o,$h); INSERT INTO migration_audit(tenant,project,op,event_hash) VALUES($t,$p,$o,$h); INSERT INTO migration_outbox(tenant,project,op,event_hash) VALUES($t,$p,$o,$h); UPDATE migration_claim SET state='Committed' WHERE tenant=$t AND project=$p AND op=$o",cancellationToken,("$t",p.TenantId.ToString()),("$p",p.ProjectId.ToString()),("$o",p.ExecutionOperationId.Value),("$h",p.CommitFingerprint));
            await t.CommitAsync(cancellationToken);
            Fault(SqliteMigrationFaultPoint.AfterCommitBeforeResponse);
        } catch(Exception ex){ try{await t.RollbackAsync(CancellationToken.None);}catch{} ExceptionDispatchInfo.Capture(ex).Throw(); }

        // The readback uses a new connection, so it sees only what was actually persisted.
        await using var verifyConnection=await Open(cancellationToken);
        // At this point the commit is already durable. A missing receipt or a snapshot mismatch
        // throws instead of returning a receipt, and a later retry with the same payload would
        // take the replay path above.
        var verified=await ReadHierarchyReceipt(verifyConnection,p.TenantId,p.ProjectId,p.ExecutionOperationId,cancellationToken) ?? throw new InvalidOperationException("hierarchy commit readback missing"); if(!await HierarchySnapshotExact(verifyConnection,p,verified,cancellationToken)) throw new InvalidOperationException("hierarchy commit readback mismatch");
        return verified;
    }
}
