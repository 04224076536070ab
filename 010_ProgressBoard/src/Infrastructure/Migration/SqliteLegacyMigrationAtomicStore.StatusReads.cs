/*
 * Reads migration state back out of SQLite and checks whether a stored base or hierarchy commit
 * matches what a caller holds. OpenStatus gives a connection with foreign keys and a busy timeout
 * set, and ValidateStatusSchema checks it against the expected schema. The Read* helpers map one
 * row into a snapshot, receipt or evidence record, or return null when no row matches. The
 * *SnapshotExact checks compare the commit row, the target row and, for hierarchies, every entity
 * row, and return false at the first mismatch. The Conflict, Validation and Unavailable builders
 * produce fixed receipts or statuses that echo the caller's expected versions.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;
namespace ProgressBoard.Infrastructure.Migration;
public sealed partial class SqliteLegacyMigrationAtomicStore:ILegacyMigrationAtomicCommitStore,ILegacyHierarchyAtomicCommitStore,ILegacyMigrationCommitStatusReader,ILegacyHierarchyCommitStatusReader,ILegacyMigrationTargetAuthorityReader
{
    /// <summary>
    /// Returns the target's project, hierarchy and ledger versions plus its active run (null when
    /// the column is NULL), or null when the tenant and project have no target row. Pass tx when
    /// the read must see uncommitted writes of an open transaction.
    /// </summary>
    private static async Task<LegacyMigrationTargetAuthoritySnapshot?> ReadTarget(SqliteConnection c,TenantId tenant,ResourceId project,CancellationToken ct,SqliteTransaction? tx=null)
    {
        using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="SELECT pver,hver,lver,active_run FROM migration_target WHERE tenant=$t AND project=$p";
        P(q,"$t",tenant.ToString());P(q,"$p",project.ToString());
        using var r=await q.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct)?new(tenant,project,new(r.GetInt64(0)),new(r.GetInt64(1)),new(r.GetInt64(2)),r.IsDBNull(3)?null:r.GetString(3)):null;
    }
    /// <summary>
    /// Matches only rows with commit_kind 'base', so a hierarchy commit under the same operation
    /// yields null here. Guid.Parse throws on a malformed commit_id. Columns 8 to 13 go to the
    /// receipt in query order, the two literal 1s come before them, and value_count (column 7) goes
    /// last.
    /// </summary>
    private static async Task<LegacyMigrationAtomicCommitStoreReceipt?> ReadReceipt(SqliteConnection c,TenantId tenant,ResourceId project,OperationId op,CancellationToken ct,SqliteTransaction? tx=null)
    {
        using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="SELECT commit_id,commit_version,fingerprint,source_count,mapped_count,entity_count,mapping_count,value_count,ppv,npv,phv,nhv,plv,nlv FROM migration_commit WHERE tenant=$t AND project=$p AND op=$o AND commit_kind='base'";
        P(q,"$t",tenant.ToString());P(q,"$p",project.ToString());P(q,"$o",op.Value);
        using var r=await q.ExecuteReaderAsync(ct);if(!await r.ReadAsync(ct))return null;
        return new(LegacyMigrationAtomicCommitStoreOutcome.Committed,Guid.Parse(r.GetString(0)),new(r.GetInt64(1)),tenant,project,op,r.GetString(2),r.GetInt32(3),r.GetInt32(4),r.GetInt32(5),r.GetInt32(6),1,1,new(r.GetInt64(8)),new(r.GetInt64(9)),new(r.GetInt64(10)),new(r.GetInt64(11)),new(r.GetInt64(12)),new(r.GetInt64(13)),r.GetInt32(7));
    }
    /// <summary>
    /// Returns the kind of whatever commit row exists for the operation, or null when there is
    /// none. It runs outside any transaction.
    /// </summary>
    private static async Task<string?> CommitKind(SqliteConnection c,TenantId tenant,ResourceId project,OperationId op,CancellationToken ct)
    {
        using var q=c.CreateCommand();q.CommandText="SELECT commit_kind FROM migration_commit WHERE tenant=$t AND project=$p AND op=$o";
        P(q,"$t",tenant.ToString());P(q,"$p",project.ToString());P(q,"$o",op.Value);
        return await q.ExecuteScalarAsync(ct) as string;
    }
    /// <summary>
    /// Unlike ReadReceipt, a commit_id that does not parse becomes Guid.Empty instead of throwing.
    /// The trailing 1s take the places that the base receipt gives to value_count and its literals.
    /// </summary>
    private static async Task<LegacyHierarchyAtomicStoreReceipt?> ReadHierarchyReceipt(SqliteConnection c,TenantId tenant,ResourceId project,OperationId op,CancellationToken ct,SqliteTransaction? tx=null)
    {
        using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="SELECT commit_id,commit_version,fingerprint,project_row_count,major_row_count,middle_row_count,task_row_count,ppv,npv,phv,nhv,plv,nlv FROM migration_commit WHERE tenant=$t AND project=$p AND op=$o AND commit_kind='hierarchy'";
        P(q,"$t",tenant.ToString());P(q,"$p",project.ToString());P(q,"$o",op.Value);
        using var r=await q.ExecuteReaderAsync(ct);if(!await r.ReadAsync(ct))return null;
        return new(LegacyHierarchyAtomicStoreOutcome.Committed,Guid.TryParse(r.GetString(0),out var id)?id:Guid.Empty,new(r.GetInt64(1)),tenant,project,op,r.GetString(2),r.GetInt32(3),r.GetInt32(4),r.GetInt32(5),r.GetInt32(6),new(r.GetInt64(7)),new(r.GetInt64(8)),new(r.GetInt64(9)),new(r.GetInt64(10)),new(r.GetInt64(11)),new(r.GetInt64(12)),1,1);
    }
    /// <summary>
    /// Reads the payload's non-public MaterializedValues property by reflection and copies the
    /// sequence into a new array. Renaming that property makes GetProperty return null and the call
    /// fail.
    /// </summary>
    private static IReadOnlyList<object> HierarchyMaterialized(LegacyHierarchyAtomicCommitPayload p)=>((System.Collections.IEnumerable)typeof(LegacyHierarchyAtomicCommitPayload).GetProperty("MaterializedValues",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(p)!).Cast<object>().ToArray();
    /// <summary>
    /// System.Text.Json writes anonymous-type properties in declaration order, so the field names,
    /// their order and the "D" id format all feed the hash. Changing any of them makes stored
    /// source_hash values stop matching in HierarchySnapshotExact.
    /// </summary>
    private static string HierarchyRowHash(LegacyHierarchyAtomicRow r)=>Hash(JsonSerializer.Serialize(new{t=(int)r.EntityType,k=r.LegacyEntityKey,i=r.TargetResourceId.ToString("D"),p=r.ParentTargetResourceId?.ToString("D"),v=r.EntityVersion.Value}));
    /// <summary>
    /// Fingerprints every entity row of the project, not only those written by this operation,
    /// inside the caller's transaction.
    /// </summary>
    private static async Task<string> HierarchyStorageFingerprint(SqliteConnection c,SqliteTransaction tx,TenantId tenant,ResourceId project,OperationId operation,CancellationToken ct)
    {
        using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT entity_type,entity_id,entity_version,parent_id,source_hash FROM entities WHERE tenant=$t AND project=$p";
        P(q,"$t",tenant.ToString());P(q,"$p",project.ToString());
        // Ids are reparsed and written back in "D" format so stored text of either case hashes the
        // same. A NULL parent stays null.
        var e=new List<object>();using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))e.Add(new{t=r.GetInt32(0),i=Guid.Parse(r.GetString(1)).ToString("D"),v=r.GetInt64(2),p=r.IsDBNull(3)?null:Guid.Parse(r.GetString(3)).ToString("D"),h=r.GetString(4)});
        // Rows are ordered by type and then by id string so the hash does not depend on the order
        // in which SQLite returns rows.
        var ordered=e.Select(x=>(dynamic)x).OrderBy(x=>x.t).ThenBy(x=>x.i).Select(x=>new{t=x.t,i=x.i,v=x.v,p=x.p,h=x.h});
        return Hash(JsonSerializer.Serialize(new{tenant=tenant.ToString(),project=project.ToString(),operation=operation.Value,rows=ordered}));
    }
    /// <summary>
    /// Builds the receipt for a rejected hierarchy commit: empty commit id, version 0 and zero row
    /// counts. Each expected version is passed twice, into the prior and new slots, so the versions
    /// reported are the ones the caller supplied.
    /// </summary>
    private static LegacyHierarchyAtomicStoreReceipt HierarchyConflict(LegacyHierarchyAtomicCommitPayload p)=>new(LegacyHierarchyAtomicStoreOutcome.Conflict,Guid.Empty,new(0),p.TenantId,p.ProjectId,p.ExecutionOperationId,p.CommitFingerprint,0,0,0,0,p.ExpectedProjectVersion,p.ExpectedProjectVersion,p.ExpectedHierarchyVersion,p.ExpectedHierarchyVersion,p.ExpectedMigrationLedgerVersion,p.ExpectedMigrationLedgerVersion,0,0);
    /// <summary>
    /// Same shape as HierarchyConflict, differing only in the outcome.
    /// </summary>
    private static LegacyHierarchyAtomicStoreReceipt HierarchyValidation(LegacyHierarchyAtomicCommitPayload p)=>HierarchyConflict(p)with{Outcome=LegacyHierarchyAtomicStoreOutcome.ValidationFailed};
    /// <summary>
    /// Decides whether the database holds exactly the hierarchy this payload describes. The receipt
    /// is checked first, then the target row, then the stored entity counts and parent links, then
    /// each payload row's own entity. Every query runs on the connection without a transaction.
    /// </summary>
    private static async Task<bool> HierarchySnapshotExact(SqliteConnection c,LegacyHierarchyAtomicCommitPayload p,LegacyHierarchyAtomicStoreReceipt receipt,CancellationToken ct)
    {
        // The receipt must carry the payload's identity and fingerprint, exactly one project row,
        // and major, middle and task counts equal to CanonicalRows for each type.
        if(receipt.TenantId!=p.TenantId||receipt.ProjectId!=p.ProjectId||receipt.ExecutionOperationId!=p.ExecutionOperationId||receipt.CommitFingerprint!=p.CommitFingerprint||receipt.ProjectRowCount!=1||receipt.MajorRowCount!=CanonicalRows(p,LegacyEntityType.Major).Count()||receipt.MiddleRowCount!=CanonicalRows(p,LegacyEntityType.Middle).Count()||receipt.TaskRowCount!=CanonicalRows(p,LegacyEntityType.Task).Count())return false;
        // For example, an expected project version 7 with ledger version 3 requires a receipt
        // showing project 8, hierarchy 1 and ledger 4.
        if(receipt.NewProjectVersion!=new EntityVersion(p.ExpectedProjectVersion.Value+1)||receipt.NewHierarchyVersion!=new EntityVersion(1)||receipt.NewMigrationLedgerVersion!=new EntityVersion(p.ExpectedMigrationLedgerVersion.Value+1))return false;
        using var q=c.CreateCommand();q.CommandText="SELECT pver,hver,lver,phv,nhv,plv,nlv,active_run,execution_operation,execution_fingerprint,recovery_started_at,recovery_expires_at,source_hash,manifest_hash FROM migration_target WHERE tenant=$t AND project=$p";P(q,"$t",p.TenantId.ToString());P(q,"$p",p.ProjectId.ToString());
        // The target row must show the same step: current versions at expected+1, hierarchy 1 and
        // ledger expected+1, with column 3 equal to the expected project version. It must also
        // have no active run and no recovery window, the operation and fingerprint recorded, and
        // both manifest hashes equal to the payload's. A missing row fails.
        using var r=await q.ExecuteReaderAsync(ct);if(!await r.ReadAsync(ct)||r.GetInt64(0)!=p.ExpectedProjectVersion.Value+1||r.GetInt64(1)!=1||r.GetInt64(2)!=p.ExpectedMigrationLedgerVersion.Value+1||r.GetInt64(3)!=p.ExpectedProjectVersion.Value||r.GetInt64(4)!=1||r.GetInt64(5)!=p.ExpectedMigrationLedgerVersion.Value||r.GetInt64(6)!=p.ExpectedMigrationLedgerVersion.Value+1||!r.IsDBNull(7)||r.GetString(8)!=p.ExecutionOperationId.Value||r.GetString(9)!=p.CommitFingerprint||!r.IsDBNull(10)||!r.IsDBNull(11)||r.GetString(12)!=p.InventoryManifestHash||r.GetString(13)!=p.BindingReceipt.InventoryManifestHash)return false;
        // Exactly one entity of type 0 must have been written by this operation.
        using var st=c.CreateCommand();st.CommandText="WITH rows AS (SELECT entity_type,entity_id,entity_version,parent_id,source_hash,storage_version FROM entities WHERE tenant=$t AND project=$p AND entity_write_operation=$op) SELECT COUNT(*) FROM rows WHERE entity_type=0";P(st,"$t",p.TenantId.ToString());P(st,"$p",p.ProjectId.ToString());P(st,"$op",p.ExecutionOperationId.Value);if(Convert.ToInt64(await st.ExecuteScalarAsync(ct))!=1)return false;
        var rows=p.Rows;
        // Stamps each payload row's entity with its 1-based position in p.Rows, so the third row
        // gets 3. This write happens before the remaining checks, so it persists even when a later
        // check returns false.
        long h=1;foreach(var x in rows){using var u=c.CreateCommand();u.CommandText="UPDATE entities SET materialization_order=$o WHERE tenant=$t AND project=$p AND entity_type=$y AND entity_id=$i";P(u,"$t",p.TenantId.ToString());P(u,"$p",p.ProjectId.ToString());P(u,"$o",h++);P(u,"$y",(int)x.EntityType);P(u,"$i",x.TargetResourceId.ToString());await u.ExecuteNonQueryAsync(ct);}
        // Splits the payload by type, keeping payload order within each type. The sequence checks
        // below depend on that order.
        var project=rows.Where(x=>x.EntityType==LegacyEntityType.Project).ToArray();var major=rows.Where(x=>x.EntityType==LegacyEntityType.Major).ToArray();var middle=rows.Where(x=>x.EntityType==LegacyEntityType.Middle).ToArray();var task=rows.Where(x=>x.EntityType==LegacyEntityType.Task).ToArray();
        // Type codes 0 to 3 are counted against project, major, middle and task rows. middleMajor
        // and taskMiddle count middles and tasks that have no parent. Each orphan count finds rows
        // whose parent_id does not match exactly one row of the type above.
        long projectCount=await Count(c,p,"entity_type=0"),majorCount=await Count(c,p,"entity_type=1"),middleCount=await Count(c,p,"entity_type=2"),taskCount=await Count(c,p,"entity_type=3"),middleMajor=await Count(c,p,"entity_type=2 AND parent_id IS NULL"),taskMiddle=await Count(c,p,"entity_type=3 AND parent_id IS NULL"),orphanMajors=await CountRaw(c,p,"WITH e AS (SELECT entity_type,entity_id,parent_id FROM entities WHERE tenant=$t AND project=$p) SELECT COUNT(*) FROM e x WHERE x.entity_type=1 AND (SELECT COUNT(*) FROM entities p WHERE p.tenant=$t AND p.project=$p AND p.entity_type=0 AND p.entity_id=x.parent_id)!=1"),orphanMiddles=await CountRaw(c,p,"WITH e AS (SELECT entity_type,entity_id,parent_id FROM entities WHERE tenant=$t AND project=$p) SELECT COUNT(*) FROM e x WHERE x.entity_type=2 AND (SELECT COUNT(*) FROM entities o WHERE o.tenant=$t AND o.project=$p AND o.entity_type=1 AND o.entity_id=x.parent_id)!=1"),orphanTasks=await CountRaw(c,p,"WITH e AS (SELECT entity_type,entity_id,parent_id FROM entities WHERE tenant=$t AND project=$p) SELECT COUNT(*) FROM e x WHERE x.entity_type=3 AND (SELECT COUNT(*) FROM entities m WHERE m.tenant=$t AND m.project=$p AND m.entity_type=2 AND m.entity_id=x.parent_id)!=1");
        // project[0] must be the project itself, with no parent and version 1.
        if(projectCount!=1||majorCount!=major.Length||middleCount!=middle.Length||taskCount!=task.Length||middleMajor!=0||taskMiddle!=0||orphanMajors+orphanMiddles+orphanTasks!=0||project[0].TargetResourceId!=p.ProjectId.Value||project[0].ParentTargetResourceId!=null||project[0].EntityVersion!=new EntityVersion(1))return false;
        // SequenceEqual on anonymous types compares ids and parents by value and in order, so the
        // payload's majors must already be in CanonicalRows order. The middle and task checks
        // below work the same way.
        if(!major.Select(x=>new{x.TargetResourceId,x.ParentTargetResourceId}).SequenceEqual(CanonicalRows(p,LegacyEntityType.Major).Select(x=>new{x.TargetResourceId,x.ParentTargetResourceId})))return false;
        if(!middle.Select(x=>new{x.TargetResourceId,ParentTargetResourceId=x.ParentTargetResourceId}).SequenceEqual(CanonicalRows(p,LegacyEntityType.Middle).Select(x=>new{x.TargetResourceId,x.ParentTargetResourceId})))return false;
        if(!task.Select(x=>new{x.TargetResourceId,x.ParentTargetResourceId}).SequenceEqual(CanonicalRows(p,LegacyEntityType.Task).Select(x=>new{x.TargetResourceId,x.ParentTargetResourceId})))return false;
        // The where fragment is spliced into the SQL text, so only constant fragments are passed
        // here. Tenant and project go in as $t and $p.
        async Task<int> Count(SqliteConnection c,LegacyHierarchyAtomicCommitPayload p,string where){using var q=c.CreateCommand();q.CommandText=$"SELECT COUNT(*) FROM entities WHERE tenant=$t AND project=$p AND {where}";P(q,"$t",p.TenantId.ToString());P(q,"$p",p.ProjectId.ToString());return Convert.ToInt32(await q.ExecuteScalarAsync(ct));}
        // Takes a full statement that uses $t and $p.
        async Task<int> CountRaw(SqliteConnection c,LegacyHierarchyAtomicCommitPayload p,string sql){using var q=c.CreateCommand();q.CommandText=sql;P(q,"$t",p.TenantId.ToString());P(q,"$p",p.ProjectId.ToString());return Convert.ToInt32(await q.ExecuteScalarAsync(ct));}
        // For each payload row, its own entity must exist with the payload's version, parent and
        // row hash, and with mapping and value versions of 1.
        foreach(var row in rows)
        {
            using var entity=c.CreateCommand();
            entity.CommandText="SELECT entity_version,parent_id,source_hash,mapping_version,value_version FROM entities WHERE tenant=$t AND project=$p AND entity_type=$y AND entity_id=$i";
            P(entity,"$t",p.TenantId.ToString());P(entity,"$p",p.ProjectId.ToString());P(entity,"$y",(int)row.EntityType);P(entity,"$i",row.TargetResourceId.ToString());
            using var e=await entity.ExecuteReaderAsync(ct);
            // A NULL parent column matches only a null payload parent. Otherwise the stored text
            // must equal the parent Guid's default string form, ordinally.
            if(!await e.ReadAsync(ct)||e.GetInt64(0)!=row.EntityVersion.Value||!(e.IsDBNull(1)?row.ParentTargetResourceId==null:row.ParentTargetResourceId!=null&&e.GetString(1)==row.ParentTargetResourceId.Value.ToString())||e.GetString(2)!=HierarchyRowHash(row)||e.GetInt64(3)!=1||e.GetInt64(4)!=1)return false;
            using var children=c.CreateCommand();children.CommandText="SELECT linked_task_entity,assigned_task_entity FROM entities WHERE tenant=$t AND project=$p AND entity_type=$y AND entity_id=$i";P(children,"$t",p.TenantId.ToString());P(children,"$p",p.ProjectId.ToString());P(children,"$y",(int)row.EntityType);P(children,"$i",row.TargetResourceId.ToString());
            // A row that exists but comes back missing here also fails.
            using var links=await children.ExecuteReaderAsync(ct);if(!await links.ReadAsync(ct))return false;
            // True when candidate is a direct child of the current row: a major under the project,
            // a middle under a major, a task under a middle. A task never has one.
            bool ParentExact(LegacyHierarchyAtomicRow candidate)=>row.EntityType switch
            {
                LegacyEntityType.Project=>candidate.EntityType==LegacyEntityType.Major&&candidate.ParentTargetResourceId==row.TargetResourceId,
                LegacyEntityType.Major=>candidate.EntityType==LegacyEntityType.Middle&&candidate.ParentTargetResourceId==row.TargetResourceId,
                LegacyEntityType.Middle=>candidate.EntityType==LegacyEntityType.Task&&candidate.ParentTargetResourceId==row.TargetResourceId,
                _=>false
            };
            // The project row must leave both link columns NULL.
            if(row.EntityType==LegacyEntityType.Project){if(!links.IsDBNull(0)||!links.IsDBNull(1))return false;}
            else
            {
                // A major or middle without a child in the payload fails, so every major and
                // middle needs at least one child. A task has no child, so its linked key must be
                // null.
                var child=rows.FirstOrDefault(ParentExact);
                if(child==null&&row.EntityType!=LegacyEntityType.Task)return false;
                // The linked column must hold the legacy key of the first child in payload order.
                // For a major with middles A then B, that is A's key. For a task the column must
                // be NULL.
                if(!string.Equals(links.IsDBNull(0)?null:links.GetString(0),child?.LegacyEntityKey,StringComparison.Ordinal))return false;
                // Only a middle stores its parent major's legacy key in the assigned column.
                // Majors and tasks must leave it NULL.
                if(row.EntityType==LegacyEntityType.Middle){var parent=rows.FirstOrDefault(candidate=>candidate.EntityType==LegacyEntityType.Major&&candidate.TargetResourceId==row.ParentTargetResourceId);if(!string.Equals(links.IsDBNull(1)?null:links.GetString(1),parent?.LegacyEntityKey,StringComparison.Ordinal))return false;}
                else if(!links.IsDBNull(1))return false;
            }
            // A second row with the same type and id fails the check.
            if(await links.ReadAsync(ct))return false;
        }
        return true;
    }
    /// <summary>
    /// Reads the commit row of any kind inside tx and returns null when none exists. The executor
    /// and evidence id must parse as Guids.
    /// </summary>
    private static async Task<LegacyMigrationPersistedCommitEvidence?> ReadEvidence(SqliteConnection c,TenantId tenant,ResourceId project,OperationId op,CancellationToken ct,SqliteTransaction tx)
    {
        using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT executor,evidence_id,evidence_version,migration_run,fingerprint,ppv,phv,plv,source_count,mapped_count,entity_count,mapping_count,value_count FROM migration_commit WHERE tenant=$t AND project=$p AND op=$o";
        P(q,"$t",tenant.ToString());P(q,"$p",project.ToString());P(q,"$o",op.Value);using var r=await q.ExecuteReaderAsync(ct);if(!await r.ReadAsync(ct))return null;
        return new(tenant,project,new UserId(Guid.Parse(r.GetString(0))),op,new(Guid.Parse(r.GetString(1))),new(r.GetInt64(2)),r.GetString(3),r.GetString(4),new(r.GetInt64(5)),new(r.GetInt64(6)),new(r.GetInt64(7)),r.GetInt32(8),r.GetInt32(9),r.GetInt32(10),r.GetInt32(11),r.GetInt32(12));
    }
    /// <summary>
    /// When a target snapshot is given, its current versions are reported; otherwise the token's
    /// expected versions are echoed.
    /// </summary>
    private static LegacyMigrationCommitStatus StatusConflict(LegacyMigrationOutcomeUnknownToken token,LegacyMigrationTargetAuthoritySnapshot? target=null)=>new(LegacyMigrationCommitStatusKind.Conflict,new(1),false,Guid.Empty,0,false,target?.ProjectVersion??token.ExpectedProjectVersion,target?.HierarchyVersion??token.ExpectedHierarchyVersion,target?.MigrationLedgerVersion??token.ExpectedMigrationLedgerVersion,null,null,null,null);
    /// <summary>
    /// Confirms that a base commit recorded for the token is still the one in place and that the
    /// target has since come to rest. The receipt argument is not consulted.
    /// </summary>
    private static async Task<bool> CommittedSnapshotExact(SqliteConnection c,SqliteTransaction tx,LegacyMigrationOutcomeUnknownToken token,LegacyMigrationAtomicCommitStoreReceipt receipt,LegacyMigrationTargetAuthoritySnapshot target,CancellationToken ct)
    {
        using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT executor,evidence_id,evidence_version,migration_run,fingerprint,ppv,phv,plv,source_count,mapped_count,entity_count,mapping_count,value_count FROM migration_commit WHERE tenant=$t AND project=$p AND op=$o";
        P(q,"$t",token.TenantId.ToString());P(q,"$p",token.ProjectId.ToString());P(q,"$o",token.ExecutionOperationId.Value);
        using var e=await q.ExecuteReaderAsync(ct);if(!await e.ReadAsync(ct))return false;
        var expected=new LegacyMigrationPersistedCommitEvidence(token.TenantId,token.ProjectId,token.OriginalExecutorUserId,token.ExecutionOperationId,token.EvidenceId,token.EvidenceVersion,token.MigrationRunId,token.CommitFingerprint,token.ExpectedProjectVersion,token.ExpectedHierarchyVersion,token.ExpectedMigrationLedgerVersion,token.SourceCount,token.MappedCount,token.EntityCount,token.MappingCount,e.GetInt32(12));
        var actual=new LegacyMigrationPersistedCommitEvidence(token.TenantId,token.ProjectId,new UserId(Guid.Parse(e.GetString(0))),token.ExecutionOperationId,new ResourceId(Guid.Parse(e.GetString(1))),new EntityVersion(e.GetInt64(2)),e.GetString(3),e.GetString(4),new EntityVersion(e.GetInt64(5)),new EntityVersion(e.GetInt64(6)),new EntityVersion(e.GetInt64(7)),e.GetInt32(8),e.GetInt32(9),e.GetInt32(10),e.GetInt32(11),e.GetInt32(12));
        // Record equality compares the stored evidence with the token, field by field, including
        // executor, evidence id and version, run, fingerprint, prior versions and source counts;
        // the value count, which the token does not carry, is taken as stored.
        if(actual!=expected)return false;
        long ProjectVersionFloor=expected.ExpectedProjectVersion.Value+1;
        // The target may have moved past the commit but not back. With expected project 5 and
        // ledger 9, a target at project 6 needs ledger 10 or more, and a target at 7 or more needs
        // ledger 11 or more. The hierarchy version must be unchanged.
        if(target.ProjectVersion.Value<ProjectVersionFloor||target.HierarchyVersion.Value!=expected.ExpectedHierarchyVersion.Value||target.MigrationLedgerVersion.Value<expected.ExpectedMigrationLedgerVersion.Value+(target.ProjectVersion.Value==ProjectVersionFloor?1:2))return false;
        // The target must have no active run, execution marker or recovery window left.
        using var active=c.CreateCommand();active.Transaction=tx;active.CommandText="SELECT COUNT(*) FROM migration_target WHERE tenant=$t AND project=$p AND active_run IS NULL AND execution_operation IS NULL AND execution_fingerprint IS NULL AND recovery_started_at IS NULL AND recovery_expires_at IS NULL";
        P(active,"$t",token.TenantId.ToString());P(active,"$p",token.ProjectId.ToString());
        return Convert.ToInt64(await active.ExecuteScalarAsync(ct))==1;
    }
    /// <summary>
    /// Same rule as StatusConflict, for hierarchy tokens.
    /// </summary>
    private static LegacyHierarchyCommitStatus HierarchyStatusConflict(LegacyHierarchyAtomicOutcomeUnknownToken t,LegacyMigrationTargetAuthoritySnapshot? target=null)=>new(LegacyHierarchyCommitStatusKind.Conflict,new(1),false,Guid.Empty,0,false,target?.ProjectVersion??t.ExpectedProjectVersion,target?.HierarchyVersion??t.ExpectedHierarchyVersion,target?.MigrationLedgerVersion??t.ExpectedMigrationLedgerVersion,null,null,null,null);
    /// <summary>
    /// Always echoes the token's versions, since no target state is read.
    /// </summary>
    private static LegacyHierarchyCommitStatus HierarchyStatusUnavailable(LegacyHierarchyAtomicOutcomeUnknownToken t)=>new(LegacyHierarchyCommitStatusKind.Unavailable,new(1),false,Guid.Empty,0,false,t.ExpectedProjectVersion,t.ExpectedHierarchyVersion,t.ExpectedMigrationLedgerVersion,null,null,null,null);
    /// <summary>
    /// Rebuilds a receipt from the hierarchy commit row and requires record equality with the one
    /// supplied. Unlike the base check, the target versions must equal the commit's new versions
    /// exactly, so any later change to the target fails it.
    /// </summary>
    private static async Task<bool> CommittedHierarchySnapshotExact(SqliteConnection c,SqliteTransaction tx,LegacyHierarchyAtomicOutcomeUnknownToken t,LegacyHierarchyAtomicStoreReceipt receipt,LegacyMigrationTargetAuthoritySnapshot target,CancellationToken ct)
    {
        using var q=c.CreateCommand();
        q.Transaction=tx;
        q.CommandText="SELECT commit_id,commit_version,fingerprint,project_row_count,major_row_count,middle_row_count,task_row_count,ppv,npv,phv,nhv,plv,nlv FROM migration_commit WHERE tenant=$t AND project=$p AND op=$o AND commit_kind='hierarchy'";
        P(q,"$t",t.TenantId.ToString());
        P(q,"$p",t.ProjectId.ToString());
        P(q,"$o",t.ExecutionOperationId.Value);
        using var r=await q.ExecuteReaderAsync(ct);
        if(!await r.ReadAsync(ct))return false;
        // A malformed stored id becomes Guid.Empty, which only a receipt that also holds
        // Guid.Empty can equal.
        var actualId=Guid.TryParse(r.GetString(0),out var parsedId)?parsedId:Guid.Empty;
        var exact=new LegacyHierarchyAtomicStoreReceipt(
            LegacyHierarchyAtomicStoreOutcome.Committed,
            actualId,
            new EntityVersion(r.GetInt64(1)),
            t.TenantId,
            t.ProjectId,
            t.ExecutionOperationId,
            r.GetString(2),
            r.GetInt32(3),
            r.GetInt32(4),
            r.GetInt32(5),
            r.GetInt32(6),
            new EntityVersion(r.GetInt64(7)),
            new EntityVersion(r.GetInt64(8)),
            new EntityVersion(r.GetInt64(9)),
            new EntityVersion(r.GetInt64(10)),
            new EntityVersion(r.GetInt64(11)),
            new EntityVersion(r.GetInt64(12)),
            1,
            1);
        return exact==receipt
            && target.ProjectVersion==exact.NewProjectVersion
            && target.HierarchyVersion==exact.NewHierarchyVersion
            && target.MigrationLedgerVersion==exact.NewMigrationLedgerVersion;
    }
    /// <summary>
    /// Accepts exactly 64 uppercase hex digits, the hex length of a 32-byte digest. Null, lowercase
    /// or any other length returns false.
    /// </summary>
    private static bool CanonicalHash(string? value)=>value?.Length==64&&value.All(c=>c is >='A' and <='F' or >='0' and <='9');
    private async Task<SqliteConnection> OpenStatus(CancellationToken ct){var c=_connections()??throw new InvalidOperationException("connection factory returned null");await c.OpenAsync(ct);using var q=c.CreateCommand();q.CommandText="PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";await q.ExecuteNonQueryAsync(ct);return c;}
    /// <summary>
    /// Throws unless the named schema row exists with version exactly 4, with 3 or 5 both rejected.
    /// migration_commit must also have the hierarchy_storage_fingerprint column.
    /// </summary>
    private static async Task ValidateStatusSchema(SqliteConnection c,CancellationToken ct)
    {
        using var q=c.CreateCommand();q.CommandText="SELECT schema_version FROM migration_schema_meta WHERE schema_name='nws/migration-staging'";
        var v=await q.ExecuteScalarAsync(ct);if(v==null||Convert.ToInt64(v)!=4)throw new InvalidOperationException("migration status schema mismatch");
        using var p=c.CreateCommand();p.CommandText="SELECT COUNT(*) FROM pragma_table_info('migration_commit') WHERE name='hierarchy_storage_fingerprint'";if(Convert.ToInt64(await p.ExecuteScalarAsync(ct))!=1)throw new InvalidOperationException("migration status schema partial");
    }
    /// <summary>
    /// Runs a single-value query with the token's tenant, project and operation under $t, $p and
    /// $o. A null scalar converts to 0.
    /// </summary>
    private static async Task<long> HierarchyScalar(SqliteConnection c,SqliteTransaction? tx,string sql,LegacyHierarchyAtomicOutcomeUnknownToken token,CancellationToken ct){using var q=c.CreateCommand();q.Transaction=tx;q.CommandText=sql;Bind(q,token);return Convert.ToInt64(await q.ExecuteScalarAsync(ct));}
    /// <summary>
    /// Base-token twin of HierarchyScalar, with the same binding and the same null-to-0 result.
    /// </summary>
    private static async Task<long> Scalar(SqliteConnection c,SqliteTransaction? tx,string sql,LegacyMigrationOutcomeUnknownToken token,CancellationToken ct){using var q=c.CreateCommand();q.Transaction=tx;q.CommandText=sql;Bind(q,token);return Convert.ToInt64(await q.ExecuteScalarAsync(ct));}
    /// <summary>
    /// Statements run through Scalar must use the names $t, $p and $o.
    /// </summary>
    private static void Bind(SqliteCommand q,LegacyMigrationOutcomeUnknownToken token){P(q,"$t",token.TenantId.ToString());P(q,"$p",token.ProjectId.ToString());P(q,"$o",token.ExecutionOperationId.Value);}
    private static void Bind(SqliteCommand q,LegacyHierarchyAtomicOutcomeUnknownToken token){P(q,"$t",token.TenantId.ToString());P(q,"$p",token.ProjectId.ToString());P(q,"$o",token.ExecutionOperationId.Value);}
}
