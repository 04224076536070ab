/*
 * Checks when BackupRunReporter sends a backup-run report and what reaches the server. The first
 * test runs a real in-process server and polls its recorded runs, up to 100 tries 50 ms apart. The
 * second swaps Sender for a list, so the request path can be seen with no network. Both reset the
 * static handle and sender in finally, because every caller in the process shares them.
 */
using AltaRo;

namespace Suite.Tests.P006_AltaRo;

[Collection(AltaRoRoot.Name)]
public class BackupRunReporterTests
{
    [Fact]
    public async Task ABackupRun_IsReportedToTheServerFromTheSettings()
    {
        using var root = new AltaRoRoot();
        var server = CentralServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        var handle = "handle-" + Guid.NewGuid().ToString("N");
        try
        {
            Environment.SetEnvironmentVariable("BRILEVIO_SERVER_URL", server.Urls.First());
            BackupRunReporter.SessionHandle = handle;

            // A blank result is sent as OK, and the app name arrives on the server as its English
            // slug.
            Assert.True(BackupRunReporter.Report("プロジェクト管理", new DateTime(2026, 12, 1, 3, 0, 0, DateTimeKind.Utc), "  "));

            CentralServer.BackupRunReport? got = null;
            for (var i = 0; i < 100 && got is null; i++)
            {
                got = CentralServer.Routes.BackupRuns.FirstOrDefault(r => r.SessionHandle == handle);
                if (got is null) await Task.Delay(50);
            }
            Assert.NotNull(got);
            Assert.Equal("project-management", got!.App);
            Assert.Equal("OK", got.Result);
            // The run time is stored as a round-trip UTC string with seven fractional digits.
            Assert.Equal("2026-12-01T03:00:00.0000000Z", got.RanAtUtc);
        }
        finally
        {
            BackupRunReporter.SessionHandle = null;
            await server.StopAsync();
            await server.DisposeAsync();
        }
    }

    [Fact]
    public void NothingIsSent_WithoutAHandle_ToAPlainHttpOutsideAddress_OrFromAnotherApp()
    {
        using var root = new AltaRoRoot();
        var sent = new List<string>();
        // Sender gets three arguments, and only the second, the request path, is captured.
        BackupRunReporter.Sender = (_, path, _) => sent.Add(path);
        try
        {
            Environment.SetEnvironmentVariable("BRILEVIO_SERVER_URL", "http://127.0.0.1:9");
            BackupRunReporter.SessionHandle = null;
            Assert.False(BackupRunReporter.Report("プロジェクト管理", DateTime.UtcNow, "OK"));

            BackupRunReporter.SessionHandle = "h";
            // 共通ログイン is never reported, even when a handle is set.
            Assert.False(BackupRunReporter.Report("共通ログイン", DateTime.UtcNow, "OK"));
            Environment.SetEnvironmentVariable("BRILEVIO_SERVER_URL", "http://server.example.test");
            // Plain http to a non-loopback host is refused. Loopback http works, as the first test
            // shows.
            Assert.False(BackupRunReporter.Report("プロジェクト管理", DateTime.UtcNow, "OK"));

            Environment.SetEnvironmentVariable("BRILEVIO_SERVER_URL", "https://server.example.test/");
            Assert.True(BackupRunReporter.Report("AIメール", DateTime.UtcNow, "OK"));
            // The trailing slash of the base URL is not doubled before
            // /api/v3/apps/<slug>/backup-run, and AIメール maps to customer-mail-ai.
            Assert.Equal(new[] { "https://server.example.test/api/v3/apps/customer-mail-ai/backup-run" }, sent);
        }
        finally
        {
            BackupRunReporter.Sender = null;
            BackupRunReporter.SessionHandle = null;
        }
    }
}
