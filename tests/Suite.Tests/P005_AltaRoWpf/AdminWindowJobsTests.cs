/*
 * Runs the AltaRo jobs the admin window relies on, with no UI: the backup schedule, the
 * folder-settings check, a backup run and a folder move. Each test first creates an AltaRoRoot,
 * which points the data root at a fresh temp folder and restores the process environment on
 * dispose. The shared collection keeps these tests from running in parallel with others that
 * change the same process-wide settings.
 */
using AltaRo;
using Suite.Tests.P006_AltaRo;

namespace Suite.Tests.P005_AltaRoWpf;

/// <summary>What the admin window (BrilevioAdminWindow) asks of AltaRo, run without the window.</summary>
[Collection(AltaRoRoot.Name)]
public class AdminWindowJobsTests
{
    [Fact]
    public void BackupSchedule_IsSavedAndLoaded_AndAWeekWithoutDaysIsFlagged()
    {
        using var root = new AltaRoRoot();
        var plan = BrilevioBackupSchedule.Load("プロジェクト管理");
        // An app with nothing saved loads in the none mode.
        Assert.Equal(BrilevioBackupSchedule.やり方.なし, plan.どうする);

        plan.どうする = BrilevioBackupSchedule.やり方.週ごと;
        // A weekly plan with no days chosen yet gets a description starting with ★, the mark that
        // flags a problem.
        Assert.StartsWith("★", plan.説明);
        // The days are given Friday first, yet the saved description lists them in week order
        // (月・金) with the time zero-padded as 07:30.
        plan.曜日 = new List<DayOfWeek> { DayOfWeek.Friday, DayOfWeek.Monday };
        plan.時 = 7;
        plan.分 = 30;
        // 取りました records when a backup was taken. After a reload it shows to the minute, with the
        // seconds dropped.
        plan.取りました(new DateTime(2026, 12, 1, 7, 31, 0));
        plan.Save("プロジェクト管理");

        var again = BrilevioBackupSchedule.Load("プロジェクト管理");
        Assert.Equal("毎週 月・金 07:30", again.説明);
        Assert.Equal("2026-12-01 07:31", again.最後に取った日);
    }

    [Fact]
    public void FolderCheck_FlagsMissingFolders_AndABackupInsideTheMainFolder()
    {
        using var root = new AltaRoRoot();
        var main = Directory.CreateDirectory(Path.Combine(root.Root, "main")).FullName;
        // The default settings have neither folder set, so Check returns two ★ problems.
        Assert.Equal(2, new NwsFolders().Check().Count(p => p.StartsWith('★')));

        var folders = new NwsFolders { MainFolder = main, BackupFolder = Path.Combine(main, "backup") };
        // A backup folder inside the main folder is flagged. Moving it beside the main folder
        // clears every problem.
        Assert.Contains(folders.Check(), p => p.Contains("資料フォルダの中"));
        folders.BackupFolder = Path.Combine(root.Root, "backup");
        Assert.Empty(folders.Check());

        folders.Save("プロジェクト管理");
        Assert.Equal(folders.BackupFolder, NwsFolders.Load("プロジェクト管理").BackupFolder);
    }

    [Fact]
    public void BackupNow_CopiesTheWorks_AndKeepsFilesThatWereDeleted()
    {
        using var root = new AltaRoRoot();
        var works = Directory.CreateDirectory(Path.Combine(root.Root, "main", "制作物", "suzuki")).FullName;
        var backup = Path.Combine(root.Root, "backup");
        File.WriteAllText(Path.Combine(works, "a.txt"), "a");
        File.WriteAllText(Path.Combine(works, "b.txt"), "b");
        var source = Path.GetDirectoryName(works)!;

        Assert.True(BrilevioBackup.Run(source, backup).Success);
        File.Delete(Path.Combine(works, "b.txt"));
        // The second run is on the same day, after b.txt was deleted from the source.
        Assert.True(BrilevioBackup.Run(source, backup).Success);

        var day = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.True(File.Exists(Path.Combine(backup, day, "suzuki", "a.txt")));
        Assert.False(File.Exists(Path.Combine(backup, day, "suzuki", "b.txt")));
        // The day's folder mirrors the current tree without b.txt, and one file is counted as set
        // aside, so the deleted file is kept apart rather than lost.
        Assert.Equal(1, BrilevioBackup.退避した数(backup));
        Assert.Equal(new[] { day }, BrilevioBackup.退避した日(backup));
        Assert.StartsWith("最後のバックアップ", BrilevioBackup.StatusLine(backup));
        // CheckBefore objects to a backup target that lies inside the source.
        Assert.NotEmpty(BrilevioBackup.CheckBefore(source, Path.Combine(source, "inside")));
    }

    [Fact]
    public void Relocation_CopiesAndVerifies_ThenMarksTheOldFolderAsMoved()
    {
        using var root = new AltaRoRoot();
        // The main folder is the parent of the year folder, so the file sits one level below it.
        var main = Directory.CreateDirectory(Path.Combine(root.Root, "main", "2026")).Parent!.FullName;
        File.WriteAllText(Path.Combine(main, "2026", "見積.txt"), "見積");
        var target = Path.Combine(root.Root, "nas");

        // A target inside the source is refused, while a separate target with its own backup
        // folder passes.
        Assert.NotEmpty(BrilevioRelocate.CheckBeforeMove(main, Path.Combine(main, "sub"), ""));
        Assert.Empty(BrilevioRelocate.CheckBeforeMove(main, target, Path.Combine(root.Root, "backup")));
        // TotalBytes sums the file sizes under the folder. With one file, it equals that file's
        // length.
        Assert.Equal(new FileInfo(Path.Combine(main, "2026", "見積.txt")).Length, BrilevioRelocate.TotalBytes(main));

        var r = BrilevioRelocate.CopyAndVerify(main, target);
        Assert.True(r.Success, r.Message);
        Assert.Equal("見積", File.ReadAllText(Path.Combine(target, "2026", "見積.txt")));
        // After a verified copy, the old folder records where it moved to, and the new folder
        // carries no such mark.
        Assert.Equal(target, NwsPaths.MovedTo(main));
        Assert.Null(NwsPaths.MovedTo(target));
    }
}
