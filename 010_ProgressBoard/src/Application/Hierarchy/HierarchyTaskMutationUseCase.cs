namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// Adds a large, middle or small task, with what the registration dialog took in, to one project.
/// The caller hands in the project as it is on disk (BoardCommit), so others' saved changes stay.
/// </summary>
public static class HierarchyTaskMutationUseCase
{
    /// <summary>
    /// Adds to the project on disk the L that <paramref name="edited"/> (the creation service's copy of
    /// <paramref name="original"/>) has and the original has not, with its reserved id and what the
    /// dialog took in; the rules of TryAddMajor are checked again against the project on disk.
    /// </summary>
    public static (bool Ok, string Message) AddMajor(ProjectData project, ProjectData original, ProjectData edited, ProgressStepSettings steps)
    {
        var before = ProjectHierarchyCompatibility.Read(original, steps).Majors.Select(x => x.MajorId).ToHashSet();
        var created = ProjectHierarchyCompatibility.Read(edited, steps).Majors.Single(x => !before.Contains(x.MajorId));
        if (!ProjectHierarchyCompatibility.TryAddMajor(project, steps, created.Name, out var error)) return (false, error);
        var state = ProjectHierarchyCompatibility.Read(project, steps);
        var at = state.Majors.FindLastIndex(x => x.Name == created.Name.Trim());
        created.DisplayOrder = state.Majors[at].DisplayOrder;
        state.Majors[at] = created;
        ProjectHierarchyCompatibility.WriteState(project, state);
        return (true, "");
    }

    public static (bool Ok, string Message) AddMiddle(ProjectData project, Guid majorId, HierarchyTaskDraft draft, ProgressStepSettings steps, string? specialKind)
    {
        if (!ProjectHierarchyCompatibility.TryAddMiddle(project, steps, majorId, draft.Name, out var error, specialKind)) return (false, error);
        var state = ProjectHierarchyCompatibility.Read(project, steps);
        // TryAddMiddle appends, so the new entry is the last one with that name.
        var added = state.Majors.Single(x => x.MajorId == majorId).Middles.Last(x => x.Name == draft.Name.Trim());
        added.Priority = draft.Priority;
        added.ProblemSummary = draft.Summary;
        added.Importance = draft.Importance;
        added.Participants = [.. draft.Participants];
        added.DueDate = draft.DueDate;
        added.PlannedStart = draft.PlannedStart;
        ProjectHierarchyCompatibility.WriteState(project, state);
        return (true, "");
    }

    public static (bool Ok, string Message) AddSmallTask(ProjectData project, Guid majorId, Guid middleId, HierarchyTaskDraft draft, ProgressStepSettings steps)
    {
        if (!ProjectHierarchyCompatibility.TryAddSmallTask(project, steps, majorId, middleId, draft.Name, out var error)) return (false, error);
        var state = ProjectHierarchyCompatibility.Read(project, steps);
        var middle = state.Majors.Single(x => x.MajorId == majorId).Middles.Single(x => x.MiddleId == middleId);
        var added = middle.SmallTasks.Last(x => x.Name == draft.Name.Trim());
        added.ProblemSummary = draft.Summary;
        added.Importance = draft.Importance;
        added.Participants = [.. draft.Participants];
        added.DueDate = draft.DueDate;
        added.PlannedStart = draft.PlannedStart;
        ProjectHierarchyCompatibility.WriteState(project, state);
        return (true, "");
    }
}
