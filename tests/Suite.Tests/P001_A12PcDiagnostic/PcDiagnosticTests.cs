/*
 * Checks the PC diagnostic without a window: the readout of the machine, the timed sample run in
 * its own folder and its grade, recovery of folders left by earlier runs, and the done mark
 * written for a user. Every test works under a per-instance temp folder deleted in Dispose. The
 * done-mark test also swaps the static mark folder and puts it back in finally, because that
 * static is shared with any other caller.
 */
using A12.PcDiagnostic;

namespace Suite.Tests.P001_A12PcDiagnostic;

public class PcDiagnosticTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("a12-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ReadingThePcListsWhatWasConfirmedAndCountsTheRest()
    {
        // PcProbe.Read reads the real host, so only consistency is checked: the unconfirmed count
        // must equal the number of the six fields whose text starts with the unconfirmed prefix,
        // whatever the machine is.
        var pc = PcProbe.Read();
        var text = pc.ToDisplay(true, null);

        Assert.DoesNotContain("未確認", pc.SampleStorage);
        Assert.Contains("・試験用の一時保存先：" + pc.SampleStorage, text);
        Assert.Contains("未確認の項目：" + pc.UnconfirmedCount + " 件", text);
        var unconfirmed = new[] { pc.Os, pc.Architecture, pc.Cpu, pc.Memory, pc.Disk, pc.SampleStorage }
            .Count(v => v.StartsWith("未確認", StringComparison.Ordinal));
        Assert.Equal(unconfirmed, pc.UnconfirmedCount);
        // On a non-Windows host the OS and memory reads are unconfirmed, and those two alone
        // account for a count of at least 2.
        if (!OperatingSystem.IsWindows())
        {
            // The Windows-only reads come out as unconfirmed, not as errors.
            Assert.StartsWith("未確認", pc.Os);
            Assert.StartsWith("未確認", pc.Memory);
            Assert.Null(pc.TotalMemoryMiB);
            Assert.False(pc.DiagnosticSupported);
            Assert.True(pc.UnconfirmedCount >= 2);
            Assert.Contains("OS を確認できません", text);
        }
    }

    [Fact]
    public void TheSpeedTestRunsInItsOwnFolder_IsGraded_AndACancelledRunLeavesNoFolder()
    {
        var sampleRoot = Path.Combine(root, "sample");
        string? seen = null;
        // The callback receives the run's working folder while it exists. Afterwards that folder
        // must have been a direct child of sampleRoot, and sampleRoot must be empty again.
        var done = SafeSample.RunCore(CancellationToken.None, null, false, false, sampleRoot, dir => seen = dir);
        Assert.Equal("完了", done.Code);
        Assert.Equal(sampleRoot, Path.GetDirectoryName(seen));
        Assert.Empty(Directory.GetFileSystemEntries(sampleRoot));

        // A fixed readout keeps the grade independent of the host. With the elapsed time held at
        // 100 ms, only the core count changes below: 8, 4 and 1 cores step down through three
        // grades, and a null count gives the not-confirmed wording.
        var pc = new PcReadout
        {
            Os = "Windows 11 (build 22631)", DiagnosticSupported = true, AppOsSupported = true,
            LogicalCores = 8, TotalMemoryMiB = 16 * 1024, AvailableMemoryMiB = 4 * 1024, SampleDiskFreeMiB = 20 * 1024,
        };
        done.ElapsedMs = 100;
        Assert.Contains("PC性能：十分", PerformanceGrade.Evaluate(pc, done));
        pc.LogicalCores = 4;
        Assert.Contains("PC性能：標準的", PerformanceGrade.Evaluate(pc, done));
        pc.LogicalCores = 1;
        Assert.Contains("PC性能：注意が必要", PerformanceGrade.Evaluate(pc, done));
        Assert.Contains("PC性能：注意が必要", pc.ToDisplay(false, done));
        pc.LogicalCores = null;
        Assert.Contains("PC性能：確認できていません", PerformanceGrade.Evaluate(pc, done));

        using var cts = new CancellationTokenSource();
        // Cancelling from inside the callback stops the run while its folder exists. The result
        // must carry the cancel code, name no residual path and leave sampleRoot empty, and
        // grading that run gives the pending wording.
        var cancelled = SafeSample.RunCore(cts.Token, null, false, false, sampleRoot, _ => cts.Cancel());
        Assert.Equal("中止", cancelled.Code);
        Assert.Null(cancelled.ResidualPath);
        Assert.Empty(Directory.GetFileSystemEntries(sampleRoot));
        Assert.Contains("保留", PerformanceGrade.Evaluate(pc, cancelled));

        // Too little free space: nothing is created and nothing is graded.
        var tooSmall = SafeSample.RunCore(CancellationToken.None, 1024, false, false, Path.Combine(root, "none"));
        Assert.Equal("X", tooSmall.Code);
        // The root folder itself must not exist afterwards, so the space check happens before any
        // folder is created.
        Assert.False(Directory.Exists(Path.Combine(root, "none")));
    }

    [Fact]
    public void LeftoverFoldersOfEarlierRunsAreCleaned_ForeignOnesAreKept()
    {
        var sampleRoot = Path.Combine(root, "sample");
        var owned = Path.Combine(sampleRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(owned);
        // The owner file holds a fixed prefix plus the name of the folder it sits in. The copied
        // folder below holds the same text, which names a different folder.
        File.WriteAllText(Path.Combine(owned, "owner.txt"), "IXVOFEN-A12-v1:" + Path.GetFileName(owned));
        File.WriteAllText(Path.Combine(owned, "sample.txt"), "x");
        var copied = Path.Combine(sampleRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(copied);
        File.Copy(Path.Combine(owned, "owner.txt"), Path.Combine(copied, "owner.txt"));
        var foreign = Path.Combine(sampleRoot, "customer");
        Directory.CreateDirectory(foreign);

        // One owned folder is recovered. The two that cannot be confirmed are the copied folder,
        // whose owner text names another folder, and the foreign folder, which has no owner file;
        // both are left in place.
        Assert.StartsWith("前回のサンプル回収 1 件。確認できない領域 2 件", SafeSample.RecoverResidualRunsCore(sampleRoot));
        Assert.False(Directory.Exists(owned));
        Assert.True(Directory.Exists(copied));
        Assert.True(Directory.Exists(foreign));
        // A root that does not exist is not an error; it reports that nothing was left.
        Assert.Equal("前回のサンプル残存なし。", SafeSample.RecoverResidualRunsCore(Path.Combine(root, "missing")));
    }

    [Fact]
    public void TheDoneMarkIsWrittenUnderTheSetupStepsFolder()
    {
        var before = DiagnosticDoneMark.Folder;
        // DefaultFolder(root) puts the mark folder under the test's temp folder instead of the
        // real local data folder.
        DiagnosticDoneMark.Folder = DiagnosticDoneMark.DefaultFolder(root);
        try
        {
            var user = Guid.NewGuid();
            var finished = new SampleResult { Code = "完了" };
            Assert.True(DiagnosticDoneMark.ShouldWrite(true, finished));
            Assert.False(DiagnosticDoneMark.ShouldWrite(false, finished));
            // With an empty id, ResolveUser parses the trimmed text instead. Unparseable text with
            // no id yields null, and Write with a null user writes nothing and returns null.
            Assert.Equal(user, DiagnosticDoneMark.ResolveUser(Guid.Empty, " " + user + " "));
            Assert.Null(DiagnosticDoneMark.Write(DiagnosticDoneMark.ResolveUser(null, "not-a-guid"), DateTime.Now, "v"));

            var path = DiagnosticDoneMark.Write(user, new DateTime(2026, 12, 1, 9, 0, 0), AppVersionInfo.DisplayVersion);
            Assert.Equal(Path.Combine(root, "IXVOFEN", "導入手順", "PC診断_調べ終えた_" + user.ToString("D") + ".txt"), path);
            Assert.Contains("版=" + AppVersionInfo.DisplayVersion, File.ReadAllText(path!));
            // A second run replaces the mark in place.
            Assert.Equal(path, DiagnosticDoneMark.Write(user, DateTime.Now, "2"));
            // A single file shows that the mark's path depends only on the user, not on the time
            // or version written into it.
            Assert.Single(Directory.GetFiles(DiagnosticDoneMark.Folder));
        }
        finally { DiagnosticDoneMark.Folder = before; }
    }
}
