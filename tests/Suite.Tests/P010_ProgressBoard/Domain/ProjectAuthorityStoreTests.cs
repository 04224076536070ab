using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Project;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Infrastructure.Project;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class ProjectAuthorityStoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010-authority-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task ReservationIsIssuedOnceAndReplayedOrRefusedAfterwards()
    {
        var path = Path.Combine(root, "authority.db");
        var store = new SqliteProjectBasicInfoReservationStore(() => new SqliteConnection($"Data Source={path}"));
        var tenant = new TenantId(Guid.NewGuid());
        var actor = new UserId(Guid.NewGuid());
        var key = new ProjectBasicInfoReservationKey(tenant, actor, "project.create", new OperationId("op-1"), new string('A', 64));

        var first = await store.ReserveAsync(key, CancellationToken.None);
        var again = await store.ReserveAsync(key, CancellationToken.None);
        var other = await store.ReserveAsync(key with { IntentFingerprint = new string('B', 64) }, CancellationToken.None);

        Assert.Equal(ProjectBasicInfoReservationOutcome.Committed, first.Outcome);
        Assert.Equal(ProjectBasicInfoReservationOutcome.Replayed, again.Outcome);
        Assert.Equal(first.ProjectId, again.ProjectId);
        Assert.Equal(first.BasicInfoId, again.BasicInfoId);
        Assert.Equal(ProjectBasicInfoReservationOutcome.Conflict, other.Outcome);
        Assert.Equal(first.ProjectId, other.ProjectId);
    }
}
