using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Start;

/// <summary>The checks App.SignIn joins: the launcher's hand-off, then the company mark of the folder.</summary>
public sealed class SignInTests : IDisposable
{
    private const string AppId = "brilevio.progressboard";
    private readonly string root = Directory.CreateTempSubdirectory("p010s-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void AStartWithoutHandoffIsRefused_AndAFolderMarkedForAnotherCompanyIsNotOpened()
    {
        var db = new AuthDatabase(Path.Combine(root, "auth"), "landeria.db");
        db.Initialize();
        var local = Path.Combine(root, "local");
        Assert.Null(HandoffLoginResolver.Resolve([], AppId, db.Folder, local));

        var user = new UserRepository(db).Create("bob@example.test", "Bob", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
        var session = new SqliteAuthSessionAuthority(db).Issue(user.Id, AppId, TimeSpan.FromHours(12));
        var central = new CentralSessionContext
        {
            SessionHandle = "central-1", TenantId = Guid.NewGuid(), UserId = Guid.NewGuid(), DeviceId = Guid.NewGuid(),
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1), OrganizationCode = "ORG-11112222", DataFolder = Path.Combine(root, "company"),
        };
        var handoff = new BrilevioHandoffArgs { RequestId = Guid.NewGuid().ToString("N"), ParentPid = Environment.ProcessId };
        AuthenticatedAppLauncher.IssueHandoff(handoff, Environment.ProcessId, Environment.ProcessPath!, session, central, local);
        var login = HandoffLoginResolver.Resolve(HandoffLoginResolver.ToArguments(handoff), AppId, db.Folder, local);
        Assert.NotNull(login);
        Assert.Equal(user.Id, login.User.Id);

        string company = login.CentralSession!.DataFolder!;
        Directory.CreateDirectory(company);
        Assert.Null(CompanyMarkGuard.Check(company, login.CentralSession.OrganizationCode));
        File.WriteAllText(Path.Combine(company, CompanyMarkGuard.FileName), "会社番号=ORG-99993333\r\n");
        Assert.Equal(CompanyMarkGuard.OtherCompanyText("ORG-99993333"), CompanyMarkGuard.Check(company, login.CentralSession.OrganizationCode));
        File.WriteAllText(Path.Combine(company, CompanyMarkGuard.FileName), "会社番号=org-11112222\n");
        Assert.Null(CompanyMarkGuard.Check(company, login.CentralSession.OrganizationCode));
        File.WriteAllText(Path.Combine(company, CompanyMarkGuard.FileName), "会社番号=\n");
        Assert.Equal(CompanyMarkGuard.UnreadableText, CompanyMarkGuard.Check(company, login.CentralSession.OrganizationCode));
    }
}
