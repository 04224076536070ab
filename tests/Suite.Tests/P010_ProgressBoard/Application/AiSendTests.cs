/*
 * Starts an in-process central server whose middleware records the instruction field of every AI
 * ask request, signs a user in, and then drives AiGate and A00ProjectAiChatSender against it; a
 * last test checks that the AI policy catalog leaves a damaged file untouched. The signed-in user
 * and the server URL live in static or process-wide state, so the collection attribute keeps these
 * tests from running in parallel with others in the same collection.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AltaRo;
using LandeRia.Storage;
using LandeRia.Wpf;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ProgressBoard;
using Suite.Tests.P006_AltaRo;

namespace Suite.Tests.P010_ProgressBoard.Application;

/// <summary>AI requests through AiGate (as App.SignIn prepares it) and A00ProjectAiChatSender, to the stand-in signed in to first.</summary>
[Collection(AltaRoRoot.Name)]
public sealed class AiSendTests
{
    private const string App = "プロジェクト管理";

    /// <summary>Starts the stand-in, noting the instruction of every AI request, and signs Tanaka in.</summary>
    private static async Task<(WebApplication Server, string Url, string Handle, ConcurrentQueue<string> Instructions)> SignInAsync()
    {
        var instructions = new ConcurrentQueue<string>();
        // Port 0 lets the system pick a free port, and the real address is read from server.Urls
        // only after StartAsync.
        var server = CentralServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
        server.Use(async (context, next) =>
        {
            if (context.Request.Path == "/api/v1/ai/ask")
            {
                // Buffering lets the body be read here and rewound afterwards, so the endpoint can
                // still read the full request.
                context.Request.EnableBuffering();
                using var doc = await JsonDocument.ParseAsync(context.Request.Body);
                // A request without an instruction property makes GetProperty throw, and a JSON
                // null is recorded as an empty string.
                instructions.Enqueue(doc.RootElement.GetProperty("instruction").GetString() ?? "");
                context.Request.Body.Position = 0;
            }
            await next();
        });
        await server.StartAsync();
        var url = server.Urls.First();
        // Later calls read the server address from this environment variable, which is why it is
        // set before sign-in.
        Environment.SetEnvironmentVariable(NwsSettings.ServerUrlVariable, url);
        using var http = new HttpClient();
        var central = await CentralSignIn.SignInAsync(http, url,
            new StoredUser { UserName = "tanaka@example.test", DisplayName = "田中 太郎" }, "pc-1", default);
        // The null-forgiving operator assumes the sign-in succeeded; a null result throws when the
        // handle is read.
        return (server, url, central!.SessionHandle, instructions);
    }

    [Fact]
    public async Task APersonalLimitStopsTheSignedInPerson_WhoseDisplayNameDiffersFromTheLoginName()
    {
        using var root = new AltaRoRoot();
        var (server, _, handle, _) = await SignInAsync();
        try
        {
            // The display name is set here, but AiGate receives the login name, so the limit must
            // tie the two together to stop the second request.
            VisibilityLogic.SignedInUser = "田中 太郎";
            await AiGate.用意するAsync("tanaka@example.test", handle);
            Assert.True(AiGate.使える);
            // Under a weekly per-person limit of 50, the first question goes through and the
            // second is refused with a reason naming the personal limit.
            new IxvoFenLimit { どう数える = IxvoFenLimit.区切り.週ごと, ひとりの上限 = 50 }.Save(App);

            Assert.True((await AiGate.聞くAsync("案内してください。", "見積書の出し方は？")).Ok);
            var stopped = await AiGate.聞くAsync("案内してください。", "もう一度");
            Assert.False(stopped.Ok);
            Assert.Contains("あなたのAI利用が上限", stopped.Reason);
        }
        finally
        {
            VisibilityLogic.SignedInUser = null;
            await server.StopAsync();
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task TheAdministratorsWishesGoAtTheHeadOfTheInstruction_OnBothSendPaths()
    {
        using var root = new AltaRoRoot();
        var (server, url, handle, instructions) = await SignInAsync();
        try
        {
            var wishes = new AdminAiWishStore(AdminAiWishStore.置き場(NwsPaths.SharedDataFolder(App)));
            wishes.足す("金額は税込みで答えてください。", "管理者");
            wishes.足す("使わなくなった願い", "管理者");
            // Switching this wish off must keep it out of every instruction.
            wishes.切り替える("使わなくなった願い", false);

            await AiGate.用意するAsync("tanaka@example.test", handle);
            Assert.True((await AiGate.聞くAsync("案内してください。", "見積書の出し方は？")).Ok);
            var sent = await new A00ProjectAiChatSender(url, handle).SendAsync(new ProjectData { Name = "本社改修" }, "工程は？", default);
            Assert.True(sent.Sent);

            // One instruction comes from AiGate and one from the chat sender. Each must start with
            // the fixed header and list the active wish as item 1.
            Assert.Equal(2, instructions.Count);
            Assert.All(instructions, x =>
            {
                Assert.StartsWith(AdminAiWishStore.考える順番, x);
                Assert.Contains("1. 金額は税込みで答えてください。", x);
                Assert.DoesNotContain("使わなくなった願い", x);
            });
            Assert.EndsWith("案内してください。", instructions.First());
            Assert.EndsWith(A00ProjectAiChatSender.Instruction, instructions.Last());
        }
        finally
        {
            await server.StopAsync();
            await server.DisposeAsync();
        }
    }

    [Theory]
    [InlineData("]", "]]")]
    [InlineData("\"UserId\": 2", "\"UserId\": 0")]
    public void APolicyFileThatCannotBeReadIsNotOverwrittenByANewUsersPolicy(string from, string to)
    {
        var folder = Directory.CreateTempSubdirectory("p010-ai-policy-").FullName;
        try
        {
            var file = Path.Combine(folder, AiUserPolicyCatalog.FileName);
            var catalog = new AiUserPolicyCatalog(folder);
            catalog.Save(new AiUserPolicy { UserId = 1 }, 0, "管理者");
            catalog.Save(new AiUserPolicy { UserId = 2 }, 0, "管理者");
            var held = File.ReadAllText(file).Replace(from, to);
            File.WriteAllText(file, held);

            Assert.ThrowsAny<Exception>(() => catalog.Save(new AiUserPolicy { UserId = 3 }, 0, "管理者"));
            Assert.Equal(held, File.ReadAllText(file));
        }
        finally { Directory.Delete(folder, true); }
    }
}
