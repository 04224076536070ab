/*
 * Runs a real central server on a free local port and checks that a hand-off signs the receiving
 * app in. A user is created in a temporary auth database, signed in centrally and given a local
 * session. A hand-off is then issued with this test process as both parent and child, and the
 * receiver reads it back from startup arguments. The receiver's shared Current state is then reset
 * twice: once by a start with no arguments, and once by a hand-off file whose envelope was signed
 * with a different key.
 */
using System.Text.Json;
using A12.PcDiagnostic;
using BriveNix.Core;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace Suite.Tests.P001_A12PcDiagnostic;

public sealed class HandoffReceiverTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, removed recursively in Dispose, so the database
    /// and the local hand-off folder never carry over between runs.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("a12-handoff-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task TheLaunchersHandoffSignsTheUserIn_AndAMissingOrForgedOneLeavesNoUser()
    {
        var db = new AuthDatabase(Path.Combine(root, "auth"), "landeria.db");
        db.Initialize();
        var user = new UserRepository(db).Create("carol@a12.test", "Carol", UserRole.User, "Correct-Horse-9", DateTime.UtcNow);
        // Port 0 lets the OS choose a free port, and server.Urls.First() reads the bound address
        // back once StartAsync has run.
        var server = CentralServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        try
        {
            using var http = new HttpClient();
            var url = server.Urls.First();
            var central = await CentralSignIn.SignInAsync(http, url, user, "PC-1", CancellationToken.None);
            var local = Path.Combine(root, "local");
            var session = new SqliteAuthSessionAuthority(db).Issue(user.Id, BrilevioHandoffReceiver.AppId, TimeSpan.FromHours(12));
            var handoff = new BrilevioHandoffArgs { RequestId = Guid.NewGuid().ToString("N"), ParentPid = Environment.ProcessId };
            AuthenticatedAppLauncher.IssueHandoff(handoff, Environment.ProcessId, Environment.ProcessPath!, session, central, local);

            // Current is static on the receiver, so each InitializeFromStartup below replaces
            // whatever the previous call left there.
            BrilevioHandoffReceiver.InitializeFromStartup(HandoffLoginResolver.ToArguments(handoff), db.Folder, local);
            Assert.Equal(user.Id, BrilevioHandoffReceiver.Current!.Login.User.Id);
            Assert.Equal(central!.UserId, BrilevioHandoffReceiver.Current.UserId);
            // QuestionSenderFor returns a factory. Calling it with a screen name gives the
            // identity questions are sent under, which must carry the central tenant, the central
            // user and the fixed product code.
            var question = BrilevioHandoffReceiver.QuestionSenderFor(BrilevioHandoffReceiver.Current.Login.CentralSession, url)!("PC診断")!.Value.Identity;
            Assert.Equal((central.TenantId, central.UserId, "pc-diagnostic"), (question.TenantId, question.UserId, question.ProductId));

            BrilevioHandoffReceiver.InitializeFromStartup([], db.Folder, local);
            Assert.Null(BrilevioHandoffReceiver.Current);

            // Bound as the launcher binds it, but signed with a key that is not this PC's hand-off key.
            var forged = new BrilevioHandoffArgs { RequestId = Guid.NewGuid().ToString("N"), ParentPid = Environment.ProcessId };
            var envelope = new OneTimeHandoffAuthority(new byte[32]).Issue(new HandoffRequest(Guid.ParseExact(forged.RequestId, "N"),
                forged.ParentPid, Environment.ProcessId, BrilevioHandoffReceiver.AppId, Environment.ProcessPath!,
                AuthenticatedAppLauncher.BinaryHash(Environment.ProcessPath!), Environment.UserName, 1, DateTimeOffset.UtcNow.AddMinutes(1)));
            // The envelope is written where the receiver looks for this request id, next to the
            // genuine session handle and central context. Only the signature differs from a real
            // hand-off, so the refusal below comes from the signature check.
            File.WriteAllText(Path.Combine(local, "IXVOFEN", "handoff", forged.RequestId + ".json"),
                JsonSerializer.Serialize(new { envelope.Payload, envelope.Signature, SessionHandle = session.Handle, Central = central.ToJson() }));
            BrilevioHandoffReceiver.InitializeFromStartup(HandoffLoginResolver.ToArguments(forged), db.Folder, local);
            Assert.Null(BrilevioHandoffReceiver.Current);
        }
        finally
        {
            // Stopped in finally so that a failed assertion does not leave the server listening.
            await server.StopAsync();
        }
    }
}
