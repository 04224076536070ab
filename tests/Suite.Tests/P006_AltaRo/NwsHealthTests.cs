/*
 * Checks the health list for one app; each entry's name and mark are read into a dictionary by
 * name. The first pass sets up both folders, a ten-day-old backup and a running server. The second
 * pass, after the server stops and the variable is cleared, saves empty folder settings to get the
 * bad and warning marks.
 */
using AltaRo;

namespace Suite.Tests.P006_AltaRo;

[Collection(AltaRoRoot.Name)]
public class NwsHealthTests
{
    [Fact]
    public async Task HealthCheck_ReportsFolder_BackupAge_DiskSpace_AndServer()
    {
        using var root = new AltaRoRoot();
        var server = CentralServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        try
        {
            var main = Directory.CreateDirectory(Path.Combine(root.Root, "main")).FullName;
            var backup = Directory.CreateDirectory(Path.Combine(root.Root, "backup")).FullName;
            var old = Directory.CreateDirectory(Path.Combine(backup, "2026-01-01"));
            // A latest backup folder written ten days ago gives the warning mark rather than good.
            old.LastWriteTime = DateTime.Now.AddDays(-10);
            // The zero free-space floor lets the disk entry read good here.
            new NwsFolders { MainFolder = main, BackupFolder = backup, FreeSpaceWarningGb = 0 }.Save("プロジェクト管理");
            Environment.SetEnvironmentVariable("BRILEVIO_SERVER_URL", server.Urls.First());

            var states = NwsHealth.調べる("プロジェクト管理").ToDictionary(s => s.名前, s => s.しるし);

            Assert.Equal(NwsHealth.印.よい, states["資料フォルダ"]);
            Assert.Equal(NwsHealth.印.気をつける, states["バックアップ"]);
            Assert.Equal(NwsHealth.印.よい, states["ディスクの空き"]);
            Assert.Equal(NwsHealth.印.よい, states["NWSサーバー"]);
        }
        finally { await server.StopAsync(); await server.DisposeAsync(); }

        // With nothing set up, folder and backup are bad and the missing server is a warning only.
        Environment.SetEnvironmentVariable("BRILEVIO_SERVER_URL", null);
        new NwsFolders().Save("プロジェクト管理");
        // The disk entry is not asserted in this pass, only the folder, backup and server entries.
        var empty = NwsHealth.調べる("プロジェクト管理").ToDictionary(s => s.名前, s => s.しるし);
        Assert.Equal(NwsHealth.印.わるい, empty["資料フォルダ"]);
        Assert.Equal(NwsHealth.印.わるい, empty["バックアップ"]);
        Assert.Equal(NwsHealth.印.気をつける, empty["NWSサーバー"]);
    }
}
