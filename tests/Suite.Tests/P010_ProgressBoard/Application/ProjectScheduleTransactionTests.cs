using ProgressBoard;
using ProgressBoard.Application.Hierarchy;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class ProjectScheduleTransactionTests
{
    // The caller hands the store in; this one keeps the project in a real data.json.
    sealed class DataJsonStore(string path, ProgressStepSettings steps) : IProjectScheduleTransactionStore
    {
        /// <summary>
        /// Receipts live only in this store's memory; ReadAsync passes a copy of them, which is
        /// what lets a repeated operation be answered from its earlier receipt.
        /// </summary>
        readonly List<ProjectScheduleImmutableReceipt> receipts = [];
        public Task<ProjectScheduleTransactionWorkingSet> ReadAsync(Guid projectId, CancellationToken ct)
            => Task.FromResult(new ProjectScheduleTransactionWorkingSet(new ProgressDataService().Load(path).Projects.Single(x => x.ProjectId == projectId), steps, receipts.ToArray(), []));
        public Task<ProjectScheduleStoreResult> SaveAsync(ProjectScheduleSaveCandidate candidate, CancellationToken ct)
        {
            var board = new ProgressDataService().Load(path);
            // The whole project object is replaced in place. If FindIndex returns -1, the indexer
            // throws rather than appending.
            board.Projects[board.Projects.FindIndex(x => x.ProjectId == candidate.WorkingSet.Project.ProjectId)] = candidate.WorkingSet.Project;
            new ProgressDataService().Save(path, board);
            receipts.Add(candidate.Receipt);
            return Task.FromResult(new ProjectScheduleStoreResult(ProjectScheduleStoreOutcome.Committed, candidate.Receipt));
        }
        public Task<ProjectScheduleStoreResult> RollbackAsync(ProjectScheduleRollbackCandidate candidate, CancellationToken ct) => throw new NotSupportedException();
    }

    [Fact]
    public async Task AMajorAndMiddleItemGetAScheduleThatIsSavedOnceAndRolledBack()
    {
        // A fresh temp folder per run, so data.json starts out holding only this project.
        var path = Path.Combine(Directory.CreateTempSubdirectory("p010-schedule").FullName, "data.json");
        var steps = ProgressStepSettings.Default();
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "倉庫改修", UpdatedAt = "v1" };
        project.Members.Add(new ProjectMember { CommonUserId = 7, DisplayName = "山田" });
        Assert.True(ProjectHierarchyCompatibility.TryAddMajor(project, steps, "基礎工事", out _));
        var major = ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.Name == "基礎工事");
        Assert.True(ProjectHierarchyCompatibility.TryAddMiddle(project, steps, major.MajorId, "配筋", out _));
        var middle = ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.Name == "基礎工事").Middles.Single(x => x.Name == "配筋");
        Assert.True(ProjectHierarchyCompatibility.TryAddSmallTask(project, steps, major.MajorId, middle.MiddleId, "鉄筋の検査", out _));
        var small = ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.Name == "基礎工事").Middles.Single(x => x.Name == "配筋").SmallTasks.Single(x => x.Name == "鉄筋の検査");
        new ProgressDataService().Save(path, new BoardData { Projects = [project] });
        // The version is read back from what was written, not taken from the in-memory "v1". The
        // store compares against the written value.
        var version = new ProgressDataService().Load(path).Projects.Single().UpdatedAt;

        var service = new ProjectScheduleTransactionService(new DataJsonStore(path, steps));
        // The scope names the middle item. Its last slot is Guid.Empty, and the small task is
        // passed on the request instead.
        var scope = new ProjectScheduleScope(ProjectScheduleScopeType.Middle, project.ProjectId, major.MajorId, middle.MiddleId, Guid.Empty);
        var start = new DateTimeOffset(2026, 6, 1, 9, 0, 0, TimeSpan.FromHours(9));
        // 09:00 to 11:00 at +09:00. The version is the one read back from the file.
        var request = new ProjectScheduleTransactionRequest(project.ProjectId, scope, small.SmallTaskId, "配筋検査", start, start.AddHours(2), "山田", 7, "", "Tokyo Standard Time", Guid.NewGuid(), version);

        var saved = Assert.IsType<ProjectScheduleTransactionReady>(await service.ExecuteAsync(request, default));
        var stored = new ProgressDataService().Load(path).Projects.Single();
        Assert.Equal("配筋検査", ProjectHierarchyCompatibility.Read(stored, steps).Schedules.Single(x => x.ScheduleId == saved.ScheduleId).Title);
        Assert.Equal(version, saved.Receipt.PreviousProjectVersion);
        Assert.Equal(stored.UpdatedAt, saved.Receipt.NewProjectVersion);
        // The same operation again replays the receipt; a new operation on the old version is refused.
        Assert.Equal(saved.Receipt, Assert.IsType<ProjectScheduleTransactionReady>(await service.ExecuteAsync(request, default)).Receipt);
        // Same content under a new operation id, still on the old version. This is not a replay,
        // so it is refused and the file keeps one schedule.
        Assert.IsType<ProjectScheduleTransactionConflict>(await service.ExecuteAsync(request with { OperationId = Guid.NewGuid() }, default));
        Assert.Single(ProjectHierarchyCompatibility.Read(new ProgressDataService().Load(path).Projects.Single(), steps).Schedules);

        // The rollback must quote the version the save produced, not the one it started from.
        var rollback = Assert.IsType<ProjectScheduleRollbackReady>(await service.RollbackAsync(new(project.ProjectId, saved.ScheduleId, scope, Guid.NewGuid(), stored.UpdatedAt), default));
        Assert.Equal(saved.Receipt.Fingerprint, rollback.Receipt.SaveReceiptFingerprint);
        // The same schedule under a project-wide scope does not match the middle scope it was
        // saved under.
        Assert.IsType<ProjectScheduleRollbackInvalid>(await service.RollbackAsync(new(project.ProjectId, saved.ScheduleId, ProjectScheduleScope.ForProject(project.ProjectId), Guid.NewGuid(), stored.UpdatedAt), default));
    }
}
