using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Start;

/// <summary>
/// 利用者と権限: a code the administrator marks reaches the user at the next sign-in, where App.SignIn hands the
/// granted codes to the write checks (Permission.CanWriteTasksNow asks for PM.Task.Write).
/// </summary>
public sealed class PermissionGrantTests : IDisposable
{
    private const string AppId = "brilevio.progressboard";
    private readonly string root = Directory.CreateTempSubdirectory("p010-grant-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private bool CanWriteTasksAfterSignIn(AuthDatabase db, StoredUser user)
    {
        var local = Path.Combine(root, "local");
        var session = new SqliteAuthSessionAuthority(db).Issue(user.Id, AppId, TimeSpan.FromHours(12));
        var handoff = new BrilevioHandoffArgs { RequestId = Guid.NewGuid().ToString("N"), ParentPid = Environment.ProcessId };
        AuthenticatedAppLauncher.IssueHandoff(handoff, Environment.ProcessId, Environment.ProcessPath!, session, null, local);
        var login = HandoffLoginResolver.Resolve(HandoffLoginResolver.ToArguments(handoff), AppId, db.Folder, local)!;
        return login.User.Role == UserRole.Admin || login.GrantedPermissionCodes.Contains(Permission.TaskWritePermission);
    }

    [Fact]
    public void ATaskWriteGrantGivenByTheAdministratorLetsAGeneralUserWrite_AndRevokingItTakesItAway()
    {
        var db = new AuthDatabase(Path.Combine(root, "auth"), "landeria.db");
        db.Initialize();
        var user = new UserRepository(db).Create("bob@example.test", "Bob", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
        Assert.False(CanWriteTasksAfterSignIn(db, user));

        // What the permissions window does when the box is ticked and saved, then cleared and saved.
        new SqliteAuthSessionAuthority(db).SetPermissionGrant(user.Id, AppId, Permission.TaskWritePermission, true);
        Assert.True(CanWriteTasksAfterSignIn(db, user));
        new SqliteAuthSessionAuthority(db).SetPermissionGrant(user.Id, AppId, Permission.TaskWritePermission, false);
        Assert.False(CanWriteTasksAfterSignIn(db, user));
    }
}
