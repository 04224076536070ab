using System.Text.Json;
using ProgressBoard.Application.Mobile;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class MobileImportTests
{
    // The board side is handed in by the caller (the real one, A03MobileApplyTarget, waits on the board's chat types).
    sealed class Board : IMobileApplyTarget
    {
        public readonly Dictionary<string, int> Revisions = new() { ["s1"] = 3, ["s2"] = 3 };
        public MobileApplyResult Apply(MobilePending change)
        {
            if (change.Revision <= Revisions[change.ScheduleId!]) return MobileApplyResult.Conflict("板の予定の方が先に変わっています");
            Revisions[change.ScheduleId!] = change.Revision!.Value;
            return MobileApplyResult.Applied();
        }
    }

    static void Drop(string box, string name, long seq, string op, string schedule, int revision) => File.WriteAllText(Path.Combine(box, name),
        JsonSerializer.Serialize(new { seq, operationId = op, kind = "schedule.change", scheduleId = schedule, revision, payload = new { title = "検査" } }));

    [Fact]
    public void IncomingScheduleChangesAreAppliedInOrderOnce_AndAStaleOneIsReportedAndSetAside()
    {
        var root = Directory.CreateTempSubdirectory("p010-mobile").FullName;
        var tenant = Guid.NewGuid();
        Directory.CreateDirectory(MobileSettingGate.MobileDir(root));
        File.WriteAllText(Path.Combine(MobileSettingGate.MobileDir(root), MobileSettingGate.SettingFile),
            JsonSerializer.Serialize(new { tenantId = tenant, contractVersion = 1, saveConfirmed = true, enabled = true }));
        var box = Path.Combine(MobilePendingImporter.A03MobileDir(root), MobilePendingImporter.IncomingFolder);
        Directory.CreateDirectory(box);
        Drop(box, "b.json", 2, "op-2", "s2", 3);   // edited on the board meanwhile: the phone's revision is not newer
        Drop(box, "a.json", 1, "op-1", "s1", 4);
        var board = new Board();

        var report = MobilePendingImporter.Run(root, tenant, board, DateTime.UtcNow);

        Assert.Equal((1, 1), (report.Applied, report.Conflict));
        Assert.Equal(4, board.Revisions["s1"]);
        Assert.Contains("先に変わっています", Assert.Single(report.Problems));
        Assert.Empty(Directory.GetFiles(box));
        Assert.True(File.Exists(Path.Combine(MobilePendingImporter.A03MobileDir(root), MobilePendingImporter.NotAppliedFolder, "b.json")));
        // The same operation sent again is recognised by its mark and not applied twice.
        Drop(box, "a2.json", 3, "op-1", "s1", 4);
        Assert.Equal(0, MobilePendingImporter.Run(root, tenant, board, DateTime.UtcNow).Applied);
        Assert.Empty(Directory.GetFiles(box));
        // With mobile sync switched off nothing is touched.
        Drop(box, "c.json", 4, "op-3", "s1", 5);
        Assert.Equal("MOBILE_OFF", MobilePendingImporter.Run(root, Guid.NewGuid(), board, DateTime.UtcNow).Code);
        Assert.Single(Directory.GetFiles(box));
    }
}
