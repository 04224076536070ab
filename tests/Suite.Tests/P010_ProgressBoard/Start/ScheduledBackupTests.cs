/*
 * Runs the scheduled backup end to end. Folder settings and a daily schedule are saved for the
 * app, and two projects get folders holding one file each. The sync call then copies the data
 * folder and each project folder into date-named subfolders of the backup folder. It also records
 * the run, so the schedule is no longer due.
 */
using AltaRo;
using ProgressBoard;
using Suite.Tests.P006_AltaRo;

namespace Suite.Tests.P010_ProgressBoard.Start;

/// <summary>The backup App.SignIn takes on an administrator's PC when the schedule is due.</summary>
[Collection(AltaRoRoot.Name)]
public sealed class ScheduledBackupTests
{
    [Fact]
    public void ADueScheduleCopiesTheDataFolderAndTheProjectFoldersAndRecordsTheRun()
    {
        using var altaRo = new AltaRoRoot();
        const string app = "プロジェクト管理";
        var main = Directory.CreateDirectory(Path.Combine(altaRo.Root, "資料")).FullName;
        var backup = Path.Combine(altaRo.Root, "控え");
        new NwsFolders { MainFolder = main, BackupFolder = backup }.Save(app);
        // A daily schedule at hour 0, minute 0 with no recorded run is due when the sync runs, as
        // the copies asserted below show.
        new BrilevioBackupSchedule { どうする = BrilevioBackupSchedule.やり方.毎日, 時 = 0, 分 = 0 }.Save(app);
        var dataPath = NwsPaths.SharedFile(app, "data.json");
        var projects = new[] { "倉庫の改修", "事務所" }.Select(n => new ProjectData { ProjectId = Guid.NewGuid(), Name = n, CreatedAt = "2026-04-01" }).ToList();
        new ProgressDataService().Save(dataPath, new BoardData { Projects = projects });
        var folders = projects.Select(p => ProjectFolder.EnsureFor(Path.GetDirectoryName(dataPath)!, p).Path).ToList();
        foreach (var folder in folders) File.WriteAllText(Path.Combine(folder, "図面.txt"), folder);

        BackupSettingsSync.開いたときに写してから見る(app, null, null);

        var day = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.True(File.Exists(Path.Combine(backup, "プロジェクト管理のデータ", day, "data.json")));
        foreach (var folder in folders)
            Assert.True(File.Exists(Path.Combine(backup, "プロジェクトの資料", day, Path.GetRelativePath(ProjectFolder.RootFor(Path.GetDirectoryName(dataPath)!), folder), "図面.txt")));
        Assert.NotEqual("", BrilevioBackupSchedule.Load(app).最後に取った日);
        // Once the run is recorded, Due is false for the same moment.
        Assert.False(BackupSettingsSync.Due(BrilevioBackupSchedule.Load(app), DateTime.Now));
    }
}
