/*
 * Covers what sign-in relies on. The launcher issues a session and writes a hand-off into a local
 * folder, and HandoffLoginResolver turns the hand-off arguments back into a login.
 * CompanyMarkGuard compares a company folder's mark file with the session's organization code.
 * Permission grants stored by SqliteAuthSessionAuthority appear in the codes of the next login.
 * Each test gets a fresh database in its own temporary folder, and SignIn issues a new session on
 * every call, so signing in again is how a grant change is seen.
 */
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Start;

/// <summary>
/// The checks App.SignIn joins: the launcher's hand-off, then the company mark of the folder; and the
/// permission codes the sign-in hands to the write checks (Permission.CanWriteTasksNow asks for PM.Task.Write).
/// </summary>
public sealed class SignInTests : IDisposable
{
    private const string AppId = "brilevio.progressboard";
    private readonly string root = Directory.CreateTempSubdirectory("p010s-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private AuthDatabase Database()
    {
        var db = new AuthDatabase(Path.Combine(root, "auth"), "landeria.db");
        // Initialize runs before any repository or session authority uses the database.
        db.Initialize();
        return db;
    }

    /// <summary>The launcher's hand-off of a new session for the user, resolved as App.SignIn resolves it.</summary>
    private ResolvedLogin? SignIn(AuthDatabase db, StoredUser user, CentralSessionContext? central = null)
    {
        var local = Path.Combine(root, "local");
        // The session is tied to the user and this app id for 12 hours, and Resolve below is asked
        // for the same app id.
        var session = new SqliteAuthSessionAuthority(db).Issue(user.Id, AppId, TimeSpan.FromHours(12));
        var handoff = new BrilevioHandoffArgs { RequestId = Guid.NewGuid().ToString("N"), ParentPid = Environment.ProcessId };
        // The current process id and path are passed, matching the ParentPid set in the hand-off
        // above.
        AuthenticatedAppLauncher.IssueHandoff(handoff, Environment.ProcessId, Environment.ProcessPath!, session, central, local);
        // The hand-off is turned into arguments by ToArguments and resolved against the database
        // folder and the same local folder it was written to.
        return HandoffLoginResolver.Resolve(HandoffLoginResolver.ToArguments(handoff), AppId, db.Folder, local);
    }

    [Fact]
    public void AStartWithoutHandoffIsRefused_AndAFolderMarkedForAnotherCompanyIsNotOpened()
    {
        var db = Database();
        // With no arguments at all, Resolve returns null instead of a login.
        Assert.Null(HandoffLoginResolver.Resolve([], AppId, db.Folder, Path.Combine(root, "local")));

        var user = new UserRepository(db).Create("bob@example.test", "Bob", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
        var central = new CentralSessionContext
        {
            SessionHandle = "central-1", TenantId = Guid.NewGuid(), UserId = Guid.NewGuid(), DeviceId = Guid.NewGuid(),
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1), OrganizationCode = "ORG-11112222", DataFolder = Path.Combine(root, "company"),
        };
        var login = SignIn(db, user, central);
        Assert.NotNull(login);
        Assert.Equal(user.Id, login.User.Id);

        string company = login.CentralSession!.DataFolder!;
        Directory.CreateDirectory(company);
        // With no mark file yet the check returns null, which lets the folder be opened.
        Assert.Null(CompanyMarkGuard.Check(company, login.CentralSession.OrganizationCode));
        File.WriteAllText(Path.Combine(company, CompanyMarkGuard.FileName), "会社番号=ORG-99993333\r\n");
        // A mark naming another organization returns the refusal text built for the code found in
        // the file.
        Assert.Equal(CompanyMarkGuard.OtherCompanyText("ORG-99993333"), CompanyMarkGuard.Check(company, login.CentralSession.OrganizationCode));
        File.WriteAllText(Path.Combine(company, CompanyMarkGuard.FileName), "会社番号=org-11112222\n");
        // The comparison ignores letter case and accepts a bare LF line end.
        Assert.Null(CompanyMarkGuard.Check(company, login.CentralSession.OrganizationCode));
        File.WriteAllText(Path.Combine(company, CompanyMarkGuard.FileName), "会社番号=\n");
        // An empty code after the key counts as unreadable, neither a match nor a mismatch.
        Assert.Equal(CompanyMarkGuard.UnreadableText, CompanyMarkGuard.Check(company, login.CentralSession.OrganizationCode));
    }

    [Fact]
    public void ATaskWriteGrantGivenByTheAdministratorLetsAGeneralUserWrite_AndRevokingItTakesItAway()
    {
        var db = Database();
        var user = new UserRepository(db).Create("bob@example.test", "Bob", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
        // Each call signs in afresh, so it reflects the grant as stored at that moment.
        bool CanWriteTasksAfterSignIn() => SignIn(db, user)!.GrantedPermissionCodes.Contains(Permission.TaskWritePermission);
        Assert.False(CanWriteTasksAfterSignIn());

        // What the permissions window does when the box is ticked and saved, then cleared and saved.
        new SqliteAuthSessionAuthority(db).SetPermissionGrant(user.Id, AppId, Permission.TaskWritePermission, true);
        Assert.True(CanWriteTasksAfterSignIn());
        new SqliteAuthSessionAuthority(db).SetPermissionGrant(user.Id, AppId, Permission.TaskWritePermission, false);
        Assert.False(CanWriteTasksAfterSignIn());
    }
}
