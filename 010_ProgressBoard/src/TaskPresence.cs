namespace ProgressBoard;

/// <summary>
/// タスクを開いている人の印（プロジェクトごとの箱フォルダに一人一つの JSON）。
/// 古くなった印と、時計が先へずれすぎた印は数えない。下書きも同じ箱フォルダの中に置く。
/// </summary>
public static class TaskPresence
{
    public const string FolderName = "開いている印";

    /// <summary>これより前に書かれた印は、開いたまま閉じ忘れたものとして数えない。</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(30);

    /// <summary>よそのパソコンの時計がこれより先へずれていれば、その印は数えない。</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    /// <summary>印の中身。LastSeen は最後に開いていると確かめた時刻。</summary>
    public sealed record Marker(Guid TaskId, string TaskName, string By, DateTime LastSeen);

    /// <summary>そのプロジェクトの箱フォルダ。</summary>
    public static string Root(string dataFolder, ProjectData project, bool create = false)
    {
        if (project.ProjectId == Guid.Empty) throw new InvalidOperationException("プロジェクトが分かりません。");
        var path = Path.Combine(dataFolder, FolderName, project.ProjectId.ToString("D"));
        if (create) Directory.CreateDirectory(path);
        return path;
    }
}
