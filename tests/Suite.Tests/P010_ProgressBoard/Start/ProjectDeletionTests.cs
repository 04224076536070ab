/*
 * Tests the ProjectDeletion round trip. Delete removes a project from the board's data file,
 * records a deleted mark, moves its document folder into a trash room and lists that room; Restore
 * brings both back. The first class makes the folder by hand beside the data file and tags it with
 * a .project-id file. The second configures a main document folder through AltaRo and lets
 * ProjectFolder.EnsureFor create it. The data must be saved before Delete, and Restore needs the
 * room path that List or Delete returns.
 */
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
        // The folder is named after the project and holds only the id file, so the guarded delete
        // below finds no user files to refuse over.
        var docs = Path.Combine(root, "プロジェクト資料", "倉庫の改修");
        Directory.CreateDirectory(docs);
        File.WriteAllText(Path.Combine(docs, ".project-id"), id.ToString("D"));

        // As the board deletes: only when no user files are left in the project's folders.
        var deleted = ProjectDeletion.Delete(dataPath, id, "山田", new DateTime(2026, 12, 10, 9, 0, 0), requireNoUserFiles: true);

        Assert.True(deleted.Ok, deleted.Message);
        // Only the other project remains in the saved data.
        Assert.Equal([other], new ProgressDataService().Load(dataPath).Projects.Select(p => p.ProjectId));
        Assert.Contains(id, ProgressDataService.ReadDeletedMarks(dataPath));
        Assert.False(Directory.Exists(docs));
        // Exactly one trash room is listed; its record carries the id, the project number, the
        // deleting user and a false Restored flag.
        var room = Assert.Single(ProjectDeletion.List(dataPath));
        Assert.Equal((id, "P-001", "山田", false), (room.ProjectId, room.Number, room.DeletedBy, room.Restored));
        // DeletedNumbers takes the root folder rather than the data file, and reports the number
        // while the project sits in the trash.
        Assert.Contains("P-001", ProjectDeletion.DeletedNumbers(root));

        var restored = ProjectDeletion.Restore(dataPath, room.Path, "山田", new DateTime(2026, 12, 11, 9, 0, 0));

        Assert.True(restored.Ok, restored.Message);
        // The restored project is appended after the one that stayed, not put back in its first
        // position.
        Assert.Equal([other, id], new ProgressDataService().Load(dataPath).Projects.Select(p => p.ProjectId));
        Assert.DoesNotContain(id, ProgressDataService.ReadDeletedMarks(dataPath));
        Assert.Equal(id.ToString("D"), File.ReadAllText(Path.Combine(docs, ".project-id")));
        // The room stays listed after restore, now flagged Restored, while DeletedNumbers stops
        // reporting its number.
        Assert.True(Assert.Single(ProjectDeletion.List(dataPath)).Restored);
        Assert.Empty(ProjectDeletion.DeletedNumbers(root));
    }
}

/// <summary>With the 資料フォルダー configured (as registration requires), deletion finds the folder registration made.</summary>
[Collection(Suite.Tests.P006_AltaRo.AltaRoRoot.Name)]
public sealed class ProjectDeletionInDocumentFolderTests
{
    [Fact]
    public void TheFolderRegistrationMadeUnderTheDocumentFolderIsCheckedMovedToTheTrashAndRestored()
    {
        // The root is disposed at the end of the test; the collection attribute stops xUnit from
        // running tests that share it in parallel.
        using var altaRo = new Suite.Tests.P006_AltaRo.AltaRoRoot();
        var main = Directory.CreateDirectory(Path.Combine(altaRo.Root, "資料")).FullName;
        // With these settings saved under the app name, the folder EnsureFor creates lands under
        // the main folder, as the assert below checks.
        new AltaRo.NwsFolders { MainFolder = main, BackupFolder = Path.Combine(altaRo.Root, "控え") }.Save("プロジェクト管理");
        var dataPath = AltaRo.NwsPaths.SharedFile("プロジェクト管理", "data.json");
        var dataFolder = Path.GetDirectoryName(dataPath)!;
        var project = new ProjectData { ProjectId = Guid.NewGuid(), ProjectNumber = "P-002", Name = "倉庫の改修", CreatedAt = "2026-04-01" };
        new ProgressDataService().Save(dataPath, new BoardData { Projects = [project] });
        var folder = ProjectFolder.EnsureFor(dataFolder, project).Path;
        Assert.StartsWith(main, folder);
        // A user file left in the folder makes the guarded delete refuse, with a message starting
        // with FilesRemainText.
        File.WriteAllText(Path.Combine(folder, "見積.txt"), "1");

        var refused = ProjectDeletion.Delete(dataPath, project.ProjectId, "山田", new DateTime(2026, 12, 10, 9, 0, 0), requireNoUserFiles: true);
        Assert.False(refused.Ok);
        Assert.StartsWith(ProjectDeletion.FilesRemainText, refused.Message);

        File.Delete(Path.Combine(folder, "見積.txt"));
        var deleted = ProjectDeletion.Delete(dataPath, project.ProjectId, "山田", new DateTime(2026, 12, 10, 9, 5, 0), requireNoUserFiles: true);
        Assert.True(deleted.Ok, deleted.Message);
        Assert.False(Directory.Exists(folder));
        // A recursive search finds the id file below the returned room path, so the folder moved
        // into the trash with its contents.
        Assert.StartsWith(deleted.RoomPath!, Directory.GetFiles(deleted.RoomPath!, ".project-id", SearchOption.AllDirectories).Single());

        var restored = ProjectDeletion.Restore(dataPath, deleted.RoomPath!, "山田", new DateTime(2026, 12, 11, 9, 0, 0));
        Assert.True(restored.Ok, restored.Message);
        // Restore puts the id file back at the folder's original path.
        Assert.Equal(project.ProjectId.ToString("D"), File.ReadAllText(Path.Combine(folder, ".project-id")));
    }
}
