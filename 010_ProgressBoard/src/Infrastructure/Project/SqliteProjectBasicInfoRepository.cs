/*
 * Creates a project and its basic-info record in SQLite, keyed by tenant and operation id, so that
 * a repeated request changes nothing. Each create runs in one serializable transaction. It first
 * checks the commit ledger: an existing entry yields Replayed or Conflict, and otherwise the
 * project, basic-info, ACL and ledger rows are inserted together. Named fault points can abort the
 * transaction at set steps. GetAsync reads a record back through the ledger join, and
 * CompensateCreateAsync deletes one committed create only when its ledger entry matches exactly.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Project;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Infrastructure.Project;

/// <summary>Transaction-scoped idempotency/commit; replay installs no data.</summary>
public sealed class SqliteProjectBasicInfoRepository : IProjectBasicInfoRepositoryConformanceCandidate, IProjectBasicInfoAtomicRepository
{
    /// <summary>
    /// Each public operation calls this for a new connection and disposes it when done.
    /// </summary>
    private readonly Func<SqliteConnection> factory;
    public SqliteProjectBasicInfoRepository(Func<SqliteConnection> connectionFactory) { this.factory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

    /// <summary>
    /// Runs the candidate create with no fault point and maps its outcome; OutcomeUnknown and any
    /// other value become Unavailable. Both versions in the receipt are fixed at 1, matching the
    /// version literal the project insert writes.
    /// </summary>
    async Task<ProjectBasicInfoCreateStoreReceipt> IProjectBasicInfoAtomicRepository.CreateAsync(ProjectBasicInfoCreateKey key, ProjectBasicInfoAggregate aggregate, CancellationToken ct)
    {
        var r = await CreateAsync(new ProjectBasicInfoRepositoryCreateCommand(key, aggregate), ProjectBasicInfoRepositoryFaultPoint.None, ct);
        var outcome = r.Outcome switch { ProjectBasicInfoRepositoryCandidateOutcome.Committed => ProjectBasicInfoCreateStoreOutcome.Committed, ProjectBasicInfoRepositoryCandidateOutcome.Replayed => ProjectBasicInfoCreateStoreOutcome.Replayed, ProjectBasicInfoRepositoryCandidateOutcome.Conflict => ProjectBasicInfoCreateStoreOutcome.Conflict, _ => ProjectBasicInfoCreateStoreOutcome.Unavailable };
        return new ProjectBasicInfoCreateStoreReceipt(outcome, r.ProjectId, r.BasicInfoId, r.AggregateFingerprint, new EntityVersion(1), new EntityVersion(1));
    }

    public async ValueTask<ProjectBasicInfoRepositoryCreateReceipt> CreateAsync(ProjectBasicInfoRepositoryCreateCommand command, ProjectBasicInfoRepositoryFaultPoint faultPoint, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(command);
        ct.ThrowIfCancellationRequested();
        var a = command.Aggregate; var k = command.Key;
        // A tenant mismatch, a creator other than the acting user, or an empty operation id
        // returns Conflict with sequence 0 before any connection is opened.
        if (a.TenantId != k.TenantId || a.CreatorUserId != k.ActorUserId || k.OperationId.Value.Length == 0) return Receipt(ProjectBasicInfoRepositoryCandidateOutcome.Conflict, a, 0);
        // Opening and schema setup happen before the transaction begins, so the tables exist for
        // the ledger read.
        await using var c = factory(); await SqliteConnectionOpen.EnsureOpenAsync(c, ct); SqliteProjectAuthoritySchema.Ensure(c);
        // The ledger check and every insert share this transaction, so either all rows are
        // committed or none are.
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // An InjectedFault rolls back and returns OutcomeUnknown, and a SqliteException (such as a
        // key clash on insert) rolls back and returns Conflict, both with sequence 0. Rollback
        // uses CancellationToken.None so a cancelled token cannot skip it.
        try
        {
            Fault(faultPoint, ProjectBasicInfoRepositoryFaultPoint.BeforeActiveCommonUserValidation);
            // The ledger is looked up by tenant and operation id only, so a different payload
            // under the same operation id is still found here.
            var prior = ReadLedger(c, tx, k.TenantId, k.OperationId.Value);
            // A prior entry commits the read-only transaction and writes nothing. The result is
            // Replayed only if fingerprint, project id and basic-info id all match; otherwise it
            // is Conflict. The receipt carries the stored sequence.
            if (prior is not null) { await tx.CommitAsync(ct); return Receipt(prior.Value.Fingerprint == a.Fingerprint && prior.Value.ProjectId == a.ProjectId.Value && prior.Value.BasicInfoId == a.BasicInfoId.Value ? ProjectBasicInfoRepositoryCandidateOutcome.Replayed : ProjectBasicInfoRepositoryCandidateOutcome.Conflict, a, prior.Value.Sequence); }
            Fault(faultPoint, ProjectBasicInfoRepositoryFaultPoint.AfterActiveCommonUserValidation); Fault(faultPoint, ProjectBasicInfoRepositoryFaultPoint.BeforePhysicalWrite);
            // The project row is filled by position, and its column order must match the table. $n
            // is the project id in "N" form (32 hex digits, no hyphens), while $p uses the
            // hyphenated "D" form.
            Exec(c, tx, "INSERT INTO project VALUES($t,$p,$n,$name,'','B',NULL,NULL,$end,'UTC',1,'Active',$at,$u,$at,$u)", a, ("$n", a.ProjectId.Value.ToString("N")), ("$name", a.ProjectName), ("$end", a.PlannedEndDate.ToString("O")));
            Exec(c, tx, "INSERT INTO project_basic_info VALUES($t,$p,$b,$u,$customer,$master,$mv,$start,$end,$at,1,$fp)", a, ("$b", a.BasicInfoId.Value.ToString("D")), ("$customer", a.CustomerAuthorityId), ("$master", a.MasterItemId.Value.ToString("D")), ("$mv", a.MasterVersion.Value), ("$start", a.PlannedStartDate.ToString("O")), ("$end", a.PlannedEndDate.ToString("O")), ("$fp", a.Fingerprint));
            // Writes one ACL row per initial grant, using the grant's capability code. An
            // aggregate with no grants writes none.
            foreach (var g in a.InitialBasicInfoAclGrants) Exec(c, tx, "INSERT INTO project_acl VALUES($t,$p,$b,$u,$cap)", a, ("$b", a.BasicInfoId.Value.ToString("D")), ("$cap", g.CapabilityCode));
            Fault(faultPoint, ProjectBasicInfoRepositoryFaultPoint.AfterPhysicalWrite);
            // The ledger row is written last among the inserts, so a fault at any earlier point
            // leaves no ledger entry for a later replay to find.
            Exec(c, tx, "INSERT INTO project_commit_ledger(tenant_id,operation_id,command_code,actor_user_id,project_id,basic_info_id,aggregate_fingerprint,committed_at_utc) VALUES($t,$op,$cmd,$u,$p,$b,$fp,$at)", a, ("$op", k.OperationId.Value), ("$cmd", k.CommandCode), ("$b", a.BasicInfoId.Value.ToString("D")), ("$fp", a.Fingerprint));
            // last_insert_rowid returns the rowid of the ledger insert just above, and that value
            // becomes the receipt's sequence.
            Fault(faultPoint, ProjectBasicInfoRepositoryFaultPoint.BeforeReadback); var sequence = LastSequence(c, tx); Fault(faultPoint, ProjectBasicInfoRepositoryFaultPoint.DuringCommit);
            await tx.CommitAsync(ct);
            // With AfterCommitResponse the data is already committed, but the caller is told
            // OutcomeUnknown.
            return Receipt(faultPoint == ProjectBasicInfoRepositoryFaultPoint.AfterCommitResponse ? ProjectBasicInfoRepositoryCandidateOutcome.OutcomeUnknown : ProjectBasicInfoRepositoryCandidateOutcome.Committed, a, sequence);
        }
        catch (InjectedFault) { await tx.RollbackAsync(CancellationToken.None); return Receipt(ProjectBasicInfoRepositoryCandidateOutcome.OutcomeUnknown, a, 0); }
        catch (SqliteException) { await tx.RollbackAsync(CancellationToken.None); return Receipt(ProjectBasicInfoRepositoryCandidateOutcome.Conflict, a, 0); }
    }
    /// <summary>
    /// Returns null when no row matches, including when the project and basic info exist without a
    /// matching ledger row.
    /// </summary>
    public async ValueTask<ProjectBasicInfoStoredSnapshot?> GetAsync(TenantId tenant, ResourceId project, ResourceId basic, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await using var c = factory(); await SqliteConnectionOpen.EnsureOpenAsync(c, ct); SqliteProjectAuthoritySchema.Ensure(c);
        await using var q = c.CreateCommand(); q.CommandText = "SELECT p.name,b.creator_user_id,b.customer_authority_id,b.master_item_id,b.master_version,b.planned_start_date,b.planned_end_date,b.created_at_utc,p.version,b.version,b.aggregate_fingerprint,l.commit_sequence FROM project p JOIN project_basic_info b ON b.tenant_id=p.tenant_id AND b.project_id=p.project_id JOIN project_commit_ledger l ON l.tenant_id=p.tenant_id AND l.project_id=p.project_id AND l.basic_info_id=b.basic_info_id WHERE p.tenant_id=$t AND p.project_id=$p AND b.basic_info_id=$b"; Bind(q, tenant, project, basic);
        await using var r = await q.ExecuteReaderAsync(ct); if (!await r.ReadAsync(ct)) return null;
        // The ACL in the snapshot is not read from project_acl. It is always the creator's
        // BasicInfo.Read and BasicInfo.Write grants, and the member list is always empty.
        var creator = new UserId(Guid.Parse(r.GetString(1))); var acl = new[] { new ProjectBasicInfoAclGrant(creator, basic, "BasicInfo.Read"), new ProjectBasicInfoAclGrant(creator, basic, "BasicInfo.Write") };
        // Dates and the timestamp are parsed from the ISO strings the create stored. The last
        // field is the ledger commit sequence.
        return new ProjectBasicInfoStoredSnapshot(tenant, project, basic, creator, r.GetString(0), r.GetString(2), new ResourceId(Guid.Parse(r.GetString(3))), new EntityVersion(r.GetInt64(4)), DateOnly.Parse(r.GetString(5)), DateOnly.Parse(r.GetString(6)), DateTimeOffset.Parse(r.GetString(7)), new EntityVersion(r.GetInt64(8)), new EntityVersion(r.GetInt64(9)), r.GetString(10), acl, Array.Empty<UserId>(), r.GetInt64(11));
    }
    /// <summary>
    /// Clears every Microsoft.Data.Sqlite connection pool in the process, so later calls open fresh
    /// physical connections.
    /// </summary>
    public ValueTask RestartAsync(CancellationToken ct) { ct.ThrowIfCancellationRequested(); SqliteConnection.ClearAllPools(); return ValueTask.CompletedTask; }
    /// <summary>
    /// Returns true only when exactly one ledger row matches every key field and the fingerprint
    /// and all deletes then commit. A count other than one, or any exception, rolls back and
    /// returns false.
    /// </summary>
    public async Task<bool> CompensateCreateAsync(ProjectBasicInfoCreateKey key, ResourceId projectId, ResourceId basicInfoId, string fingerprint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); await using var c = factory(); await SqliteConnectionOpen.EnsureOpenAsync(c, ct);
        SqliteProjectAuthoritySchema.Ensure(c);
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            using (var q = c.CreateCommand())
            {
                q.Transaction = tx;
                q.CommandText = "SELECT COUNT(*) FROM project_commit_ledger WHERE tenant_id=$t AND operation_id=$op AND actor_user_id=$u AND command_code=$cmd AND project_id=$p AND basic_info_id=$b AND aggregate_fingerprint=$fp";
                BindCompensation(q, key, projectId, basicInfoId, fingerprint);
                if (Convert.ToInt32(await q.ExecuteScalarAsync(ct)) != 1)
                {
                    await tx.RollbackAsync(CancellationToken.None);
                    return false;
                }
            }
            // Dependent ACL, basic-info and member rows are deleted before the project row. The
            // ledger and reservation rows go last in the same transaction, so a failure keeps the
            // ledger entry for a retry.
            string[] statements =
            {
                "DELETE FROM project_acl WHERE tenant_id=$t AND project_id=$p AND basic_info_id=$b",
                "DELETE FROM project_basic_info WHERE tenant_id=$t AND project_id=$p AND basic_info_id=$b AND aggregate_fingerprint=$fp",
                "DELETE FROM project_member WHERE tenant_id=$t AND project_id=$p",
                "DELETE FROM project WHERE tenant_id=$t AND project_id=$p",
                "DELETE FROM project_commit_ledger WHERE tenant_id=$t AND operation_id=$op AND project_id=$p AND basic_info_id=$b AND aggregate_fingerprint=$fp",
                "DELETE FROM project_creation_reservation WHERE tenant_id=$t AND operation_id=$op AND actor_user_id=$u AND command_code=$cmd AND project_id=$p AND basic_info_id=$b"
            };
            foreach (var sql in statements)
            {
                using var q = c.CreateCommand();
                q.Transaction = tx;
                q.CommandText = sql;
                // All seven parameters are bound to every statement, whether or not that statement
                // uses each one.
                BindCompensation(q, key, projectId, basicInfoId, fingerprint);
                await q.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
            return true;
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            return false;
        }
    }

    /// <summary>
    /// Ids are bound in "D" form to match the create path, so the WHERE clauses compare like
    /// strings.
    /// </summary>
    private static void BindCompensation(SqliteCommand q, ProjectBasicInfoCreateKey key, ResourceId project, ResourceId basic, string fingerprint)
    {
        q.Parameters.AddWithValue("$t", key.TenantId.Value.ToString("D"));
        q.Parameters.AddWithValue("$op", key.OperationId.Value);
        q.Parameters.AddWithValue("$u", key.ActorUserId.Value.ToString("D"));
        q.Parameters.AddWithValue("$cmd", key.CommandCode);
        q.Parameters.AddWithValue("$p", project.Value.ToString("D"));
        q.Parameters.AddWithValue("$b", basic.Value.ToString("D"));
        q.Parameters.AddWithValue("$fp", fingerprint);
    }
    private sealed class InjectedFault : Exception { }
    /// <summary>
    /// Throws only when the caller's fault point equals this step, so FaultPoint.None never throws.
    /// </summary>
    private static void Fault(ProjectBasicInfoRepositoryFaultPoint actual, ProjectBasicInfoRepositoryFaultPoint at) { if (actual == at) throw new InjectedFault(); }
    /// <summary>
    /// Builds the candidate receipt from the aggregate's ids and fingerprint plus the given
    /// sequence.
    /// </summary>
    private static ProjectBasicInfoRepositoryCreateReceipt Receipt(ProjectBasicInfoRepositoryCandidateOutcome o, ProjectBasicInfoAggregate a, long s) => new(o, a.ProjectId, a.BasicInfoId, a.Fingerprint, s);
    /// <summary>
    /// Binds the shared parameters $t, $p, $u and $at before the per-statement values. $at is the
    /// creation time converted to UTC in round-trip "O" form.
    /// </summary>
    private static void Exec(SqliteConnection c, SqliteTransaction tx, string sql, ProjectBasicInfoAggregate a, params (string, object)[] values)
    { using var q = c.CreateCommand(); q.Transaction = tx; q.CommandText = sql; q.Parameters.AddWithValue("$t", a.TenantId.Value.ToString("D")); q.Parameters.AddWithValue("$p", a.ProjectId.Value.ToString("D")); q.Parameters.AddWithValue("$u", a.CreatorUserId.Value.ToString("D")); q.Parameters.AddWithValue("$at", a.CreatedAtUtc.ToUniversalTime().ToString("O")); foreach (var v in values) q.Parameters.AddWithValue(v.Item1, v.Item2); q.ExecuteNonQuery(); }
    /// <summary>
    /// Returns null when no ledger row exists for the tenant and operation id; otherwise it returns
    /// the sequence, both ids parsed as Guids, and the fingerprint.
    /// </summary>
    private static (long Sequence, Guid ProjectId, Guid BasicInfoId, string Fingerprint)? ReadLedger(SqliteConnection c, SqliteTransaction tx, TenantId t, string op)
    { using var q = c.CreateCommand(); q.Transaction = tx; q.CommandText = "SELECT commit_sequence,project_id,basic_info_id,aggregate_fingerprint FROM project_commit_ledger WHERE tenant_id=$t AND operation_id=$op"; q.Parameters.AddWithValue("$t", t.Value.ToString("D")); q.Parameters.AddWithValue("$op", op); using var r = q.ExecuteReader(); if (!r.Read()) return null; return (r.GetInt64(0), Guid.Parse(r.GetString(1)), Guid.Parse(r.GetString(2)), r.GetString(3)); }
    private static long LastSequence(SqliteConnection c, SqliteTransaction tx) { using var q = c.CreateCommand(); q.Transaction = tx; q.CommandText = "SELECT last_insert_rowid()"; return Convert.ToInt64(q.ExecuteScalar()); }
    /// <summary>
    /// Binds tenant, project and basic-info ids in "D" form for the GetAsync query.
    /// </summary>
    private static void Bind(SqliteCommand q, TenantId t, ResourceId p, ResourceId b) { q.Parameters.AddWithValue("$t", t.Value.ToString("D")); q.Parameters.AddWithValue("$p", p.Value.ToString("D")); q.Parameters.AddWithValue("$b", b.Value.ToString("D")); }
}
