/*
 * Moves a file into a project's trash and checks its retention. The move removes the original, and
 * moving the same file a second time fails. Cleanup keeps the entry at 60 days and purges it at 61
 * days. A damaged JSON file in the trash root is counted as skipped rather than failed.
 */
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class ProjectTrashTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010-trash-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void FileMovedToTheTrashIsKeptUntilItsTimeAndThenPurged()
    {
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A" };
        var file = Path.Combine(root, "図面.pdf");
        File.WriteAllText(file, "pdf");
        var deletedAt = new DateTime(2026, 10, 1, 9, 0, 0);

        var moved = ProjectTrash.TryMove(root, project, file, "資料", Guid.Empty, "佐藤", "佐藤", deletedAt, false);
        Assert.True(moved.Ok, moved.Message);
        Assert.False(File.Exists(file));
        // The source file no longer exists, so a second move fails.
        Assert.False(ProjectTrash.TryMove(root, project, file, "資料", Guid.Empty, "佐藤", "佐藤", deletedAt, false).Ok);

        // Sixty days after deletion the entry is still kept.
        Assert.Equal(0, ProjectTrash.CleanupAllWithReport(root, new[] { project }, deletedAt.AddDays(60)).Purged);
        Assert.True(File.Exists(Path.Combine(ProjectTrash.Root(root, project), moved.Entry!.StoredRelativePath)));
        File.WriteAllText(Path.Combine(ProjectTrash.Root(root, project), "壊れた.json"), "{");
        // At 61 days the entry is purged, and the damaged JSON counts once as skipped.
        var cleaned = ProjectTrash.CleanupAllWithReport(root, new[] { project }, deletedAt.AddDays(61));
        Assert.Equal((1, 1, 0), (cleaned.Purged, cleaned.Skipped, cleaned.Failed));
        // The entry's folder is named by its EntryId in N format, and it is removed.
        Assert.False(Directory.Exists(Path.Combine(ProjectTrash.Root(root, project), moved.Entry.EntryId.ToString("N"))));
    }
}
