/*
 * Checks the in-memory hierarchy and schedule rules of ProjectHierarchyCompatibility against a
 * ProjectData built by the Project helper. That helper holds one member, with common user id 7,
 * and one major item holding one middle item. Completion tests move the middle and major items
 * through complete, force-complete and revive and check the recorded history. Schedule tests add,
 * replay, change and cancel one entry and refuse non-members. The last two tests cover the
 * count-limit policy at a read, and a stored hierarchy that cannot be parsed.
 */
using ProgressBoard;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Master;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class HierarchyStateTests
{
    /// <summary>
    /// Default step settings, passed to every call so all reads and writes use the same steps.
    /// </summary>
    private static readonly ProgressStepSettings Steps = ProgressStepSettings.Default();

    /// <summary>
    /// The add calls' out values are discarded, so the major and middle ids are read back by name
    /// and by single-child lookup; the middle ref carries both ids.
    /// </summary>
    private static (ProjectData Project, ProjectTaskRef Major, ProjectTaskRef Middle) Project()
    {
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A" };
        project.Members.Add(new ProjectMember { CommonUserId = 7, DisplayName = "佐藤" });
        Assert.True(ProjectHierarchyCompatibility.TryAddMajor(project, Steps, "基礎工事", out _));
        var major = ProjectHierarchyCompatibility.Read(project, Steps).Majors.Single(x => x.Name == "基礎工事");
        Assert.True(ProjectHierarchyCompatibility.TryAddMiddle(project, Steps, major.MajorId, "配筋", out _));
        var middle = ProjectHierarchyCompatibility.Read(project, Steps).Majors.Single(x => x.MajorId == major.MajorId).Middles.Single();
        return (project, new ProjectTaskRef(major.MajorId), new ProjectTaskRef(major.MajorId, middle.MiddleId));
    }

    [Fact]
    public void TaskIsCompletedForceCompletedAndRevivedWithHistory()
    {
        var (project, major, middle) = Project();

        // Completing the major while its middle item is still open is refused, and the message
        // names the open middle item.
        Assert.False(ProjectHierarchyCompatibility.TryComplete(project, Steps, major, "佐藤", out var refused));
        Assert.Contains("配筋", refused);
        Assert.True(ProjectHierarchyCompatibility.TryComplete(project, Steps, middle, "佐藤", out _));
        // Force-completing the major marks its middle item force-completed while keeping the fact
        // that it was already completed.
        Assert.True(ProjectHierarchyCompatibility.TryForceComplete(project, Steps, major, "施主の中止", "佐藤", out _));
        var forced = ProjectHierarchyCompatibility.StateOf(project, Steps, middle)!;
        Assert.True(forced.ForceCompleted);
        Assert.True(forced.BeforeForceCompleted);
        // The middle item cannot be revived on its own while its major is force-completed.
        Assert.False(ProjectHierarchyCompatibility.TryRevive(project, Steps, middle, "佐藤", out _));

        // Reviving the major clears the middle item's forced state but leaves its ordinary
        // completion, and appends a revival entry after the completion and force-completion
        // entries.
        Assert.True(ProjectHierarchyCompatibility.TryRevive(project, Steps, major, "佐藤", out _));
        var state = ProjectHierarchyCompatibility.StateOf(project, Steps, middle)!;
        Assert.False(state.ForceCompleted);
        Assert.True(state.Completed);
        Assert.Equal(new[] { "完了", "強制完了", "復活" }, state.History.Select(x => x.Kind));
        Assert.False(ProjectHierarchyCompatibility.StateOf(project, Steps, major)!.Completed);
    }

    [Fact]
    public void ScheduleIsAddedChangedAndCancelledWithItsHistory()
    {
        var (project, _, _) = Project();
        var start = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.FromHours(9));
        var command = new ProjectScheduleSaveCommand(ProjectScheduleScope.ForProject(project.ProjectId), Guid.Empty, "打合せ",
            start, start.AddHours(1), "佐藤", 7, "", "Asia/Tokyo", Guid.NewGuid(), project.UpdatedAt, CreatedByUserId: 7);
        Assert.True(ProjectHierarchyCompatibility.TryAddSchedule(project, Steps, command, out var id, out var error), error);
        // Resending the same command with only EntityVersion changed returns the first schedule id
        // instead of adding another entry; the Single below confirms it.
        Assert.True(ProjectHierarchyCompatibility.TryAddSchedule(project, Steps, command with { EntityVersion = "old" }, out var replay, out _));
        Assert.Equal(id, replay);

        var change = new ProjectScheduleChangeRequest(project.ProjectId, id, false, "現地打合せ", start.AddHours(2), start.AddHours(3),
            false, "", Array.Empty<ProgressBoard.Resources.ScheduleResource>(), 7, "佐藤", false);
        // Actor 8 is not a project member, so the change is refused and the later assertions see
        // only actor 7's edits.
        Assert.False(ProjectHierarchyCompatibility.TryChangeSchedule(project, Steps, change with { ActorId = 8 }, "2026-12-13 10:00", out _));
        Assert.True(ProjectHierarchyCompatibility.TryChangeSchedule(project, Steps, change, "2026-12-13 10:00", out _));
        Assert.True(ProjectHierarchyCompatibility.TryCancelSchedule(project, Steps, change with { Reason = "雨" }, "2026-12-13 11:00", out _));
        // A cancelled schedule can no longer be changed.
        Assert.False(ProjectHierarchyCompatibility.TryChangeSchedule(project, Steps, change, "2026-12-13 12:00", out _));

        var entry = Assert.Single(ProjectHierarchyCompatibility.Read(project, Steps).Schedules);
        Assert.Equal("現地打合せ", entry.Title);
        Assert.True(entry.Cancelled);
        Assert.Equal("雨", entry.CancelReason);
        // Revision counts the change and the cancel, giving 2; the refused attempts add nothing.
        Assert.Equal(2, entry.Revision);
        Assert.Equal(new[] { "変更", "取消" }, entry.History!.Select(x => x.Action));
    }

    [Fact]
    public void ScheduleForSomeoneOutsideTheProjectIsRefused()
    {
        var (project, _, _) = Project();
        var start = DateTimeOffset.Now;
        var command = new ProjectScheduleSaveCommand(ProjectScheduleScope.ForProject(project.ProjectId), Guid.Empty, "打合せ",
            start, start.AddHours(1), "田中", 9, "", "Asia/Tokyo", Guid.NewGuid(), project.UpdatedAt);
        // Common user 9 is not in the project's members, so the add fails with a message about
        // participating members.
        Assert.False(ProjectHierarchyCompatibility.TryAddSchedule(project, Steps, command, out _, out var error));
        Assert.Contains("参加メンバー", error);
    }

    [Fact]
    public void TheOlderScheduleAddSavesForTheProjectMemberNamed()
    {
        var (project, _, _) = Project();
        var start = new DateTime(2026, 12, 14, 9, 0, 0);
        // The older overload takes only a display name and resolves it to that member's user id,
        // 7.
        Assert.True(ProjectHierarchyCompatibility.TryAddSchedule(project, Steps, Guid.Empty, "打合せ", start, start.AddHours(1), "佐藤", "", out var id, out var error), error);
        var entry = Assert.Single(ProjectHierarchyCompatibility.Read(project, Steps).Schedules);
        Assert.Equal((id, 7), (entry.ScheduleId, entry.MemberUserId));
    }

    [Fact]
    public void ReadingALevelAtItsCapIsAllowedAndAddsNothing()
    {
        var version = new EntityVersion(3);
        // A snapshot of 16 major items, the cap named by the test, at version 3.
        var snapshot = new HierarchyCountSnapshot(HierarchyResourceKind.Major, 16, version);
        var decision = new HierarchyLimitPolicy().Evaluate(snapshot, HierarchyMutationKind.Read, version);
        Assert.True(decision.IsAllowed);
        // A read mutation leaves the resulting count at 16 rather than adding one.
        Assert.Equal(16, decision.ResultingCount);
    }

    [Fact]
    public void AStoredHierarchyThatCannotBeReadIsNotOverwrittenByAChange()
    {
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A" };
        // Stores Majors as a plain string, which the hierarchy reader cannot parse.
        var stored = System.Text.Json.JsonDocument.Parse("""{"Majors":"基礎工事"}""").RootElement.Clone();
        project.AdditionalData = new() { [ProjectHierarchyCompatibility.ExtensionKey] = stored };

        // The add throws instead of replacing the unparseable data with a fresh hierarchy, and the
        // stored raw JSON is left byte-for-byte unchanged.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ProjectHierarchyCompatibility.TryAddMajor(project, Steps, "配管", out _));
        Assert.Equal(stored.GetRawText(), project.AdditionalData[ProjectHierarchyCompatibility.ExtensionKey].GetRawText());
    }
}
