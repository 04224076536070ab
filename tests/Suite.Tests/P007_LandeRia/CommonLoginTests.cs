using System.Text.Json;
using BriveNix.Core;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace Suite.Tests.P007_LandeRia;

/// <summary>
/// xUnit makes a new instance per test, so each test has its own temp folder, deleted in Dispose.
/// </summary>
public sealed class CommonLoginTests : IDisposable
{
    /// <summary>
    /// Its short code is customer-mail-ai, which is the only app the paid list below allows.
    /// </summary>
    private const string MailApp = "brilevio.customer-mail-ai";
    private readonly string root = Directory.CreateTempSubdirectory("p007-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private (AuthDatabase Db, StoredUser User) StoredAccount()
    {
        var db = new AuthDatabase(Path.Combine(root, "auth"), "landeria.db");
        db.Initialize();
        var user = new UserRepository(db).Create("alice@example.test", "Alice", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
        return (db, user);
    }

    [Fact]
    public void AUserStoredInLandeRiaDbSignsIn_WrongPasswordsLockIt_AndADisabledAccountIsRefused()
    {
        var (db, user) = StoredAccount();
        Assert.True(File.Exists(Path.Combine(root, "auth", "landeria.db")));
        var now = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
        // The clock is fixed so lockout does not depend on the time the test runs; three failures
        // lock the account.
        var login = new DatabaseLogin(db, new LoginPolicy { MaxFailedAttempts = 3 }, () => now);

        // The user name is matched without regard to case.
        Assert.Equal(LoginResult.Success, login.Login("ALICE@example.test", "Correct-Horse-9", out var signedIn).Result);
        Assert.Equal(user.Id, signedIn!.Id);
        Assert.Equal(LoginResult.WrongPassword, login.Login("alice@example.test", "wrong", out var none).Result);
        Assert.Null(none);
        // For an unknown user the public result is the same as for a wrong password.
        Assert.Equal(LoginResult.WrongPassword, login.Login("nobody@example.test", "wrong", out _).PublicResult);
        login.Login("alice@example.test", "wrong", out _);
        // The third wrong password for alice (the unknown user's attempt does not count) already
        // returns Locked, and the right password is refused after that.
        Assert.Equal(LoginResult.Locked, login.Login("alice@example.test", "wrong", out _).Result);
        Assert.Equal(LoginResult.Locked, login.Login("alice@example.test", "Correct-Horse-9", out _).Result);

        new UserRepository(db).SetEnabled(user.Id, false, now);
        // Default policy and clock; Disabled is returned even though the account was locked above.
        var afterDisable = new DatabaseLogin(db);
        Assert.Equal(LoginResult.Disabled, afterDisable.Login("alice@example.test", "Correct-Horse-9", out _).Result);
        Assert.False(new UserRepository(db).FindById(user.Id)!.IsEnabled);
    }

    [Fact]
    public async Task TheLauncherHandsTheSessionToTheAppsProcess_AndAForgedOrSpentHandoffIsRefused()
    {
        var (db, user) = StoredAccount();
        var server = CentralServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        try
        {
            // Routes is static, so this entry is cleared in finally before other tests see it.
            CentralServer.Routes.PaidApps["example.test"] = ["customer-mail-ai"];
            using var http = new HttpClient();
            var central = await CentralSignIn.SignInAsync(http, server.Urls.First(), user, "PC-1", CancellationToken.None);
            Assert.True(central!.CanLaunch(MailApp, DateTimeOffset.UtcNow));
            Assert.False(central.CanLaunch("brilevio.progressboard", DateTimeOffset.UtcNow));

            var local = Path.Combine(root, "local");
            var session = new SqliteAuthSessionAuthority(db).Issue(user.Id, MailApp, TimeSpan.FromHours(12));
            var handoff = new BrilevioHandoffArgs { RequestId = Guid.NewGuid().ToString("N"), ParentPid = Environment.ProcessId };
            AuthenticatedAppLauncher.IssueHandoff(handoff, Environment.ProcessId, Environment.ProcessPath!, session, central, local);
            var args = HandoffLoginResolver.ToArguments(handoff);

            // A resolve for the wrong app fails without using up the hand-off, since the next
            // resolve for the right app succeeds.
            Assert.Null(HandoffLoginResolver.Resolve(args, "brilevio.progressboard", db.Folder, local));
            var resolved = HandoffLoginResolver.Resolve(args, MailApp, db.Folder, local);
            Assert.NotNull(resolved);
            Assert.Equal("alice@example.test", resolved.User.UserName);
            Assert.Equal(central.TenantId, resolved.CentralSession!.TenantId);
            Assert.True(resolved.CentralSession.CanLaunch(MailApp, DateTimeOffset.UtcNow));
            // Resolving also records which tenant this app and user map to.
            Assert.Equal(central.TenantId,
                new SqliteApplicationIdentityMappingStore(db).Resolve(MailApp, Guid.NewGuid(), user.Id).TenantId);
            // The same arguments resolve only once.
            Assert.Null(HandoffLoginResolver.Resolve(args, MailApp, db.Folder, local));

            // Same binding, signed with a key that is not this PC's hand-off key.
            var forged = new BrilevioHandoffArgs { RequestId = Guid.NewGuid().ToString("N"), ParentPid = Environment.ProcessId };
            // Every other field matches a real hand-off, so only the signature check can refuse
            // it.
            var envelope = new OneTimeHandoffAuthority(new byte[32]).Issue(new HandoffRequest(Guid.ParseExact(forged.RequestId, "N"),
                forged.ParentPid, Environment.ProcessId, MailApp, Environment.ProcessPath!,
                AuthenticatedAppLauncher.BinaryHash(Environment.ProcessPath!), Environment.UserName, 1, DateTimeOffset.UtcNow.AddMinutes(1)));
            // Written where the resolver looks for the hand-off with this request id.
            File.WriteAllText(Path.Combine(local, "IXVOFEN", "handoff", forged.RequestId + ".json"),
                JsonSerializer.Serialize(new { envelope.Payload, envelope.Signature, SessionHandle = session.Handle, Central = (string?)null }));
            Assert.Null(HandoffLoginResolver.Resolve(HandoffLoginResolver.ToArguments(forged), MailApp, db.Folder, local));
        }
        finally
        {
            CentralServer.Routes.PaidApps.Clear();
            await server.StopAsync();
        }
    }

    /// <summary>
    /// Keeps the request body and answers 403, so SignInAsync returns null without any network use.
    /// </summary>
    private sealed class Capture : HttpMessageHandler
    {
        public string? Body;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Body = await request.Content!.ReadAsStringAsync(cancel);
            return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
        }
    }

    [Fact]
    public async Task TheDesktopSignInNamesTheUserTheDeviceTheAppCodesAndTheVersion()
    {
        var (_, user) = StoredAccount();
        var capture = new Capture();
        using var http = new HttpClient(capture);
        // The app keys are sent without their prefix, and brilevio.progressboard goes as
        // project-management.
        Assert.Null(await CentralSignIn.SignInAsync(http, "http://server.invalid/", user, "PC-1", CancellationToken.None,
            ["brilevio.progressboard", "brilevio.customer-mail-ai", "brilevio.pc-diagnostic"], "A01.0012.A0001"));
        var sent = JsonDocument.Parse(capture.Body!).RootElement;
        Assert.Equal(("alice@example.test", "Alice", "PC-1", "A01.0012.A0001"), (sent.GetProperty("userName").GetString(),
            sent.GetProperty("displayName").GetString(), sent.GetProperty("deviceName").GetString(), sent.GetProperty("appVersion").GetString()));
        Assert.Equal(["project-management", "customer-mail-ai", "pc-diagnostic"],
            sent.GetProperty("appCodes").EnumerateArray().Select(c => c.GetString()));
    }

    [Fact]
    public void IsStillAuthorizedTurnsFalseWhenTheAppPermissionIsTakenOrTheSessionRevoked()
    {
        var (db, user) = StoredAccount();
        var local = Path.Combine(root, "local");
        var authority = new SqliteAuthSessionAuthority(db);
        var session = authority.Issue(user.Id, MailApp, TimeSpan.FromHours(12));
        var handoff = new BrilevioHandoffArgs { RequestId = Guid.NewGuid().ToString("N"), ParentPid = Environment.ProcessId };
        // No central session: the hand-off still resolves with only the local session.
        AuthenticatedAppLauncher.IssueHandoff(handoff, Environment.ProcessId, Environment.ProcessPath!, session, null, local);
        var login = HandoffLoginResolver.Resolve(HandoffLoginResolver.ToArguments(handoff), MailApp, db.Folder, local)!;
        // IsStillAuthorized is checked again on each call, so it follows permission changes made
        // after sign-in.
        Assert.True(login.IsStillAuthorized(MailApp));

        authority.SetAppPermission(user.Id, MailApp, false);
        Assert.False(login.IsStillAuthorized(MailApp));
        authority.SetAppPermission(user.Id, MailApp, true);
        Assert.True(login.IsStillAuthorized(MailApp));

        authority.Revoke(session.Handle);
        Assert.False(login.IsStillAuthorized(MailApp));
        // Reauthorize gives the revocation as its reason, not a general failure.
        Assert.Equal("SESSION_REVOKED", authority.Reauthorize(new(session.Handle, user.Id, session.Generation, MailApp)).Reason);
    }
    [Fact]
    public async Task TheProjectManagementActorReceiptIsBoundToTheCentralSession_AndDeniedOnceTheSessionIsRevoked()
    {
        var (db, user) = StoredAccount();
        var authority = new SqliteAuthSessionAuthority(db);
        var session = authority.Issue(user.Id, ProjectManagementActorReceipt.ProjectManagementAppKey, TimeSpan.FromHours(12));
        var central = new CentralSessionContext
        {
            SessionHandle = "central-1", TenantId = Guid.NewGuid(), UserId = Guid.NewGuid(), DeviceId = Guid.NewGuid(),
            SessionGeneration = 1, DeviceGeneration = 1, ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1),
        };
        var login = new ResolvedLogin(user, session, central, authority, [], Environment.ProcessId);
        // Both hash delegates return the same fixed 64-character value, which must appear in the
        // fingerprint.
        var hash = new string('A', 64);
        var issuer = new ProjectManagementActorHandoffIssuer(null, () => hash, () => hash);

        var handoff = (await issuer.IssueAsync(login, CancellationToken.None))!;
        var r = handoff.Receipt;
        Assert.True(r.IsUsable(DateTimeOffset.UtcNow));
        Assert.Equal((central.TenantId, central.UserId, "central-1", r.RequestId, r.Nonce),
            (handoff.Request.TenantId, handoff.Request.UserId, handoff.Request.SessionHandle, handoff.Request.RequestId, handoff.Request.Nonce));
        // The fingerprint covers every receipt field plus both hashes, in this order.
        Assert.Equal(ProjectManagementActorReceipt.Fingerprint(r.TenantId, r.UserId, r.DeviceId, r.SessionGeneration, r.DeviceGeneration,
            r.AppKey, r.Use, r.IssuedAtUtc, r.ExpiresAtUtc, r.AuthorityVersion, r.RequestId, r.Nonce, hash, hash), r.ReceiptFingerprint);

        authority.Revoke(session.Handle);
        // After revocation a receipt is still returned, but it is unusable and carries the reason.
        var denied = (await issuer.IssueAsync(login, CancellationToken.None))!.Receipt;
        Assert.False(denied.IsUsable(DateTimeOffset.UtcNow));
        Assert.Equal("SESSION_REVOKED", denied.DecisionCode);
        // Without a central session no hand-off is issued at all.
        Assert.Null(await issuer.IssueAsync(new ResolvedLogin(user, session, null, authority, [], Environment.ProcessId), CancellationToken.None));
    }
}
