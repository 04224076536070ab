using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Start;

public sealed class ProjectDeletionTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010-trash-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ADeletedProjectGoesToTheTrashWithItsFolderAndComesBackOnRestore()
    {
        var dataPath = Path.Combine(root, "data.json");
        var id = Guid.NewGuid();
        var other = Guid.NewGuid();
        new ProgressDataService().Save(dataPath, new BoardData
        {
            Projects = [new ProjectData { ProjectId = id, ProjectNumber = "P-001", Name = "倉庫の改修" }, new ProjectData { ProjectId = other, Name = "事務所" }]
        });
        var docs = Path.Combine(root, "プロジェクト資料", "倉庫の改修");
        Directory.CreateDirectory(docs);
        File.WriteAllText(Path.Combine(docs, ".project-id"), id.ToString("D"));

        // As the board deletes: only when no user files are left in the project's folders.
        var deleted = ProjectDeletion.Delete(dataPath, id, "山田", new DateTime(2026, 12, 10, 9, 0, 0), requireNoUserFiles: true);

        Assert.True(deleted.Ok, deleted.Message);
        Assert.Equal([other], new ProgressDataService().Load(dataPath).Projects.Select(p => p.ProjectId));
        Assert.Contains(id, ProgressDataService.ReadDeletedMarks(dataPath));
        Assert.False(Directory.Exists(docs));
        var room = Assert.Single(ProjectDeletion.List(dataPath));
        Assert.Equal((id, "P-001", "山田", false), (room.ProjectId, room.Number, room.DeletedBy, room.Restored));
        Assert.Contains("P-001", ProjectDeletion.DeletedNumbers(root));

        var restored = ProjectDeletion.Restore(dataPath, room.Path, "山田", new DateTime(2026, 12, 11, 9, 0, 0));

        Assert.True(restored.Ok, restored.Message);
        Assert.Equal([other, id], new ProgressDataService().Load(dataPath).Projects.Select(p => p.ProjectId));
        Assert.DoesNotContain(id, ProgressDataService.ReadDeletedMarks(dataPath));
        Assert.Equal(id.ToString("D"), File.ReadAllText(Path.Combine(docs, ".project-id")));
        Assert.True(Assert.Single(ProjectDeletion.List(dataPath)).Restored);
        Assert.Empty(ProjectDeletion.DeletedNumbers(root));
    }
}
