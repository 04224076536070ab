/*
 * Saves an expense claim through ExpenseClaimCommandService with a real SQLite auth database and
 * claim store in a temporary folder. Each login pairs a local session issued for this app's id
 * with one shared central context. BrokerExpenseClaimAuthority turns a login into the actor
 * session that the editor and the service use. The test checks three outcomes: the admin's claim
 * is committed, a plain user's claim is refused, and the admin's own session is refused once
 * revoked.
 */
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;
using Microsoft.Data.Sqlite;
using ProgressBoard;
using ProgressBoard.Application.DailyReports;
using ProgressBoard.Infrastructure.DailyReports;
using ProgressBoard.Views.Project;

namespace Suite.Tests.P010_ProgressBoard.Application;

public sealed class ExpenseClaimTests : IDisposable
{
    private const string AppId = "brilevio.progressboard";
    /// <summary>
    /// Each test instance gets its own folder. Dispose clears the SQLite pools first, because
    /// pooled connections can still hold the database files open and block the delete.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("p010-expense-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task AnExpenseIsSentWithTheSignedInSession_AndRefusedOnceTheSessionIsRevokedOrWithoutTheGrant()
    {
        var db = new AuthDatabase(Path.Combine(root, "auth"), "landeria.db");
        db.Initialize();
        var users = new UserRepository(db);
        var sessions = new SqliteAuthSessionAuthority(db);
        // Every login below shares this central context, and each claim is filed under its tenant.
        var central = new CentralSessionContext
        {
            SessionHandle = "central-1", TenantId = Guid.NewGuid(), UserId = Guid.NewGuid(), DeviceId = Guid.NewGuid(),
            SessionGeneration = 1, DeviceGeneration = 1, ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1),
        };
        // Issues a one-hour session for the given user in the auth database and wraps it with the
        // central context and the session authority.
        ResolvedLogin SignIn(StoredUser user) =>
            new(user, sessions.Issue(user.Id, AppId, TimeSpan.FromHours(1)), central, sessions, [], Environment.ProcessId);
        var admin = users.Create("boss@example.test", "上田", UserRole.Admin, "Correct-Horse-9", DateTime.UtcNow);
        var store = new SqliteExpenseClaimStore($"Data Source={Path.Combine(root, "expense-claims.db")}");
        // Builds a submitted claim of 1200 with fresh ids, so only the user id differs between
        // calls.
        ExpenseClaimSaveRequest Claim(int userId) => new(central.TenantId, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            userId, 0, Guid.NewGuid(), "立替", 1200m, "駐車場代", ExpenseClaimStatus.Submitted);

        // What the composition hands the editor: the signed-in actor session, for the claim's tenant.
        var login = SignIn(admin);
        var authority = new BrokerExpenseClaimAuthority(login);
        var session = authority.Session()!;
        // The editor accepts writes only when it is given the signed-in session.
        Assert.True(new ExpenseEditorViewModel { TenantId = central.TenantId, ExpenseId = Guid.NewGuid(), DailyReportId = Guid.NewGuid(),
            ProjectId = Guid.NewGuid(), TaskId = Guid.NewGuid(), UserId = admin.Id, ActorSession = session }.CanWrite);
        var sent = await new ExpenseClaimCommandService(store, authority).SaveAsync(session, Claim(admin.Id), CancellationToken.None);
        Assert.Equal(ExpenseClaimSaveOutcome.Committed, sent.Outcome);
        Assert.Single(await store.ListByUserAsync(central.TenantId, admin.Id, CancellationToken.None));

        var worker = users.Create("worker@example.test", "田中", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
        // The worker's login differs from the admin's only in the user and its role, and that
        // alone leads to the refusal.
        var withoutGrant = new BrokerExpenseClaimAuthority(SignIn(worker));
        Assert.Equal(ExpenseClaimSaveOutcome.AuthorizationDenied, (await new ExpenseClaimCommandService(store, withoutGrant)
            .SaveAsync(withoutGrant.Session()!, Claim(worker.Id), CancellationToken.None)).Outcome);

        // After revoking the admin's handle, the same session object that committed before is
        // refused, so authority is checked again on each save.
        sessions.Revoke(login.Session.Handle);
        Assert.Equal(ExpenseClaimSaveOutcome.AuthorizationDenied,
            (await new ExpenseClaimCommandService(store, authority).SaveAsync(session, Claim(admin.Id), CancellationToken.None)).Outcome);
    }
}
