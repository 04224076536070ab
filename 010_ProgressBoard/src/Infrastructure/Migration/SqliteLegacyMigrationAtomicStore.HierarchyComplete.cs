/*
 * Checks whether a hierarchy migration commit is already fully and exactly stored in SQLite for
 * one tenant, project and operation id. The checks run in order and any mismatch returns false at
 * once: first the live target versions, then the single migration_commit row, then a recomputed
 * hierarchy storage fingerprint, then row counts per table, then row-by-row comparison of
 * entities, mappings, hierarchy rows and values against the payload. Last, it confirms that the
 * ledger, audit and outbox rows carry the commit fingerprint.
 */
using System.Data.Common;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;
using ProgressBoard.Application.Migration;
namespace ProgressBoard.Infrastructure.Migration;
public sealed partial class SqliteLegacyMigrationAtomicStore : ILegacyMigrationAtomicCommitStore, ILegacyHierarchyAtomicCommitStore, ILegacyMigrationCommitStatusReader, ILegacyHierarchyCommitStatusReader, ILegacyMigrationTargetAuthorityReader {
    /// <summary>
    /// Returns true only when every stored artifact of the operation matches both the payload and
    /// the receipt. A missing row, an extra row, a reordered row or a changed value gives false,
    /// while a missing non-public value property throws.
    /// </summary>
    private static async Task<bool> CompleteAsync(SqliteConnection c, LegacyHierarchyAtomicCommitPayload p, LegacyHierarchyAtomicStoreReceipt receipt, CancellationToken ct) {
        // The target must already be at the receipt's new versions, so a target that another
        // commit has moved past or not yet reached fails here before any migration table is read.
        if (await ReadTarget(c, p.TenantId, p.ProjectId, ct, null).ConfigureAwait(false) is not { } at || at.ProjectVersion != receipt.NewProjectVersion || at.HierarchyVersion != receipt.NewHierarchyVersion || at.MigrationLedgerVersion != receipt.NewMigrationLedgerVersion) return false;
        string expectedHierarchyStorage;
        await using (var cm = c.CreateCommand()) {
        cm.CommandText="SELECT commit_id,commit_version,fingerprint,executor,evidence_id,evidence_version,migration_run,source_count,mapped_count,entity_count,mapping_count,value_count,ppv,npv,phv,nhv,plv,nlv,commit_kind,base_authority_fingerprint,combined_binding_fingerprint,policy_version,policy_hash,graph_fingerprint,project_row_count,major_row_count,middle_row_count,task_row_count,hierarchy_storage_fingerprint FROM migration_commit WHERE tenant=$t AND project=$p AND op=$o";
        P(cm,"$t",p.TenantId.ToString());P(cm,"$p",p.ProjectId.ToString());P(cm,"$o",p.ExecutionOperationId.Value);
        await using var r=await cm.ExecuteReaderAsync(ct);
        // Each expected/new version pair must differ by exactly one. For example, an expected
        // project version of 7 needs ppv 7 and npv 8. Per-type row counts are recounted from
        // p.Rows, and a null or non-canonical storage fingerprint rejects the row.
        if(!(await r.ReadAsync(ct) && Guid.TryParse(r.GetString(0),out var cid)&&cid==receipt.CommitId && r.GetInt64(1)==receipt.CommitVersion.Value && r.GetString(2)==p.CommitFingerprint && Guid.TryParse(r.GetString(3),out var ex)&&ex==p.ExecutorUserId.Value && Guid.TryParse(r.GetString(4),out var ev)&&ev==p.EvidenceId.Value && r.GetInt64(5)==p.EvidenceVersion.Value && r.GetString(6)==p.MigrationRunId && r.GetInt32(7)==p.VerifiedReport.SourceEntryCount && r.GetInt32(8)==p.VerifiedReport.MappedCount && r.GetInt32(9)==p.VerifiedPlan.Identities.Count && r.GetInt32(10)==p.VerifiedPlan.IdMappings.Count && r.GetInt32(11)==HierarchyMaterialized(p).Count && r.GetInt64(12)==p.ExpectedProjectVersion.Value && r.GetInt64(13)==p.ExpectedProjectVersion.Value+1 && r.GetInt64(14)==p.ExpectedHierarchyVersion.Value && r.GetInt64(15)==p.ExpectedHierarchyVersion.Value+1 && r.GetInt64(16)==p.ExpectedMigrationLedgerVersion.Value && r.GetInt64(17)==p.ExpectedMigrationLedgerVersion.Value+1 && r.GetString(18)=="hierarchy" && r.GetString(19)==p.BaseAuthorityFingerprint && r.GetString(20)==p.CombinedBindingFingerprint && r.GetString(21)==p.PolicyVersion && r.GetString(22)==p.PolicyHash && r.GetString(23)==p.GraphFingerprint && r.GetInt32(24)==p.Rows.Count(x=>x.EntityType==LegacyEntityType.Project) && r.GetInt32(25)==p.Rows.Count(x=>x.EntityType==LegacyEntityType.Major) && r.GetInt32(26)==p.Rows.Count(x=>x.EntityType==LegacyEntityType.Middle) && r.GetInt32(27)==p.Rows.Count(x=>x.EntityType==LegacyEntityType.Task) && !r.IsDBNull(28) && CanonicalHash(r.GetString(28)))) return false;
        expectedHierarchyStorage = r.GetString(28);
        // A second commit row for the same tenant, project and op counts as a mismatch, not as a
        // match.
        if(await r.ReadAsync(ct)) return false;
        }
        // The fingerprint is recomputed from the stored hierarchy tables, so a change made after
        // commit no longer matches the value recorded at commit time.
        var hierarchyStorageOk = expectedHierarchyStorage == await HierarchyStorageFingerprint(c, null, p.TenantId, p.ProjectId, p.ExecutionOperationId, ct).ConfigureAwait(false); if (!hierarchyStorageOk) return false;
        // Ledger, audit and outbox must each hold exactly one row for the operation, while the
        // other tables must match the payload's collection sizes.
        foreach((string t,int n) in new[]{("migration_entity",p.VerifiedPlan.Identities.Count),("migration_mapping",p.VerifiedPlan.IdMappings.Count),("migration_value",HierarchyMaterialized(p).Count),("migration_hierarchy_row",p.Rows.Count),("migration_ledger",1),("migration_audit",1),("migration_outbox",1)}) {
            await using var cm=c.CreateCommand();
            // The table name is spliced into the SQL from the fixed list above, and only tenant,
            // project and op are bound as parameters.
            cm.CommandText="SELECT COUNT(*) FROM "+t+" WHERE tenant=$t AND project=$p AND op=$o";
            P(cm,"$t",p.TenantId.ToString());P(cm,"$p",p.ProjectId.ToString());P(cm,"$o",p.ExecutionOperationId.Value);
            if(Convert.ToInt32(await cm.ExecuteScalarAsync(ct))!=n) return false;
        }
        await using(var cm=c.CreateCommand()) {
            cm.CommandText="SELECT entity_type,legacy_key,entity_version,row_hash FROM migration_entity WHERE tenant=$t AND project=$p AND op=$o ORDER BY idx"; P(cm,"$t",p.TenantId.ToString());P(cm,"$p",p.ProjectId.ToString());P(cm,"$o",p.ExecutionOperationId.Value);
            // Rows ordered by idx are compared by position with the plan's identities, and each
            // row hash is the hash of the identity's string form. Surplus rows fail inside the
            // loop and missing rows fail on the count check after it.
            await using(var rr=await cm.ExecuteReaderAsync(ct)) { int i=0; while(await rr.ReadAsync(ct)){ if(i>=p.VerifiedPlan.Identities.Count) return false; var id=p.VerifiedPlan.Identities[i++]; if(!(rr.GetInt32(0)==(int)id.EntityType&&rr.GetString(1)==id.LegacyEntityKey&&rr.GetInt64(2)==id.EntityVersion.Value&&rr.GetString(3)==Hash(id.ToString()))) return false;}
            if(i!=p.VerifiedPlan.Identities.Count) return false;}
        }
        await using(var cm=c.CreateCommand()) {
            cm.CommandText="SELECT stable_id,entity_version,row_hash FROM migration_mapping WHERE tenant=$t AND project=$p AND op=$o ORDER BY idx"; P(cm,"$t",p.TenantId.ToString());P(cm,"$p",p.ProjectId.ToString());P(cm,"$o",p.ExecutionOperationId.Value);
            await using(var rr=await cm.ExecuteReaderAsync(ct)) { int i=0; while(await rr.ReadAsync(ct)){ if(i>=p.VerifiedPlan.IdMappings.Count) return false; var m=p.VerifiedPlan.IdMappings[i++]; if(!(Guid.Parse(rr.GetString(0))==m.TargetResourceId&&rr.GetInt64(1)==m.EntityVersion.Value&&rr.GetString(2)==Hash(m.ToString()))) return false;}
            if(i!=p.VerifiedPlan.IdMappings.Count) return false;}
        }
        await using(var cm=c.CreateCommand()) {
            cm.CommandText="SELECT entity_type,legacy_key,target_id,parent_id,entity_version,row_hash FROM migration_hierarchy_row WHERE tenant=$t AND project=$p AND op=$o ORDER BY idx"; P(cm,"$t",p.TenantId.ToString());P(cm,"$p",p.ProjectId.ToString());P(cm,"$o",p.ExecutionOperationId.Value);
            // A NULL parent_id maps to a null Guid?, so a root row matches only when its
            // ParentTargetResourceId is also null.
            await using(var rr=await cm.ExecuteReaderAsync(ct)) { int i=0; while(await rr.ReadAsync(ct)){ if(i>=p.Rows.Count) return false; var row=p.Rows[i++]; if(!(rr.GetInt32(0)==(int)row.EntityType&&rr.GetString(1)==row.LegacyEntityKey&&Guid.Parse(rr.GetString(2))==row.TargetResourceId&&(rr.IsDBNull(3)?(Guid?)null:Guid.Parse(rr.GetString(3)))==row.ParentTargetResourceId&&rr.GetInt64(4)==row.EntityVersion.Value&&rr.GetString(5)==HierarchyRowHash(row))) return false;}
            if(i!=p.Rows.Count) return false;}
        }
        await using(var cm=c.CreateCommand()) {
            cm.CommandText="SELECT idx,pointer,value_kind,value_hash,value_blob FROM migration_value WHERE tenant=$t AND project=$p AND op=$o ORDER BY idx"; P(cm,"$t",p.TenantId.ToString());P(cm,"$p",p.ProjectId.ToString());P(cm,"$o",p.ExecutionOperationId.Value);
            // Column idx must equal the running position. With values 0,1,3 stored, the third row
            // fails, because a gap or reordering is not accepted.
            await using(var rr=await cm.ExecuteReaderAsync(ct)) { var materialized=HierarchyMaterialized(p); int i=0; while(await rr.ReadAsync(ct)){ if(i>=materialized.Count||rr.GetInt32(0)!=i) return false; var m=materialized[i++];
             // The materialized values expose these members only as non-public instance
             // properties, so they are read by reflection. If a property is missing, the
             // null-forgiving access throws instead of returning false.
             var pointer=(string?)m.GetType().GetProperty("Pointer",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(m);
             var kind=Convert.ToInt32(m.GetType().GetProperty("ValueKind",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(m));
             var canonicalHash=(string?)m.GetType().GetProperty("CanonicalValueHash",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(m);
             var canonicalValue=(byte[])m.GetType().GetProperty("CanonicalUtf8",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(m)!;
             // The digest is recomputed from the stored bytes as uppercase hex, which is the form
             // Convert.ToHexString produces.
             var persistedValue=(byte[])rr["value_blob"]; var persistedHash=rr.GetString(3); var persistedDigest=Convert.ToHexString(SHA256.HashData(persistedValue));
             // The stored hash must equal both the payload's canonical hash and the digest of the
             // stored blob. This ties the blob bytes, the stored hash and the payload hash
             // together.
             if(!(rr.GetString(1)==pointer&&rr.GetInt32(2)==kind&&persistedValue.SequenceEqual(canonicalValue)&&persistedHash==canonicalHash&&persistedHash==persistedDigest))return false;}
            if(i!=materialized.Count) return false;}
        }
        foreach(var t in new[]{"migration_ledger","migration_audit","migration_outbox"}) {
            await using var cm=c.CreateCommand();
            cm.CommandText="SELECT COUNT(*),MIN(event_hash),MAX(event_hash) FROM "+t+" WHERE tenant=$t AND project=$p AND op=$o";
            P(cm,"$t",p.TenantId.ToString());P(cm,"$p",p.ProjectId.ToString());P(cm,"$o",p.ExecutionOperationId.Value);
            await using var rr=await cm.ExecuteReaderAsync(ct);
            // With exactly one row, MIN and MAX are that row's event_hash, so each of these tables
            // must have recorded the commit fingerprint.
            if(!await rr.ReadAsync(ct)||rr.GetInt64(0)!=1||rr.GetString(1)!=p.CommitFingerprint||rr.GetString(2)!=p.CommitFingerprint) return false;
        }
        // This point is reached only after every check above has passed.
        return true;
    }
}
