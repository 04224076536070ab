/*
 * Flattens a project into an ordered list of explorer nodes. The project root is at depth 0, then
 * each major (1), its middles (2) and their small tasks (3) follow depth-first as read through
 * ProjectHierarchyCompatibility, and a documents node at depth 1 comes last. Each node carries its
 * major and middle ids plus a selected flag.
 */
using System;
using System.Collections.Generic;

namespace ProgressBoard;

public static class ProjectExplorerTree
{
    public static IReadOnlyList<ProjectExplorerNode> Build(ProjectData project, ProgressStepSettings steps, ProjectExplorerSelection? selected = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(steps);
        var result = new List<ProjectExplorerNode>();
        Guid projectId = project.ProjectId;
        // The root and documents nodes both use projectId as their stable id, so only their kind
        // tells them apart. Selection matches on kind and id together.
        Add(ProjectExplorerNodeKind.Project, projectId, project.Name, 0, Guid.Empty, Guid.Empty, false);
        foreach (ProjectMajorEntry major in ProjectHierarchyCompatibility.Read(project, steps).Majors)
        {
            Add(ProjectExplorerNodeKind.Major, major.MajorId, major.Name, 1, major.MajorId, Guid.Empty, major.Deleted);
            foreach (ProjectMiddleEntry middle in major.Middles)
            {
                Add(ProjectExplorerNodeKind.Middle, middle.MiddleId, middle.Name, 2, major.MajorId, middle.MiddleId, middle.Deleted);
                foreach (ProjectSmallTaskEntry small in middle.SmallTasks)
                    Add(ProjectExplorerNodeKind.SmallTask, small.SmallTaskId, small.Name, 3, major.MajorId, middle.MiddleId, small.Deleted);
            }
        }
        Add(ProjectExplorerNodeKind.Documents, projectId, "資料", 1, Guid.Empty, Guid.Empty, false);
        return result;

        // Blank names become a placeholder and other names are trimmed. With no selection, no node
        // is marked selected. The flag after the selection flag is false when stableId is
        // Guid.Empty, as with an unsaved project.
        void Add(ProjectExplorerNodeKind kind, Guid stableId, string name, int depth, Guid majorId, Guid middleId, bool deleted) => result.Add(new ProjectExplorerNode(kind, stableId, string.IsNullOrWhiteSpace(name) ? "名称未設定" : name.Trim(), depth, majorId, middleId, selected is not null && selected.Kind == kind && selected.StableId == stableId, stableId != Guid.Empty, deleted));
    }
}
