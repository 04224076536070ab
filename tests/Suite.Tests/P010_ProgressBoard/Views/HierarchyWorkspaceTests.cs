/*
 * Builds a ledger with one project holding a single L, M and small task, saves it, and checks what
 * the status timeline and the M row card read back from the file. It then runs the L screen's save
 * through BoardCommit.ApplyAsync, whose callback edits the project as held in the ledger and
 * reports success or a reason. Finally it checks that a refused edit leaves the stored L name as
 * it was.
 */
using ProgressBoard;
using ProgressBoard.Views.Hierarchy;

namespace Suite.Tests.P010_ProgressBoard.Views;

public class HierarchyWorkspaceTests
{
    [Fact]
    public async Task TheScreensListTheProjectsLAndMAndSItems_AndAnEditedLIsSavedToTheLedger()
    {
        // CreateTempSubdirectory gives each run its own new folder, so this ledger file never
        // meets another test's.
        var folder = Directory.CreateTempSubdirectory("p010-hier").FullName;
        var path = Path.Combine(folder, "data.json");
        var steps = new ProgressStepSettings();
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "新社屋", Importance = "B", Creator = "山田" };
        Assert.True(ProjectHierarchyCompatibility.TryAddMajor(project, steps, "設計", out var error), error);
        // The new item's id is only known once it has been added, so each Try call is followed by
        // a fresh Read to fetch the id that the next addition needs.
        var majorId = ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.Name == "設計").MajorId;
        Assert.True(ProjectHierarchyCompatibility.TryAddMiddle(project, steps, majorId, "基本設計", out error), error);
        var middleId = ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.MajorId == majorId).Middles.Single().MiddleId;
        Assert.True(ProjectHierarchyCompatibility.TryAddSmallTask(project, steps, majorId, middleId, "平面図", out error), error);
        new ProgressDataService().Save(path, new BoardData { Projects = { project } });

        // What the cover and the L screen show, read back from the ledger.
        var loaded = new ProgressDataService().Load(path).Projects.Single();
        // The timeline is built as of a fixed day, so the result does not depend on the clock;
        // exactly one L must come back.
        var status = Assert.Single(ProjectStatusTimeline.Build(loaded, steps, new DateOnly(2026, 12, 1)));
        Assert.Equal("設計", status.Name);
        var middle = Assert.Single(status.Middles);
        Assert.Equal(("基本設計", 1), (middle.Name, middle.SmallTaskCount));
        var major = ProjectHierarchyCompatibility.Read(loaded, steps).Majors.Single();
        // The card gets a due date long past, so Overdue holds on any day the test runs; the title
        // joins the project name and the M name with a full-width slash.
        var row = HierarchyChildItem.WithState(major.Middles[0].MiddleId, major.Middles[0].Name, "", major.Middles[0].State, false)
            .WithCard(loaded, "M", major.Middles[0].Name, "佐藤", 2, "2000-01-01", "", 0, major.Middles[0].State, major.Middles[0].CreatedAt);
        Assert.Equal("新社屋／基本設計", row.Title);
        Assert.True(row.Overdue);

        // The L screen's save: the edit goes onto the newest ledger and is written back.
        var saved = await BoardCommit.ApplyAsync(path, project.ProjectId, held =>
            ProjectHierarchyCompatibility.TryUpdateMajor(held, steps, majorId, "実施設計", "佐藤", ["鈴木"], "概要", "2000-01-31", out var why, "山田")
                ? (true, "") : (false, why));
        // The callback returns (true, "") to keep the edit and (false, why) to pass the refusal
        // reason out as Message.
        Assert.True(saved.Ok, saved.Message);
        var after = Assert.Single(ProjectStatusTimeline.Build(new ProgressDataService().Load(path).Projects.Single(), steps, new DateOnly(2026, 12, 1)));
        Assert.Equal(("実施設計", "佐藤"), (after.Name, after.Responsible));
        // The new due date also lies in the past, so the L's alert is Red.
        Assert.Equal(TaskOversight.Kind.Red, after.Alert);

        // TryUpdateMajor refuses an empty name, so Ok is false and the reloaded ledger still holds
        // the previous name.
        var refused = await BoardCommit.ApplyAsync(path, project.ProjectId, held =>
            ProjectHierarchyCompatibility.TryUpdateMajor(held, steps, majorId, "", "佐藤", [], "", "", out var why) ? (true, "") : (false, why));
        Assert.False(refused.Ok);
        Assert.Equal("実施設計", ProjectHierarchyCompatibility.Read(new ProgressDataService().Load(path).Projects.Single(), steps).Majors.Single().Name);
    }
}
