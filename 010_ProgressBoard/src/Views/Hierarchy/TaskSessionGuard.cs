using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>
/// タスクの画面を開いている間、その印（<see cref="TaskPresence"/>）を書き、数分ごとに書き直し、閉じたら消す。
/// </summary>
public sealed class TaskSessionGuard
{
    private readonly string path;
    private readonly TaskPresence.Marker marker;

    private TaskSessionGuard(string path, TaskPresence.Marker marker) { this.path = path; this.marker = marker; }

    public static TaskSessionGuard Attach(Window window, FrameworkElement view, ProjectData project, Guid taskId, string level, string name)
    {
        // Markers live next to the data file. "." is used when that path has no folder.
        var folder = Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
        var by = MainWindow.CurrentPerson ?? "";
        // There is one file per task, person and machine, so the same person on two PCs leaves two
        // markers. Characters not allowed in file names become "-".
        var file = Path.Combine(TaskPresence.Root(folder, project, true),
            $"{taskId:N}_{string.Concat(by.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c))}_{Environment.MachineName}.json");
        var guard = new TaskSessionGuard(file, new TaskPresence.Marker(taskId, level + " " + name, by, DateTime.Now));
        // Written at once so the marker exists before the first five-minute tick.
        guard.Touch();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        timer.Tick += (_, _) => guard.Touch();
        timer.Start();
        // A failed delete is ignored, so the file stays until something else removes it.
        window.Closed += (_, _) => { timer.Stop(); try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } };
        return guard;
    }

    /// <summary>いまも開いていると印を書き直す。書けなければ次の機会に書く。</summary>
    private void Touch()
    {
        // `with` copies the marker with a fresh LastSeen, and the stored marker is left unchanged.
        // Write errors are ignored, and the next tick tries again.
        try { File.WriteAllText(path, JsonSerializer.Serialize(marker with { LastSeen = DateTime.Now })); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
