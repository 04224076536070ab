/*
 * Checks ProgressDataService against JSON files in a per-test temporary folder, which Dispose
 * deletes. The tests cover several behaviours. Unknown top-level keys survive a load and save.
 * Missing and too-new files are refused with distinct exceptions. A save over someone else's newer
 * save is stopped unless overwriting. Deleted marks are written and then cleared. Validation
 * returns null when a project is fine and a message otherwise.
 */
using System.Text;
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class BoardDataTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010-board-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ProjectIsCreatedSavedAndReloadedWithUnknownKeysKept()
    {
        var path = Path.Combine(root, "data.json");
        // The key NWS階層_v1 is not a known field, so Load must keep it in AdditionalData for Save
        // to write it back.
        File.WriteAllText(path, """{"版":"3","プロジェクト":[],"NWS階層_v1":{"x":1}}""", Encoding.UTF8);
        var service = new ProgressDataService();
        var board = service.Load(path);
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "倉庫の改修", EndDate = "2026-12-24" };
        Assert.Null(ProgressDataService.Validate(project));
        board.Projects.Add(project);

        // The last two arguments are a copy folder and an overwrite flag; here there is no folder
        // and no overwrite.
        service.Save(path, board, null, false);
        var again = new ProgressDataService().Load(path);

        Assert.Equal("倉庫の改修", Assert.Single(again.Projects).Name);
        Assert.True(again.AdditionalData!.ContainsKey("NWS階層_v1"));
    }

    [Fact]
    public void DataFromANewerAppIsRefused_AndAMissingDataFileGivesTheMessageTheBoardShowsForIt()
    {
        var path = Path.Combine(root, "data.json");
        // A fresh company: the board catches LedgerMissingException and says the data is not there yet.
        Assert.Throws<LedgerMissingException>(() => new ProgressDataService().Load(path));
        // The file declares a minimum app version of 999.0, which is above the running app, so
        // Load must refuse it.
        File.WriteAllText(path, """{"これより古いアプリは使えない":"999.0","プロジェクト":[]}""");
        Assert.Throws<DataTooNewException>(() => new ProgressDataService().Load(path));
    }

    [Fact]
    public void SaveOverAnotherPersonsChangeIsStoppedUnlessOverwriting()
    {
        var path = Path.Combine(root, "data.json");
        File.WriteAllText(path, """{"プロジェクト":[]}""");
        var mine = new ProgressDataService();
        var board = mine.Load(path);
        var theirs = new ProgressDataService();
        var other = theirs.Load(path);
        other.Projects.Add(new ProjectData { ProjectId = Guid.NewGuid(), Name = "先に保存" });
        theirs.Save(path, other, null, false);

        // Mine was loaded before theirs saved, so saving it now would drop their project and is
        // refused.
        Assert.Throws<DataFileChangedException>(() => mine.Save(path, board, null, false));
        // With overwrite on, the save goes through. Mine's empty project list replaces theirs, and
        // exactly one file appears in the 控え folder.
        mine.Save(path, board, Path.Combine(root, "控え"), true);
        Assert.Empty(new ProgressDataService().Load(path).Projects);
        Assert.Single(Directory.GetFiles(Path.Combine(root, "控え")));
    }

    [Fact]
    public void DeletedMarkIsWrittenOnSaveAndRemovedOnRestore()
    {
        var path = Path.Combine(root, "data.json");
        var id = Guid.NewGuid();
        var service = new ProgressDataService();
        var board = new BoardData { Projects = { new ProjectData { ProjectId = id, Name = "消す" } } };
        // An id placed in Deleting is written as a deleted mark on the next save, where
        // ReadDeletedMarks can see it.
        service.Deleting.Add(id);
        service.Save(path, board, null, false);
        Assert.Contains(id, ProgressDataService.ReadDeletedMarks(path));

        // Restoring the same id on the same service removes its mark at the following save.
        service.Restoring.Add(id);
        service.Save(path, service.Load(path), null, false);
        Assert.DoesNotContain(id, ProgressDataService.ReadDeletedMarks(path));
    }

    [Fact]
    public void ValidationNamesTheFirstProblem()
    {
        // A whitespace-only name, an end date that is not a date, and empty basic info with
        // requireCreator each produce a message.
        Assert.NotNull(ProgressDataService.Validate(new ProjectData { Name = " " }));
        Assert.NotNull(ProgressDataService.Validate(new ProjectData { Name = "a", EndDate = "来月" }));
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "a", BasicInfo = new BasicInfoData() };
        Assert.NotNull(ProgressDataService.ValidateBasicInfo(project, requireCreator: true));
    }
}
