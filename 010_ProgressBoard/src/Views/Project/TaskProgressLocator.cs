/*
 * Finds where a task ID sits in a project's major, middle and small task hierarchy, and gives its
 * level and name. Resolve reads the hierarchy through ProjectHierarchyCompatibility.Read and walks
 * it from the top down, setting Guid.Empty for each level below the match. Describe calls Resolve
 * first, then reads the hierarchy again to look up the name that goes with the IDs it found.
 */
using System;
using System.Linq;

namespace ProgressBoard.Views.Project;

/// <summary>
/// プロジェクトの階層（大・中・小タスク）からタスクIDの位置を探す。
/// </summary>
public static class TaskProgressLocator
{
    public static ProjectTaskRef? Resolve(ProjectData project, ProgressStepSettings steps, Guid taskId)
    {
        if (project == null) throw new ArgumentNullException(nameof(project));
        if (steps == null) throw new ArgumentNullException(nameof(steps));
        // An empty ID returns null without reading the hierarchy, since results use Empty for the
        // levels below a match.
        if (taskId == Guid.Empty) return null;

        var data = ProjectHierarchyCompatibility.Read(project, steps);
        // A major's own ID is checked before its middles, and a middle's before its small tasks,
        // so if IDs repeat, the first hit in that order wins.
        foreach (var major in data.Majors)
        {
            if (major.MajorId == taskId)
                return new ProjectTaskRef(major.MajorId, Guid.Empty, Guid.Empty);
            foreach (var middle in major.Middles)
            {
                if (middle.MiddleId == taskId)
                    return new ProjectTaskRef(major.MajorId, middle.MiddleId, Guid.Empty);
                // Example: a small task S under middle M of major A gives (A, M, S), while a hit
                // on M itself gives (A, M, Empty).
                var small = middle.SmallTasks.FirstOrDefault(x => x.SmallTaskId == taskId);
                if (small != null)
                    return new ProjectTaskRef(major.MajorId, middle.MiddleId, small.SmallTaskId);
            }
        }
        return null;
    }

    public static (string level, string taskName)? Describe(ProjectData project, ProgressStepSettings steps, Guid taskId)
    {
        var found = Resolve(project, steps, taskId);
        if (found == null) return null;
        var data = ProjectHierarchyCompatibility.Read(project, steps);
        var major = data.Majors.FirstOrDefault(x => x.MajorId == found.MajorId);
        var middle = major?.Middles.FirstOrDefault(x => x.MiddleId == found.MiddleId);
        // The name comes from the deepest non-empty ID. A missing entry or a null name becomes "".
        string name = found.SmallTaskId != Guid.Empty
            ? middle?.SmallTasks.FirstOrDefault(x => x.SmallTaskId == found.SmallTaskId)?.Name ?? ""
            : (found.MiddleId != Guid.Empty ? middle?.Name : major?.Name) ?? "";
        return (found.Level, name);
    }
}
