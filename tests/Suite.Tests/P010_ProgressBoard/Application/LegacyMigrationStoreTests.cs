using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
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
        Assert.Equal(target, await store.ReadAsync(tenant, project, CancellationToken.None));

        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var token = new LegacyMigrationOutcomeUnknownToken(tenant, project, session.User, new OperationId("exec-1"), new ResourceId(Guid.NewGuid()), new EntityVersion(1),
            "run-1", new string('A', 64), target.ProjectVersion, target.HierarchyVersion, target.MigrationLedgerVersion, 4, 4, 1, 1);
        var service = new LegacyMigrationCommitReconciliationService(new AllowAll(), store);

        var result = await service.ReconcileAsync(new LegacyMigrationCommitReconciliationRequest(session, new ResourceKey(tenant, project, project), token), CancellationToken.None);

        Assert.Equal(new OperationId("exec-1"), Assert.IsType<LegacyMigrationCommitRetrySameOperation>(result).OperationId);
    }
}
