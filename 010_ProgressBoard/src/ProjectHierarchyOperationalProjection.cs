/*
 * Flattens a project's major, middle and small task hierarchy into one display list in depth-first
 * order: each major is followed by its middles, and each middle by its small tasks. Deleted
 * entries are skipped at every level, and siblings are sorted by DisplayOrder. ForProject reads
 * the hierarchy once and passes each node to Item, which parses the due date and picks one
 * attention level for the row.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgressBoard;

/// <summary>
/// 階層（L/M/S）を、指示書08 の表示モデル（ProjectHierarchyOperationalItem）の並びにする。削除済みは出さない。
/// </summary>
public static class ProjectHierarchyOperationalProjection
{
    public static IReadOnlyList<ProjectHierarchyOperationalItem> ForProject(ProjectData project, ProgressStepSettings? steps, DateOnly today)
    {
        // A null steps argument falls back to the default step settings before the hierarchy is
        // read.
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps ?? ProgressStepSettings.Default());
        var items = new List<ProjectHierarchyOperationalItem>();
        // Skipping a deleted major skips its whole subtree, so its middles and small tasks are not
        // listed even when they are not flagged deleted themselves.
        foreach (var major in hierarchy.Majors.Where(x => !x.Deleted).OrderBy(x => x.DisplayOrder))
        {
            items.Add(Item(ProjectScheduleScope.ForMajor(project.ProjectId, major.MajorId), major.MajorId, major,
                major.Status, major.DueDate, major.ProblemSummary, ProjectProgressShare.OfMajor(project, major), major.DisplayOrder, today));
            foreach (var middle in major.Middles.Where(x => !x.Deleted).OrderBy(x => x.DisplayOrder))
            {
                items.Add(Item(ProjectScheduleScope.ForMiddle(project.ProjectId, major.MajorId, middle.MiddleId), middle.MiddleId, middle,
                    middle.Status, middle.DueDate, middle.ProblemSummary, ProjectProgressShare.OfMiddle(middle), middle.DisplayOrder, today));
                foreach (var small in middle.SmallTasks.Where(x => !x.Deleted).OrderBy(x => x.DisplayOrder))
                    items.Add(Item(ProjectScheduleScope.ForTask(project.ProjectId, major.MajorId, middle.MiddleId, small.SmallTaskId), small.SmallTaskId, small,
                        small.Status, small.DueDate, small.ProblemSummary, ProjectProgressShare.OfSmall(small), small.DisplayOrder, today));
            }
        }
        return items;
    }

    private static ProjectHierarchyOperationalItem Item(ProjectScheduleScope scope, Guid id, IProjectTaskEntry entry, string status,
        string dueText, string problem, double percent, int order, DateOnly today)
    {
        // A due text that CalendarLogic cannot parse gives a null due date, so the lifted
        // comparison due < today is false and such a row can never become Overdue.
        DateOnly? due = CalendarLogic.TryDate(dueText, out var date) ? DateOnly.FromDateTime(date) : null;
        var day = today.ToDateTime(TimeOnly.MinValue);
        // A finished item needs no attention, whatever its date; an open problem outranks the date.
        var attention = entry.State is { Completed: true } or { ForceCompleted: true } || status == "完了" ? ProjectHierarchyAttention.Complete
            : entry.State is { ProblemOpen: true } || status == "問題発生" ? ProjectHierarchyAttention.Problem
            : due < today ? ProjectHierarchyAttention.Overdue
            : UrgentPushStore.期日間際(dueText, day) ? ProjectHierarchyAttention.DueSoon
            : ProjectHierarchyAttention.Normal;
        // The percent is rounded here, and a null status or problem becomes an empty string in the
        // item.
        return new ProjectHierarchyOperationalItem(scope, id, entry.Name, ProjectProgressShare.Round(percent), status ?? "", due,
            problem ?? "", attention, order);
    }
}
