/*
 * Checks two SQLite stores in a per-test temporary folder. The first test makes the daily report
 * revision service store a first revision and refuse a second revision based on the same version.
 * The second test makes the expense claim store commit a request, report an identical resend as a
 * replay and refuse a changed request that carries the same version as before. Reading back
 * confirms that only the first write is kept.
 */
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.DailyReports;
using ProgressBoard.Infrastructure.DailyReports;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class DailyReportStoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010-daily-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections keep the database files open, so the pools are cleared before
        // the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task RevisionIsStoredAndACollidingRevisionRefused()
    {
        var db = Path.Combine(root, "daily-reports.db");
        var service = new DailyReportRevisionTransactionService(new SqliteDailyReportRevisionStore($"Data Source={db}"));
        var tenant = Guid.NewGuid();
        var report = Guid.NewGuid();
        // Each request starts from version 0 with a new id, so the second one collides with the
        // first.
        DailyReportRevisionSaveRequest Request(string body) => new(tenant, report, 0, Guid.NewGuid(), body,
            Array.Empty<DailyReportRevisionPart>(), null, Guid.Empty, Array.Empty<DailyReportRevisionReference>()) { Subject = "配筋", UserId = 7 };

        var first = await service.SaveAsync(Request("午前に配筋を終えた"), CancellationToken.None);
        var colliding = await service.SaveAsync(Request("別の人が同じ版から"), CancellationToken.None);

        Assert.IsType<DailyReportRevisionTransactionReady>(first);
        Assert.IsType<DailyReportRevisionTransactionConflict>(colliding);
        var stored = await new SqliteDailyReportRevisionStore($"Data Source={db}").ReadAsync(tenant, report, CancellationToken.None);
        // Only the first revision is stored: the pointer is at version 1 and there is one
        // snapshot.
        Assert.Equal(1, stored.Pointer.CurrentVersion);
        Assert.Equal("午前に配筋を終えた", Assert.Single(stored.Snapshots).Body);
    }

    [Fact]
    public async Task ExpenseClaimIsStoredReplayedAndAStaleVersionRefused()
    {
        var store = new SqliteExpenseClaimStore($"Data Source={Path.Combine(root, "expense-claims.db")}");
        var request = new ExpenseClaimSaveRequest(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 7,
            0, Guid.NewGuid(), "現金", 1200m, "駐車場", ExpenseClaimStatus.Submitted);

        var saved = await store.SaveAsync(request, CancellationToken.None);
        // The identical request keeps its operation id and is reported as Replayed rather than
        // written again.
        var replay = await store.SaveAsync(request, CancellationToken.None);
        // A new operation id with the same other fields is judged against the stored version 1 and
        // refused.
        var stale = await store.SaveAsync(request with { OperationId = Guid.NewGuid(), Amount = 900m }, CancellationToken.None);

        Assert.Equal(ExpenseClaimSaveOutcome.Committed, saved.Outcome);
        Assert.Equal(ExpenseClaimSaveOutcome.Replayed, replay.Outcome);
        Assert.Equal(ExpenseClaimSaveOutcome.Conflict, stale.Outcome);
        var read = await store.ReadAsync(request.TenantId, request.ExpenseId, CancellationToken.None);
        // Version 1 and amount 1200 remain, so neither the replay nor the stale request changed
        // the row.
        Assert.Equal((1L, 1200m), (read!.Version, read.Amount));
    }
}
