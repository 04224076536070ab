/*
 * Commits an edit to a project in a shared list. The edited copy takes the original's slot while a
 * caller-supplied save runs. Afterwards the original object goes back into that slot, updated with
 * the edited values if the save succeeded and unchanged if it failed. A lock-guarded set, compared
 * by reference, marks originals whose save is running. That set blocks a second commit of the same
 * object and stops stale-reference recovery from touching it.
 */
namespace ProgressBoard;

public static class ProjectEditCommit
{
    public static async Task<bool> TryAsync(IList<ProjectData> projects, ProjectData original, ProjectData edited, Func<Task<bool>> persistAsync)
    {
        int originalIndex = projects.IndexOf(original);
        if (originalIndex < 0)
        {
            // Not in the list: unless a save of it is running, a copy with the same ProjectId replaces it,
            // but the edit is still refused and returns false.
            int replacementIndex = IndexOfSameProject(projects, original);
            if (replacementIndex >= 0 && !IsActive(original))
            {
                CopyAllProperties(projects[replacementIndex], original);
                projects[replacementIndex] = original;
            }

            return false;
        }

        lock (gate)
        {
            // Add fails when this same object is already being committed, so two edits of one
            // project cannot interleave.
            if (!active.Add(original))
            {
                return false;
            }
        }

        try
        {
            // While persistAsync runs, the list holds the edited values.
            projects[originalIndex] = edited;

            bool saved;
            try
            {
                saved = await persistAsync();
            }
            catch
            {
                // An exception from the save counts as a failure, so the rollback below still
                // runs.
                saved = false;
            }

            if (!saved)
            {
                projects[originalIndex] = original;
            }
            else
            {
                // Copying into the original keeps the same object reference in the list, so later
                // IndexOf calls by callers still find it.
                CopyAllProperties(edited, original);
                projects[originalIndex] = original;
            }

            return saved;
        }
        finally
        {
            lock (gate)
            {
                active.Remove(original);
            }
        }
    }

    public static bool EnsureCurrent(IList<ProjectData> projects, ProjectData original)
    {
        if (projects.IndexOf(original) >= 0)
        {
            return true;
        }

        int replacementIndex = IndexOfSameProject(projects, original);
        // Replacing a project that is being saved would swap out the edited copy in the middle of
        // its save.
        if (replacementIndex < 0 || IsActive(original))
        {
            return false;
        }

        CopyAllProperties(projects[replacementIndex], original);
        projects[replacementIndex] = original;
        return true;
    }

    private static bool IsActive(ProjectData project)
    {
        lock (gate)
        {
            return active.Contains(project);
        }
    }

    private static int IndexOfSameProject(IList<ProjectData> projects, ProjectData stale)
    {
        // An empty id matches nothing, so such projects are never recovered.
        if (stale.ProjectId == Guid.Empty)
        {
            return -1;
        }

        for (int index = 0; index < projects.Count; index++)
        {
            // The stale object itself is skipped, and the first entry with the same id wins.
            if (!ReferenceEquals(projects[index], stale) && projects[index].ProjectId == stale.ProjectId)
            {
                return index;
            }
        }

        return -1;
    }

    private static void CopyAllProperties(ProjectData from, ProjectData to)
    {
        foreach (System.Reflection.PropertyInfo property in typeof(ProjectData).GetProperties().Where(x => x.CanRead && x.CanWrite))
        {
            property.SetValue(to, property.GetValue(from));
        }
    }

    private static readonly object gate = new();
    private static readonly HashSet<ProjectData> active = new(ReferenceEqualityComparer.Instance);
}
