/*
 * Tests the SQLite legacy-migration store in two ways. The first test gives reconciliation an
 * unknown-outcome token whose expected versions equal an untouched target and expects a retry with
 * the same operation. The second test writes the target and entity rows of a committed project,
 * major, middle and task hierarchy directly. It then calls the store's private read-back check by
 * reflection and expects it to report the snapshot as exact. Dispose clears SQLite pools before
 * removing the temporary directory.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;
using ProgressBoard.Infrastructure.Migration;

namespace Suite.Tests.P010_ProgressBoard.Application;

public sealed class LegacyMigrationStoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010-migration-").FullName;

    sealed class AllowAll : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode) => AuthorizationDecision.Allow;
    }

    public void Dispose()
    {
        // Pooled connections keep the database file open, so they are released before the
        // directory is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task ACommitWhoseOutcomeIsUnknownAndNeverRanIsReconciledAsRetrySameOperation()
    {
        var store = new SqliteLegacyMigrationAtomicStore($"Data Source={Path.Combine(root, "migration.db")}");
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var target = new LegacyMigrationTargetAuthoritySnapshot(tenant, project, new EntityVersion(3), new EntityVersion(2), new EntityVersion(0), null);
        await store.InitializeTargetAsync(target);
        // Initialization must store the snapshot exactly as given.
        Assert.Equal(target, await store.ReadAsync(tenant, project, CancellationToken.None));

        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        // The token's expected project, hierarchy and ledger versions are copied from the target
        // just initialized, and nothing has written since. The stored state is therefore what it
        // was before the execution.
        var token = new LegacyMigrationOutcomeUnknownToken(tenant, project, session.User, new OperationId("exec-1"), new ResourceId(Guid.NewGuid()), new EntityVersion(1),
            "run-1", new string('A', 64), target.ProjectVersion, target.HierarchyVersion, target.MigrationLedgerVersion, 4, 4, 1, 1);
        var service = new LegacyMigrationCommitReconciliationService(new AllowAll(), store);

        var result = await service.ReconcileAsync(new LegacyMigrationCommitReconciliationRequest(session, new ResourceKey(tenant, project, project), token), CancellationToken.None);

        // Reconciliation must tell the caller to retry under the same operation id, "exec-1",
        // rather than start a new operation.
        Assert.Equal(new OperationId("exec-1"), Assert.IsType<LegacyMigrationCommitRetrySameOperation>(result).OperationId);
    }

    [Fact]
    public async Task ACommittedHierarchyWithAMajorMiddleAndTaskReadsBackAsExact()
    {
        // The payload can only be built inside ProgressBoard and nothing there writes the entities
        // table, so the rows a committed hierarchy leaves are written here and the store's
        // read-back check is called directly.
        var db = $"Data Source={Path.Combine(root, "hierarchy.db")}";
        var (tenant, project, op) = (new TenantId(Guid.NewGuid()), new ResourceId(Guid.NewGuid()), new OperationId("exec-h"));
        await new SqliteLegacyMigrationAtomicStore(db).InitializeTargetAsync(new(tenant, project, new(8), new(1), new(4), null));
        Guid major = Guid.NewGuid(), middle = Guid.NewGuid(), task = Guid.NewGuid();
        // A chain of four rows, each with version 1. The project has no parent, and the major,
        // middle and task each point to the row before them.
        LegacyHierarchyAtomicRow[] rows = [new(LegacyEntityType.Project, "P", project.Value, null, new(1)), new(LegacyEntityType.Major, "L", major, project.Value, new(1)),
            new(LegacyEntityType.Middle, "M", middle, major, new(1)), new(LegacyEntityType.Task, "S", task, middle, new(1))];
        // Creates the object without running any constructor and sets each named auto-property's
        // backing field by reflection. Properties left unnamed keep their default values.
        T Fill<T>(params (string Name, object Value)[] values) { var o = RuntimeHelpers.GetUninitializedObject(typeof(T)); foreach (var (n, v) in values) typeof(T).GetField($"<{n}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(o, v); return (T)o; }
        // The payload expects project version 7 and ledger version 3. It carries commit
        // fingerprint "F" and manifest hash "H", and these values must agree with the rows written
        // below.
        var payload = Fill<LegacyHierarchyAtomicCommitPayload>(("TenantId", tenant), ("ProjectId", project), ("ExecutionOperationId", op), ("CommitFingerprint", "F"), ("ExpectedProjectVersion", new EntityVersion(7)),
            ("ExpectedMigrationLedgerVersion", new EntityVersion(3)), ("InventoryManifestHash", "H"), ("BindingReceipt", Fill<LegacyMigrationInventoryBoundReceipt>(("InventoryManifestHash", "H"))), ("Rows", rows));
        var store = typeof(SqliteLegacyMigrationAtomicStore);
        await using var c = new SqliteConnection(db); await c.OpenAsync();
        await using (var q = c.CreateCommand())
        {
            // Marks the target row with execution operation 'exec-h', fingerprint 'F' and hash
            // 'H', the same values as the payload and the receipt.
            q.CommandText = "UPDATE migration_target SET phv=7,nhv=1,plv=3,nlv=4,execution_operation='exec-h',execution_fingerprint='F',source_hash='H',manifest_hash='H'";
            foreach (var (row, i) in rows.Select((r, i) => (r, i)))
            {
                // Appends one INSERT per row to the same command text. Each insert gets its own
                // hash parameter $h0 to $h3. The major and middle rows also carry the next row's
                // legacy key, and the middle row carries 'L'.
                q.CommandText += $";INSERT INTO entities VALUES($t,$p,{(int)row.EntityType},'{row.TargetResourceId}',1,{(row.ParentTargetResourceId is { } parent ? $"'{parent}'" : "NULL")},$h{i},1,'exec-h',0,1,1,{(i is 1 or 2 ? $"'{rows[i + 1].LegacyEntityKey}'" : "NULL")},{(i == 2 ? "'L'" : "NULL")})";
                // Each stored hash is computed by the store's own private row hash, so it equals
                // what the read-back check recomputes.
                q.Parameters.AddWithValue($"$h{i}", store.GetMethod("HierarchyRowHash", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [row]));
            }
            q.Parameters.AddWithValue("$t", tenant.ToString()); q.Parameters.AddWithValue("$p", project.ToString());
            await q.ExecuteNonQueryAsync();
        }
        // The receipt records project version 7 to 8 and ledger version 3 to 4, with one row of
        // each kind, which matches the payload's expectations.
        var receipt = new LegacyHierarchyAtomicStoreReceipt(LegacyHierarchyAtomicStoreOutcome.Committed, Guid.NewGuid(), new(1), tenant, project, op, "F", 1, 1, 1, 1, new(7), new(8), new(0), new(1), new(3), new(4), 1, 1);

        // The private static check is invoked on the open connection and returns a Task of bool
        // that must be awaited.
        var exact = (Task<bool>)store.GetMethod("HierarchySnapshotExact", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [c, payload, receipt, CancellationToken.None])!;

        Assert.True(await exact);
    }
}
