/*
 * Checks that ProjectEditCommit leaves the list and the original project unchanged when persisting
 * fails. This holds even if EnsureCurrent runs while the save is still pending.
 */
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class ProjectEditCommitTests
{
    [Fact]
    public async Task AFailedSaveKeepsTheOriginalWhenTheScreenChecksItWhileTheSaveRuns()
    {
        var original = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A" };
        var edited = new ProjectData { ProjectId = original.ProjectId, Name = "現場B" };
        var projects = new List<ProjectData> { original };
        var persist = new TaskCompletionSource<bool>();

        // The persist task stays incomplete until SetResult, so EnsureCurrent runs in the middle
        // of the save.
        var save = ProjectEditCommit.TryAsync(projects, original, edited, () => persist.Task);
        ProjectEditCommit.EnsureCurrent(projects, original);
        persist.SetResult(false);

        Assert.False(await save);
        Assert.Same(original, Assert.Single(projects));
        Assert.Equal("現場A", original.Name);
    }
}
