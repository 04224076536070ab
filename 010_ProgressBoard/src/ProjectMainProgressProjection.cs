/*
 * Builds the data for the project's main progress display. This is an overall percentage plus one
 * row per major in DisplayOrder, with each row carrying its rounded percent, due date and an
 * attention level. The hierarchy and the operational items are both read with the same steps and
 * date, and each item is matched to its major by MajorId.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgressBoard;

public sealed record ProjectMainMajorProgress(
    Guid MajorId,
    string Name,
    int ProgressPercent,
    string DueDate,
    ProjectHierarchyAttention Attention);

public sealed record ProjectMainProgress(
    int OverallPercent,
    IReadOnlyList<ProjectMainMajorProgress> Majors);

public static class ProjectMainProgressProjection
{
    public static ProjectMainProgress Build(ProjectData project, ProgressStepSettings? steps, DateOnly today)
    {
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
        var items = ProjectHierarchyOperationalProjection.ForProject(project, steps, today);
        var majors = hierarchy.Majors
            .OrderBy(x => x.DisplayOrder)
            .Select(major =>
            {
                int percent = AggregateMajor(project, major);
                // Min picks the lowest enum value among this major's items; a major with no items
                // gets Normal.
                var attention = items
                    .Where(x => x.Scope.MajorId == major.MajorId)
                    .Select(x => x.Attention)
                    .DefaultIfEmpty(ProjectHierarchyAttention.Normal)
                    .Min();
                return new ProjectMainMajorProgress(
                    major.MajorId, major.Name, percent, major.DueDate, attention);
            })
            .ToList();
        // Only the overall value is clamped to 0–100; the per-major percentages are rounded but
        // not clamped.
        return new ProjectMainProgress(
            Math.Clamp(ProjectProgressShare.OfProject(project, steps), 0, 100),
            majors);
    }

    private static int AggregateMajor(ProjectData project, ProjectMajorEntry major)
        => ProjectProgressShare.Round(ProjectProgressShare.OfMajor(project, major));
}
