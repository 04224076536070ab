using ProgressBoard;
using ProgressBoard.Application.Hierarchy;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class HierarchyTaskCreationTests
{
    [Fact]
    public async Task AnLAddedFromTheCoverIsSavedBesideOthersChanges_AndAnMIsThenAddedUnderIt()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("p010-major").FullName, "data.json");
        var steps = new ProgressStepSettings();
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "倉庫改修" };
        Assert.True(ProjectHierarchyCompatibility.TryAddMajor(project, steps, "基礎工事", out var error), error);
        new ProgressDataService().Save(path, new BoardData { Projects = [project] });
        var original = new ProgressDataService().Load(path).Projects.Single();
        // Another PC adds an L after this board was read.
        Assert.True((await BoardCommit.ApplyAsync(path, project.ProjectId, latest =>
            (ProjectHierarchyCompatibility.TryAddMajor(latest, steps, "外構", out var why), why))).Ok);

        // The cover's AddMajorAsync: the creation service's copy is saved through BoardCommit.
        var created = await new HierarchyNavigationMutationAdapter(() => true).CreateMajorAsync(original, steps, "内装",
            async edited => (await BoardCommit.ApplyAsync(path, original.ProjectId,
                latest => HierarchyTaskMutationUseCase.AddMajor(latest, original, edited, steps))).Ok,
            CancellationToken.None, added => added.ProblemSummary = "床と壁");

        Assert.True(created.Changed, created.Message);
        var majors = ProjectHierarchyCompatibility.Read(new ProgressDataService().Load(path).Projects.Single(), steps).Majors;
        Assert.Equal(["基礎工事", "外構", "内装"], majors.OrderBy(x => x.DisplayOrder).Select(x => x.Name));
        Assert.Equal((created.EntityId, "床と壁"), (majors.Single(x => x.Name == "内装").MajorId, majors.Single(x => x.Name == "内装").ProblemSummary));
        var middle = await BoardCommit.ApplyAsync(path, project.ProjectId, latest => HierarchyTaskMutationUseCase.AddMiddle(
            latest, created.EntityId!.Value, new HierarchyTaskDraft("床張り", "", "", 0, [], ""), steps, null));
        Assert.True(middle.Ok, middle.Message);
    }
}
