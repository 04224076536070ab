/*
 * Stores, per task id, the change timestamp a person last saw, in ReadMarks under Key's "hier:"
 * form, and reads it back with SeenOf.
 */
namespace ProgressBoard;

// タスクの状態が変わった時刻が、前回見た時刻より新しければ未確認とする。
// タスクを開いたときに、その時点の更新時刻を既読として記録する。
public static class TaskSeenMarks
{
    public static string Key(Guid taskId) => "hier:" + taskId.ToString("D");

    /// <summary>
    /// Picks the most specific non-empty id: the small task's, otherwise the middle task's,
    /// otherwise the major task's.
    /// </summary>
    public static Guid IdOf(ProjectTaskRef task)
        => task.SmallTaskId != Guid.Empty ? task.SmallTaskId
           : task.MiddleId != Guid.Empty ? task.MiddleId : task.MajorId;

    public static string? SeenOf(ReadMarks marks, Guid taskId)
        => marks.LastRead.TryGetValue(Key(taskId), out var s) ? s : null;

    // 開いたタスクの最終更新時刻を既読として保存する。
    public static void Mark(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task,
        string? dataFolder = null, string? person = null)
    {
        try
        {
            var s = ProjectHierarchyCompatibility.StateOf(project, steps, task)?.LastChangedAt ?? "";

            // A task with no change time is not recorded.
            if (s.Length == 0) return;
            // By default the data folder is the directory of FindDataPath, or "." if none, and the
            // person is CurrentPerson. Any failure in this block is swallowed.
            var marks = ReadMarks.Load(dataFolder ?? Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".",
                person ?? MainWindow.CurrentPerson);
            marks.LastRead[Key(IdOf(task))] = s;
            marks.Save();
        }
        catch (Exception)
        {
            // 既読の記録に失敗しても画面の操作は続ける
        }
    }
}
