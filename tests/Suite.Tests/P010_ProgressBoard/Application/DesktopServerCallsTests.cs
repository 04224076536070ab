/*
 * Starts the central server in-process and checks two desktop clients against it: UpdateHoldWatch
 * asking about an update hold, and CompanyOptions loading a company's option flags. The test seeds
 * the server's static Routes dictionaries directly, and these are read per request. The server is
 * stopped in finally, even when an assertion fails.
 */
using ProgressBoard.Application;
using ProgressBoard.Application.Options;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class DesktopServerCallsTests
{
    [Fact]
    public async Task UpdateHoldAndCompanyOptionsAreReadFromTheServer()
    {
        // Port 0 lets the system pick a free port, and app.Urls reports the bound address once the
        // server has started.
        var app = CentralServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        try
        {
            var url = app.Urls.First();
            var closeAt = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
            CentralServer.Routes.DesktopSessions["h-hold"] = new(UpdateHold: true, UpdateHoldCloseAtUtc: closeAt);

            var held = await UpdateHoldWatch.AskAsync(url, "h-hold", default);
            Assert.Equal(new UpdateHoldWatch.HoldAnswer(true, closeAt), held);
            Assert.Equal(new UpdateHoldWatch.HoldAnswer(false, null), await UpdateHoldWatch.AskAsync(url, "h-other", default));
            // Port 1 on loopback has no listener, and the client answers null instead of throwing.
            Assert.Null(await UpdateHoldWatch.AskAsync("http://127.0.0.1:1", "h-hold", default));

            // An unknown company has both options off; AI workspace sending asks again right before it sends.
            CompanyOptions.LoadFromServer(url, "h-company");
            Assert.False(CompanyOptions.NotebookLmAllowed);
            Assert.False(CompanyOptions.AiWorkspaceAllowed);
            // The options are set only after the first load. The later ask fetches them again and
            // also updates the NotebookLm flag that was read before.
            CentralServer.Routes.AppOptions["h-company"] = (true, true);
            Assert.True(await CompanyOptions.AiWorkspaceAllowedBeforeSendAsync());
            Assert.True(CompanyOptions.NotebookLmAllowed);
        }
        finally
        {
            await app.StopAsync();
        }
    }
}
