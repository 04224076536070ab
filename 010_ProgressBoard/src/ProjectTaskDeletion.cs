/*
 * Soft-deletes and restores tasks in a project's three-level hierarchy. Each operation reads the
 * hierarchy through ProjectHierarchyCompatibility, finds the target by its ids and checks the
 * preconditions. It then sets or clears the Deleted flag with its time and person, and writes the
 * whole state back into the project. Deletion refuses a missing or already-deleted target, a major
 * or middle that still has undeleted children, and a task with files in its important-files
 * folder. Restoring refuses while a parent is still deleted.
 */
namespace ProgressBoard;

/// <summary>
/// Deleting an L, M or S task marks it deleted (it stays in the hierarchy, last in its list, with its
/// links, memos and history). A task that still has files, or lower tasks that are not deleted, is
/// not deleted. Only the basic info's creator and administrators may delete.
/// </summary>
public static class ProjectTaskDeletion
{
    public const string HasFilesText = "ファイルが残っているため削除できません。先にファイルを片付けてください。";
    public const string HasChildrenText = "下位のタスクが残っているため削除できません。先に下位のタスクを削除してください。";
    public const string GoneText = "そのタスクが見つかりません。読み直してください。";

    /// <summary>The creator is matched by user id; a project without basic info falls back to its creator's name.</summary>
    public static bool CanDelete(ProjectData project, bool isAdmin, int userId, string person) =>
        isAdmin
        || userId > 0 && project.BasicInfo?.CreatorUserId == userId
        || project.BasicInfo is null && person.Trim().Length > 0 && string.Equals(project.Creator?.Trim(), person.Trim(), StringComparison.Ordinal);

    public static bool TryDeleteMajor(string dataFolder, ProjectData project, ProgressStepSettings steps, Guid majorId,
        string person, string when, out string message)
    {
        var state = ProjectHierarchyCompatibility.Read(project, steps);
        // An already-deleted major counts as not found, so deleting it a second time gives
        // GoneText.
        var major = state.Majors.FirstOrDefault(m => m.MajorId == majorId && !m.Deleted);
        if (major is null) { message = GoneText; return false; }
        // Children are checked before files, so a major that has both gets HasChildrenText.
        if (major.Middles.Any(m => !m.Deleted)) { message = HasChildrenText; return false; }
        if (HasFiles(dataFolder, project, majorId)) { message = HasFilesText; return false; }
        (major.Deleted, major.DeletedAt, major.DeletedBy) = (true, when, person);
        return Written(project, state, out message);
    }

    public static bool TryDeleteMiddle(string dataFolder, ProjectData project, ProgressStepSettings steps, Guid majorId, Guid middleId,
        string person, string when, out string message)
    {
        var state = ProjectHierarchyCompatibility.Read(project, steps);
        // The parent major is matched by id even when it is deleted; only the middle itself must
        // still be undeleted.
        var middle = state.Majors.FirstOrDefault(m => m.MajorId == majorId)?.Middles.FirstOrDefault(m => m.MiddleId == middleId && !m.Deleted);
        if (middle is null) { message = GoneText; return false; }
        if (middle.SmallTasks.Any(s => !s.Deleted)) { message = HasChildrenText; return false; }
        if (HasFiles(dataFolder, project, middleId)) { message = HasFilesText; return false; }
        (middle.Deleted, middle.DeletedAt, middle.DeletedBy) = (true, when, person);
        return Written(project, state, out message);
    }

    public static bool TryDeleteSmallTask(string dataFolder, ProjectData project, ProgressStepSettings steps, Guid majorId, Guid middleId,
        Guid smallTaskId, string person, string when, out string message)
    {
        var state = ProjectHierarchyCompatibility.Read(project, steps);
        var small = state.Majors.FirstOrDefault(m => m.MajorId == majorId)?.Middles.FirstOrDefault(m => m.MiddleId == middleId)
            ?.SmallTasks.FirstOrDefault(s => s.SmallTaskId == smallTaskId && !s.Deleted);
        if (small is null) { message = GoneText; return false; }
        // Small tasks have no lower level, so only the files check applies.
        if (HasFiles(dataFolder, project, smallTaskId)) { message = HasFilesText; return false; }
        (small.Deleted, small.DeletedAt, small.DeletedBy) = (true, when, person);
        return Written(project, state, out message);
    }

    /// <summary>
    /// Files are looked up under the task's own id, the same key that its important-files folder
    /// uses.
    /// </summary>
    private static bool HasFiles(string dataFolder, ProjectData project, Guid taskId) =>
        TaskImportantFiles.ListFiles(dataFolder, project, taskId).Count > 0;

    private static bool Written(ProjectData project, ProjectHierarchyState state, out string message)
    {
        // Written always returns true with an empty message; its only work is writing the changed
        // state into the project.
        ProjectHierarchyCompatibility.WriteState(project, state);
        message = "";
        return true;
    }
}

/// <summary>Puts a deleted task back. Only the target flips back; a task under a deleted parent stays deleted.</summary>
public static class ProjectTaskRestore
{
    public static bool TryRestore(ProjectData project, ProgressStepSettings steps, ProjectTaskRef target, string person, string when,
        out string message)
    {
        var state = ProjectHierarchyCompatibility.Read(project, steps);
        var major = state.Majors.FirstOrDefault(m => m.MajorId == target.MajorId);
        // Guid.Empty in MiddleId or SmallTaskId marks a higher level as the target; for example, a
        // set MiddleId with an empty SmallTaskId targets a middle.
        var middle = target.MiddleId == Guid.Empty ? null : major?.Middles.FirstOrDefault(m => m.MiddleId == target.MiddleId);
        var small = target.SmallTaskId == Guid.Empty ? null : middle?.SmallTasks.FirstOrDefault(s => s.SmallTaskId == target.SmallTaskId);
        // found checks only the deepest level the target names, so a missing major with a named
        // middle fails because middle is null.
        bool found = target.SmallTaskId != Guid.Empty ? small is not null : target.MiddleId != Guid.Empty ? middle is not null : major is not null;
        if (!found) { message = ProjectTaskDeletion.GoneText; return false; }
        // The null-forgiving operators hold because a found small task means its middle and major
        // were found, and a found middle means its major was found.
        bool parentDeleted = target.SmallTaskId != Guid.Empty ? major!.Deleted || middle!.Deleted
            : target.MiddleId != Guid.Empty && major!.Deleted;
        if (parentDeleted) { message = "上のタスクが削除されたままのため戻せません。先に上のタスクを戻してください。"; return false; }
        // Restoring clears DeletedAt and DeletedBy to empty strings; a target that is not deleted
        // returns the not-deleted message without writing.
        if (small is not null) { if (!small.Deleted) return NotDeleted(out message); (small.Deleted, small.DeletedAt, small.DeletedBy) = (false, "", ""); }
        else if (middle is not null) { if (!middle.Deleted) return NotDeleted(out message); (middle.Deleted, middle.DeletedAt, middle.DeletedBy) = (false, "", ""); }
        else { if (!major!.Deleted) return NotDeleted(out message); (major.Deleted, major.DeletedAt, major.DeletedBy) = (false, "", ""); }
        ProjectHierarchyCompatibility.WriteState(project, state);
        message = "";
        return true;
    }

    private static bool NotDeleted(out string message)
    {
        message = "このタスクは削除されていません。";
        return false;
    }
}
