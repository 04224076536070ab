/*
 * Checks ProjectRecords and task deletion against a temporary folder. The daily report database,
 * set through a static delegate, is backed up into a trash room, purged for one project only, and
 * restored from the backup. The second test shows that a major task cannot be deleted while its
 * important files folder still holds a file. Once the file is gone, the task is marked deleted
 * rather than removed.
 */
using Microsoft.Data.Sqlite;
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class ProjectRecordsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010-records-").FullName;

    public void Dispose()
    {
        // DailyReportDatabase is static, so it is reset to keep this database from reaching other
        // tests.
        ProjectRecords.DailyReportDatabase = null;
        Directory.Delete(root, true);
    }

    private long Count(string db, Guid projectId)
    {
        // With pooling off, closing the connection releases the file, so Dispose can delete the
        // folder.
        using var c = new SqliteConnection($"Data Source={db};Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM daily_report_index WHERE project_id=$id";
        cmd.Parameters.AddWithValue("$id", projectId.ToString("D"));
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void ProjectDailyReportsAreBackedUpPurgedAndPutBackFromTheTrashRoom()
    {
        var db = Path.Combine(root, "daily.db");
        ProjectRecords.DailyReportDatabase = () => db;
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "倉庫の改修" };
        var other = Guid.NewGuid();
        using (var c = new SqliteConnection($"Data Source={db};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE daily_report_index(id TEXT PRIMARY KEY, project_id TEXT, body TEXT, hours REAL);"
                + "INSERT INTO daily_report_index VALUES ('a',$p,'配筋',1.5),('b',$p,NULL,2),('c',$o,'他',3)";
            cmd.Parameters.AddWithValue("$p", project.ProjectId.ToString("D"));
            cmd.Parameters.AddWithValue("$o", other.ToString("D"));
            cmd.ExecuteNonQuery();
        }
        var room = Directory.CreateDirectory(Path.Combine(root, "消した物", "room")).FullName;

        // Before any backup, the room reports the daily reports (日報) as missing.
        Assert.Equal(["日報"], ProjectRecords.MissingBackups(room, true));
        ProjectRecords.Backup(room, project);
        ProjectRecords.Purge(room, project.ProjectId);
        // The purge removes both rows of this project, and the other project keeps its one row.
        Assert.Equal(0, Count(db, project.ProjectId));
        Assert.Equal(1, Count(db, other));
        Assert.Empty(ProjectRecords.MissingBackups(room, true));

        ProjectRecords.Restore(room, project.ProjectId);
        Assert.Equal(2, Count(db, project.ProjectId));
        // After Restore, PutBackAll has nothing left to put back, and the count stays at 2 with no
        // duplicates.
        Assert.Empty(ProjectRecords.PutBackAll(room));
        Assert.Equal(2, Count(db, project.ProjectId));
        // No backup of the other project exists in the room, so restoring it throws.
        Assert.Throws<InvalidDataException>(() => ProjectRecords.Restore(room, other));
    }

    [Fact]
    public void TaskWithImportantFilesIsNotDeletedUntilTheFilesAreGone()
    {
        var steps = ProgressStepSettings.Default();
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A" };
        Assert.True(ProjectHierarchyCompatibility.TryAddMajor(project, steps, "基礎工事", out _));
        var major = ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.Name == "基礎工事").MajorId;
        // The folder is written into right away, so the call with true yields a folder that
        // exists.
        var folder = TaskImportantFiles.Folder(root, project, major, true);
        File.WriteAllText(Path.Combine(folder, "図面.pdf"), "x");
        File.WriteAllText(Path.Combine(folder, TaskImportantFiles.LinkFile), "[]");

        // The link file is not listed; only the PDF counts as an important file.
        Assert.Equal("図面.pdf", Assert.Single(TaskImportantFiles.ListFiles(root, project, major)).Name);
        Assert.False(ProjectTaskDeletion.TryDeleteMajor(root, project, steps, major, "佐藤", "2026-12-13", out var refused));
        Assert.Equal(ProjectTaskDeletion.HasFilesText, refused);

        File.Delete(Path.Combine(folder, "図面.pdf"));
        // With the PDF gone, deletion succeeds, and the major stays in the hierarchy flagged
        // Deleted.
        Assert.True(ProjectTaskDeletion.TryDeleteMajor(root, project, steps, major, "佐藤", "2026-12-13", out _));
        Assert.True(ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.MajorId == major).Deleted);
    }
}
