/*
 * Covers the launcher's decisions and the services it calls. These include which app ids the menu
 * shows for local or central sign-in, the double-press gate, and launching a manifest's executable
 * with a hand-off. They also include the mail-only keep-running rule, idle re-sign-in, own
 * password change, deleted sessions and users, start-up gates, the sign-in policy gateway, the
 * diagnostic-done watch, and server-backed update, question and chat calls. Most tests build a
 * throwaway auth database in a temp folder. Those that change environment variables or statics
 * save and restore them, and two classes join a shared collection so they run one at a time with
 * other tests that set the same variables.
 */
using System.Net;
using System.Text;
using AltaRo;
using AltaRo.Wpf;
using EvbeVia;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace Suite.Tests.P002_EvbeVia;

public class LauncherTests
{
    [Fact]
    public void Menu_ShowsTheServersAppsForACentralSession_ElseTheLocalPermission_AndItsNotices()
    {
        var root = Directory.CreateTempSubdirectory("evbevia-menu-").FullName;
        try
        {
            var db = new AuthDatabase(root);
            db.Initialize();
            // Create returns the stored user, whose Id keys every permission check and session
            // below.
            var user = new UserRepository(db).Create("staff@example.test", "Staff", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
            var authority = new SqliteAuthSessionAuthority(db);
            // Denying partnerboard locally is what the local-only menu below shows: only the two
            // apps still allowed are listed.
            authority.SetAppPermission(user.Id, "brilevio.partnerboard", false);
            Func<string, bool> local = id => authority.IsAppAllowed(user.Id, id);
            // A fixed instant keeps the session-expiry comparisons repeatable.
            var now = DateTimeOffset.Parse("2026-12-13T09:00:00Z");

            Assert.Equal(["brilevio.progressboard", "brilevio.pc-diagnostic"], EvbeVia.Program.VisibleAppIds(local, null, now));
            var central = new CentralSessionContext
            {
                SessionHandle = "h1", TenantId = Guid.NewGuid(), UserId = Guid.NewGuid(), ExpiresAtUtc = now.AddHours(1),
                AuthorizedAppCodes = ["pc-diagnostic", "customer-mail-ai", "partner-management"]
            };
            // With a valid central session the server's app codes decide the menu, each mapped to
            // an app id. The local denial of partnerboard no longer hides it, and progressboard,
            // which the server does not grant, is gone. The result's order differs from the order
            // of the codes given.
            Assert.Equal(["brilevio.partnerboard", "brilevio.customer-mail-ai", "brilevio.pc-diagnostic"], EvbeVia.Program.VisibleAppIds(local, central, now));
            // Once the session has expired the menu is empty; it does not fall back to the local
            // permission list.
            Assert.Empty(EvbeVia.Program.VisibleAppIds(local, central, now.AddHours(2)));
            // A session carrying only a handle and an expiry gives the local list again, not an
            // empty one.
            Assert.Equal(["brilevio.progressboard", "brilevio.pc-diagnostic"],
                EvbeVia.Program.VisibleAppIds(local, new CentralSessionContext { SessionHandle = "h1", ExpiresAtUtc = now.AddHours(1) }, now));

            // True for the diagnostic alone; false once another app is added or when the list is
            // empty.
            Assert.True(EvbeVia.Program.OnlyFreeApps(["brilevio.pc-diagnostic"]));
            Assert.False(EvbeVia.Program.OnlyFreeApps(["brilevio.pc-diagnostic", "brilevio.progressboard"]));
            Assert.False(EvbeVia.Program.OnlyFreeApps([]));
            // The level is chosen from the wording of the contract text: a stopped contract gives
            // Danger, a days-remaining warning gives Caution, and the plain thank-you gives Info.
            Assert.Equal(NoticeLevel.Danger, AdminNotices.ContractLevel("ご契約は停止しています"));
            Assert.Equal(NoticeLevel.Caution, AdminNotices.ContractLevel("ご契約の残りが 5 日です"));
            Assert.Equal(NoticeLevel.Info, AdminNotices.ContractLevel("ご利用ありがとうございます"));
            // The end date is written as year/month/day. A negative days-left value switches to
            // the ended wording and drops the remaining count.
            Assert.Equal("お試し：2027/01/31 まで（残り 3 日）", ContractLine.ForStaff("trial", new DateOnly(2027, 1, 31), 3));
            Assert.Equal("ご契約は 2026/12/01 で終わりました", ContractLine.ForStaff("paid", new DateOnly(2026, 12, 1), -1));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task Launch_RefusesASecondPressWithinTwoSeconds_AndStartsTheManifestsExeWithAHandoff()
    {
        var now = new DateTime(2026, 12, 13, 9, 0, 0, DateTimeKind.Utc);
        // The clock is passed in as a function, and the lambda captures the local now, so
        // reassigning now moves the gate's time.
        var gate = new OneAtATime(TimeSpan.FromSeconds(2), () => now);
        Assert.True(gate.TryEnter());
        Assert.False(gate.CanEnterNow);
        // Exit does not reopen the gate at once. At 1.5 s after the first entry a press is still
        // refused, and it is accepted only at 2.1 s, past the two-second window.
        gate.Exit();
        now = now.AddSeconds(1.5);
        Assert.False(gate.TryEnter());
        now = now.AddSeconds(0.6);
        Assert.True(gate.TryEnter());

        var root = Directory.CreateTempSubdirectory("evbevia-").FullName;
        try
        {
            var db = new AuthDatabase(Path.Combine(root, "auth"));
            db.Initialize();
            var user = new UserRepository(db).Create("staff@example.test", "Staff", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
            var authority = new SqliteAuthSessionAuthority(db);
            var app = Path.Combine(root, "app");
            Directory.CreateDirectory(Path.Combine(app, "A03"));
            // The manifest maps app ids to executables relative to the app folder. Partnerboard's
            // file is never created, so launching it must fail.
            File.WriteAllText(Path.Combine(app, AppLaunchManifest.FileName),
                """{"apps":[{"appId":"brilevio.progressboard","executableRelativePath":"A03/ProgressBoard"},{"appId":"brilevio.partnerboard","executableRelativePath":"A02/PartnerBoard"}]}""");
            var exe = Path.Combine(app, "A03", "ProgressBoard");
            // The executable is a shell script that writes the open variable and its own arguments
            // into ran.txt beside itself, which shows how the child was started. The Unix file
            // mode makes it runnable on Unix-like hosts.
            File.WriteAllText(exe, "#!/bin/sh\necho \"$IXVOFEN_A03_OPEN $*\" > \"$(dirname \"$0\")/ran.txt\"\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var manifest = AppLaunchManifest.Load(app);
            var local = Path.Combine(root, "local");

            // Launch issues a session for the app, starts the child and returns both. MasterOpen
            // is the value the child sees in its open variable.
            var (session, child) = AppInstallPlaces.Launch(manifest, app, authority, user.Id, "brilevio.progressboard", null, EvbeVia.Program.MasterOpen, local);
            await child.WaitForExitAsync();
            // The script writes one line; split on spaces, it gives the open value, the request
            // flag and the request id.
            var ran = File.ReadAllText(Path.Combine(app, "A03", "ran.txt")).Trim().Split(' ');
            // The first word comes from the child's environment and the second is the request
            // flag. The hand-off file named after the third word, the request id, must exist in
            // the local hand-off folder.
            Assert.Equal(["master", AuthenticatedAppLauncher.RequestArgument], ran[..2]);
            Assert.True(File.Exists(Path.Combine(local, "IXVOFEN", "handoff", ran[2] + ".json")));
            Assert.Equal("brilevio.progressboard", authority.Find(session.Handle)!.AppId);
            // The open variable is given only to the child; the test process's own environment
            // must not keep it after the launch.
            Assert.Null(Environment.GetEnvironmentVariable(EvbeVia.Program.A03OpenVariable));

            // Each refusal has its own exception type: a manifest entry whose file is missing
            // gives FileNotFoundException, an id absent from the manifest gives
            // InvalidDataException, and a locally denied app gives InvalidOperationException.
            Assert.Throws<FileNotFoundException>(() => AppInstallPlaces.Launch(manifest, app, authority, user.Id, "brilevio.partnerboard", null, null, local));
            Assert.Throws<InvalidDataException>(() => AppInstallPlaces.Launch(manifest, app, authority, user.Id, "brilevio.pc-diagnostic", null, null, local));
            authority.SetAppPermission(user.Id, "brilevio.progressboard", false);
            Assert.Throws<InvalidOperationException>(() => AppInstallPlaces.Launch(manifest, app, authority, user.Id, "brilevio.progressboard", null, null, local));
            // The highest version wins, and an entry with a null version does not.
            Assert.Equal("A01.0010.A0002", AppInstallPlaces.PickNewest(
                [("a", "A01.0009.A0005"), ("b", "A01.0010.A0002"), ("c", null)]));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void MailOnly_KeepsRunningOnlyForTheRememberedUserWithLocalPermission()
    {
        var dir = Directory.CreateTempSubdirectory("evbevia-mail-").FullName;
        // RememberFile is a static path, saved here and restored in finally so the real remember
        // file is not touched.
        var before = MailKeep.RememberFile;
        try
        {
            MailKeep.RememberFile = Path.Combine(dir, "user.txt");
            var db = new AuthDatabase(Path.Combine(dir, "auth"));
            db.Initialize();
            var user = new UserRepository(db).Create("staff@example.test", "Staff", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
            var authority = new SqliteAuthSessionAuthority(db);
            Func<int, bool> local = id => authority.IsAppAllowed(id, MailKeepRunner.MailAppId);
            // With no remembered user, mail-only mode does not keep running. It keeps running once
            // a user is remembered and that user's local permission for the mail app holds, and it
            // stops again when that permission is denied.
            Assert.False(MailKeep.KeepsRunning(local));
            MailKeep.Remember(user.Id);
            Assert.True(MailKeep.KeepsRunning(local));
            authority.SetAppPermission(user.Id, MailKeepRunner.MailAppId, false);
            Assert.False(MailKeep.KeepsRunning(local));
            Assert.Null(MailKeep.SyncLocalPermission(true, true));
            Assert.False(MailKeep.SyncLocalPermission(false, true));
        }
        finally { MailKeep.RememberFile = before; Directory.Delete(dir, true); }
    }

    [Fact]
    public void IdleSession_AsksForSignInAgainOnceTheDeadlinePasses_AfterProjectManagementCloses()
    {
        var now = DateTimeOffset.Parse("2026-12-13T09:00:00Z");
        // The deadline is a minute before now. Sign-in is asked for only when no
        // project-management window is open; otherwise it waits for the apps. Before the deadline,
        // with no deadline in the state, or with no state at all, the session is kept.
        var state = SessionGate.Read("""{"reloginAtUtc":"2026-12-13T08:59:00Z","reloginReason":"idle-90"}""");
        Assert.Equal(IdleReloginWatch.Step.Relogin, IdleReloginWatch.Decide(state, now, projectManagementOpen: false));
        Assert.Equal(IdleReloginWatch.Step.WaitForApps, IdleReloginWatch.Decide(state, now, projectManagementOpen: true));
        Assert.Equal(IdleReloginWatch.Step.Keep, IdleReloginWatch.Decide(state, now.AddMinutes(-5), false));
        Assert.Equal(IdleReloginWatch.Step.Keep, IdleReloginWatch.Decide(SessionGate.Read("{}"), now, false));
        Assert.Equal(IdleReloginWatch.Step.Keep, IdleReloginWatch.Decide(null, now, false));
    }

    [Fact]
    public void OwnPasswordChange_ChecksTheCurrentPasswordAndTheRules_ThenSignInTakesOnlyTheNewOne()
    {
        var root = Directory.CreateTempSubdirectory("evbevia-pass-").FullName;
        try
        {
            var db = new AuthDatabase(root);
            db.Initialize();
            var user = new UserRepository(db).Create("staff@example.test", "Staff", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
            var login = new DatabaseLogin(db);

            // A wrong current password gives exactly that one message, a too-short new password
            // gives at least one rule message, and success gives an empty list.
            Assert.Equal(["今のパスワードが違います。"], ChangeOwnPassword.Change(login, db, user, "Wrong-Horse-9", "Better-Horse-12"));
            Assert.NotEmpty(ChangeOwnPassword.Change(login, db, user, "Correct-Horse-9", "short"));
            Assert.Empty(ChangeOwnPassword.Change(login, db, user, "Correct-Horse-9", "Better-Horse-12"));

            // A fresh DatabaseLogin shows the change was stored: the new password signs in and the
            // old one is now a wrong password.
            var after = new DatabaseLogin(db);
            Assert.Equal(LoginResult.Success, after.Login("staff@example.test", "Better-Horse-12", out _).Result);
            Assert.Equal(LoginResult.WrongPassword, after.Login("staff@example.test", "Correct-Horse-9", out _).Result);
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Answers 200 with the given JSON only for requests to the one path and 404 for any other
    /// path, counting every call, so no network is used.
    /// </summary>
    sealed class Answer(string path, string json) : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Calls++;
            return Task.FromResult(request.RequestUri!.AbsolutePath == path
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    [Fact]
    public async Task DeletedSession_RaisesDeletedOnce_AndEmployeesDeletedElsewhereAreArchivedAndRemoved()
    {
        var texts = new List<string>();
        Action<string> seen = texts.Add;
        // Deleted is a static event, so the handler is detached in finally and cannot collect
        // texts from other tests.
        SessionGate.Deleted += seen;
        try
        {
            using var http = new HttpClient(new Answer("/api/v3/desktop/session-state", """{"sessionDeleted":true}""")) { BaseAddress = new Uri("http://server.invalid/") };
            // With no handle nothing is asked and null comes back. The deleted answer then arrives
            // twice, yet the event must fire only once.
            Assert.Null(await SessionGate.AskAsync(http, null, CancellationToken.None));
            Assert.True((await SessionGate.AskAsync(http, "h1", CancellationToken.None))!.Deleted);
            await SessionGate.AskAsync(http, "h1", CancellationToken.None);
            Assert.Equal([SessionGate.DeletedText], texts);
        }
        finally { SessionGate.Deleted -= seen; }

        // Blank entries in the hash list are dropped. A server that answers 404 for the path gives
        // null, not an empty list.
        using var users = new HttpClient(new Answer("/api/v3/desktop/deleted-users", """{"emailHashes":["ab12",""]}""")) { BaseAddress = new Uri("http://server.invalid/") };
        Assert.Equal(["ab12"], (await SessionGate.DeletedEmailHashesAsync(users, "h1", CancellationToken.None))!);
        using var down = new HttpClient(new Answer("/other", "{}")) { BaseAddress = new Uri("http://server.invalid/") };
        Assert.Null(await SessionGate.DeletedEmailHashesAsync(down, "h1", CancellationToken.None));

        var root = Directory.CreateTempSubdirectory("evbevia-gone-").FullName;
        try
        {
            var db = new AuthDatabase(root);
            db.Initialize();
            var repository = new UserRepository(db);
            var gone = repository.Create("Gone@example.test", "Gone", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
            repository.Create("me@example.test", "Me", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
            // Hashes are SHA-256 of the UTF-8 address in lowercase hex. The first is computed on
            // the lowercase form of a mixed-case stored address and then upper-cased, and it still
            // matches, so matching ignores case in both the hash and the address.
            string Hash(string mail) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(mail)));
            // The signed-in user's own address is passed. Although its hash is in the list, that
            // user is kept, so only one user is removed.
            Assert.Equal(1, LocalUserArchive.CleanUp(db, [Hash("gone@example.test").ToUpperInvariant(), Hash("me@example.test")],
                "me@example.test", DateTime.UtcNow));
            Assert.Equal(["me@example.test"], repository.GetAll().Select(u => u.UserName));
            // The removed user's stored name ends up in the single file in the archive folder
            // under the database root.
            Assert.Contains("Gone@example.test", File.ReadAllText(Directory.GetFiles(Path.Combine(root, "消した物")).Single()));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void StartGates_ZipTempAndUpdateMarker()
    {
        var temp = Path.GetTempPath();
        // Only the folder under the temp path whose name ends in .zip counts. An ordinary
        // subfolder of temp, and a .zip file at the drive root outside temp, do not.
        Assert.True(ZipRunCheck.IsInsideZipTemp(Path.Combine(temp, "Temp1_ixvofen.zip", "IXVOFEN"), temp));
        Assert.False(ZipRunCheck.IsInsideZipTemp(Path.Combine(temp, "ixvofen", "IXVOFEN"), temp));
        Assert.False(ZipRunCheck.IsInsideZipTemp(Path.Combine(Path.GetPathRoot(temp)!, "x.zip"), temp));

        var root = Directory.CreateTempSubdirectory("evbevia-upd-").FullName;
        try
        {
            var now = new DateTime(2026, 12, 13, 9, 0, 0, DateTimeKind.Utc);
            Assert.False(UpdateInProgress.Active(root, now));
            // The marker holds a process id and a round-trip UTC time. It counts as active two
            // minutes after being written but not 22 minutes after, so an old marker does not
            // block start-up.
            File.WriteAllText(Path.Combine(root, UpdateInProgress.Marker), $"123\n{now.AddMinutes(-2):O}");
            Assert.True(UpdateInProgress.Active(root, now));
            Assert.False(UpdateInProgress.Active(root, now.AddMinutes(20)));
        }
        finally { Directory.Delete(root, true); }
    }
}

public class LoginPolicyGatewayTests
{
    [Fact]
    public void SignInPolicy_IsLoadedAndSavedWithItsVersionCheck_AStaleVersionIsRefused()
    {
        var root = Directory.CreateTempSubdirectory("evbevia-policy-").FullName;
        try
        {
            var db = new AuthDatabase(root);
            db.Initialize();
            // canWrite decides whether Save may commit; the read-only gateway used further down
            // has its save refused.
            var gateway = new LoginPolicyGateway(db, canWrite: true);
            var first = gateway.Read();
            // A fresh database starts at 10 attempts, 30 minutes and version 0.
            Assert.Equal((10, 30, 0), (first.MaxFailedAttempts, first.LockoutMinutes, first.AuthPolicyVersion));

            var op = Guid.NewGuid();
            // The request carries the expected versions, all 0, and an operation id. The state
            // read back has the new values with each version moved to 1.
            var save = new AuthenticationPolicyUiSaveRequest(true, 5, 60, 0, 0, 0, op);
            var saved = gateway.Save(save);
            Assert.True(saved.Committed);
            Assert.Equal(new AuthenticationPolicyUiState(true, 5, 60, 1, 1, 1), new LoginPolicyGateway(db, false).Read());
            // Repeating the same operation id is reported as a replay and changes nothing; the
            // version stays at 1.
            var again = gateway.Save(save);
            Assert.True(again.Replayed);
            Assert.Equal(1, again.Current.AuthPolicyVersion);

            // A new operation id with the old expected versions is stale: it neither commits nor
            // replays, and the stored attempts stay at 5.
            var stale = gateway.Save(save with { MaxFailedAttempts = 7, OperationId = Guid.NewGuid() });
            Assert.False(stale.Committed || stale.Replayed);
            Assert.Equal(5, gateway.Read().MaxFailedAttempts);
            // The admin window's bounds: 1–100 attempts, 1–10080 minutes.
            Assert.False(gateway.Save(new(true, 101, 60, 1, 1, 1, Guid.NewGuid())).Committed);
            Assert.False(gateway.Save(new(true, 5, 10081, 1, 1, 1, Guid.NewGuid())).Committed);
            Assert.False(new LoginPolicyGateway(db, false).Save(new(true, 7, 60, 1, 1, 1, Guid.NewGuid())).Committed);
            // The bounds 1 and 10080 are accepted. The first and third versions move to 2, and the
            // message says sign-in will use 3 attempts and 120 minutes instead.
            var next = gateway.Save(new(true, 1, 10080, 1, 1, 1, Guid.NewGuid()));
            Assert.Equal(new AuthenticationPolicyUiState(true, 1, 10080, 2, 1, 2), next.Current);
            Assert.Contains("サインインでは 3 回・120 分として使います", next.Message);

            // The saved policy governs sign-in (the login window's DatabaseLogin over landeria.db) within the login
            // core's own limits: 1 attempt applies as 3, so the 3rd wrong password locks.
            new UserRepository(db).Create("bob@example.test", "Bob", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
            var login = new DatabaseLogin(db);
            // The first wrong password is not asserted. The second is still WrongPassword and the
            // third locks, which matches 1 attempt being applied as 3.
            login.Login("bob@example.test", "wrong", out _);
            Assert.Equal(LoginResult.WrongPassword, login.Login("bob@example.test", "wrong", out _).Result);
            Assert.Equal(LoginResult.Locked, login.Login("bob@example.test", "wrong", out _).Result);
        }
        finally { Directory.Delete(root, true); }
    }
}

/// <summary>Sets IXVOFEN_TEST_LOCAL, so it runs in the collection that owns that variable.</summary>
[Collection(Suite.Tests.P006_AltaRo.AltaRoRoot.Name)]
public class PcDiagnosticWatchTests
{
    [Fact]
    public void ADiagnosticRun_IsFinishedOnlyWhenTheDiagnosticWroteItsMarkDuringALongEnoughRun()
    {
        using var root = new Suite.Tests.P006_AltaRo.AltaRoRoot();
        var user = Guid.NewGuid();
        // The run started a minute ago. The mark path is derived from the user id alone.
        var run = new PcDiagnosticDone.Launch(user, DateTime.UtcNow.AddMinutes(-1));
        var mark = PcDiagnosticDone.MarkPath(user);
        // The launcher looks where the diagnostic (001) writes its mark for the user it was handed.
        Assert.Equal(Path.Combine(A12.PcDiagnostic.DiagnosticDoneMark.DefaultFolder(
            Environment.GetEnvironmentVariable(A12.PcDiagnostic.DiagnosticDoneMark.TestLocalEnvName)),
            A12.PcDiagnostic.DiagnosticDoneMark.FileName(user)), mark);
        // No mark exists yet, so the run is not finished.
        Assert.False(PcDiagnosticDone.CheckFinished(run, DateTime.UtcNow, true));

        Directory.CreateDirectory(Path.GetDirectoryName(mark)!);
        File.WriteAllText(mark, "調べ終えた日時=2026-12-13T09:00:00+09:00");
        Assert.True(PcDiagnosticDone.CheckFinished(run, DateTime.UtcNow, true));
        // The same mark with the third argument false does not count as finished.
        Assert.False(PcDiagnosticDone.CheckFinished(run, DateTime.UtcNow, false));
        // Here the mark was written before this run started, so the run does not count it even a
        // minute after its start.
        Assert.False(PcDiagnosticDone.CheckFinished(run with { StartedUtc = DateTime.UtcNow.AddMinutes(1) }, DateTime.UtcNow.AddMinutes(2), true));
        // An empty user id never matches the mark.
        Assert.False(PcDiagnosticDone.CheckFinished(run with { UserId = Guid.Empty }, DateTime.UtcNow, true));
    }
}

/// <summary>Sets BRILEVIO_SERVER_URL, so it runs in the collection that owns that variable.</summary>
[Collection(Suite.Tests.P006_AltaRo.AltaRoRoot.Name)]
public class LauncherServerTests
{
    [Fact]
    public async Task UpdateCheck_ReadsTheServersVersionAndDecidesTheBanner()
    {
        // Only the launcher routes are mapped on a bare web app, so the update check reads the
        // server's static version table.
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(["--urls", "http://127.0.0.1:0"]);
        await using var server = builder.Build();
        CentralServer.Routes.MapLauncher(server);
        await server.StartAsync();
        var before = Environment.GetEnvironmentVariable(NwsSettings.ServerUrlVariable);
        try
        {
            Environment.SetEnvironmentVariable(NwsSettings.ServerUrlVariable, server.Urls.First());
            // With no entry in the table, the check finds no version and there is no banner.
            Assert.Null(DesktopUpdate.NoticeFor(await DesktopUpdate.CheckAsync("A01.0010.A0003")));
            // DesktopVersions is static server state, so it is cleared in finally. A newer latest
            // version gives an Info banner naming it. Once the second version also exceeds the
            // running one, the banner becomes Caution, and running the latest version gives none.
            CentralServer.Routes.DesktopVersions["desktop"] = new("A01.0012.A0001", "A01.0009.A0000", null);
            var newer = DesktopUpdate.NoticeFor(await DesktopUpdate.CheckAsync("A01.0010.A0003"));
            Assert.Equal(NoticeLevel.Info, newer!.Level);
            Assert.Contains("A01.0012.A0001", newer.Title);
            CentralServer.Routes.DesktopVersions["desktop"] = new("A01.0012.A0001", "A01.0011.A0000", null);
            Assert.Equal(NoticeLevel.Caution, DesktopUpdate.NoticeFor(await DesktopUpdate.CheckAsync("A01.0010.A0003"))!.Level);
            Assert.Null(DesktopUpdate.NoticeFor(await DesktopUpdate.CheckAsync("A01.0012.A0001")));
            // Unparseable JSON and an unreachable server on port 1 both give null, so no banner is
            // shown.
            Assert.Null(DesktopUpdate.NoticeFor(DesktopUpdate.Read("not json", "A01.0010.A0003")));
            Environment.SetEnvironmentVariable(NwsSettings.ServerUrlVariable, "http://127.0.0.1:1");
            Assert.Null(await DesktopUpdate.CheckAsync("A01.0010.A0003"));
        }
        finally
        {
            CentralServer.Routes.DesktopVersions.Clear();
            Environment.SetEnvironmentVariable(NwsSettings.ServerUrlVariable, before);
            await server.StopAsync();
        }
    }

    /// <summary>
    /// Signs a user in centrally. The StoredUser carries only a name and a display name, and the
    /// result is assumed non-null.
    /// </summary>
    static async Task<CentralSessionContext> SignInAsync(string serverUrl, string userName)
    {
        using var http = new HttpClient();
        return (await CentralSignIn.SignInAsync(http, serverUrl, new StoredUser { UserName = userName, DisplayName = "Staff" }, "PC-1", CancellationToken.None))!;
    }

    [Fact]
    public async Task AQuestionSentWithF1_ComesBackInTheOwnRequestsList_UnderTheSignedInSession()
    {
        var server = CentralServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        try
        {
            var central = await SignInAsync(server.Urls.First(), "asker@launcher-questions.test");
            using var http = new HttpClient { BaseAddress = new Uri(server.Urls.First() + "/") };
            // The question is sent under the central session and must come back as the only, still
            // open, item in that session's own request list.
            Assert.True(await QuestionButton.SendAsync(http, central, "L10", "IXVOFEN メニュー", "メニューが開きません"));
            var item = Assert.Single((await AiRequestsUi.ReadAsync(http, central))!);
            Assert.Contains("メニューが開きません", item.Body);
            Assert.Equal("Open", item.Status);
        }
        finally { await server.StopAsync(); }
    }

    [Fact]
    public async Task TheAdminAiChat_AsksTheAiWithATokenForTheSignedInSession()
    {
        var server = CentralServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        // RescueEntry.AskAsync takes only the question, so the server URL and the session come
        // from the environment variable and the static handle provider, which are saved here and
        // restored in finally.
        var before = (Environment.GetEnvironmentVariable(NwsSettings.ServerUrlVariable), SessionGate.Handle);
        try
        {
            Environment.SetEnvironmentVariable(NwsSettings.ServerUrlVariable, server.Urls.First());
            var central = await SignInAsync(server.Urls.First(), "admin@launcher-chat.test");
            SessionGate.Handle = () => central.SessionHandle;
            // The chat answer must contain the question text.
            Assert.Contains("保存先を変えたい", await RescueEntry.AskAsync("保存先を変えたい"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(NwsSettings.ServerUrlVariable, before.Item1);
            SessionGate.Handle = before.Handle;
            await server.StopAsync();
        }
    }
}
