using System.IO;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>
/// タスクの重要ファイル（プロジェクトのフォルダー/Tasks/タスクID/重要ファイル）と、そのリンクの台帳（links.json）。
/// </summary>
public static class TaskImportantFiles
{
    public const string FolderName = "重要ファイル";
    public const string LinkFile = "links.json";

    public static string Folder(string dataFolder, ProjectData project, Guid taskId, bool create = false)
    {
        var folder = Path.Combine(ProjectFolder.PathFor(dataFolder, project), "Tasks", taskId.ToString("D"), FolderName);
        if (create) Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>アプリが書くリンクの台帳か（重要ファイルのフォルダーの links.json で、リンクとして読める物）。</summary>
    public static bool IsLinkLedger(string path)
    {
        if (!string.Equals(Path.GetFileName(path), LinkFile, StringComparison.Ordinal)
            || !string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), FolderName, StringComparison.Ordinal)) return false;
        try { return JsonSerializer.Deserialize<List<TaskImportantLink>>(File.ReadAllText(path)) != null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    public static IReadOnlyList<TaskImportantFile> ListFiles(string dataFolder, ProjectData project, Guid taskId)
    {
        var folder = Folder(dataFolder, project, taskId);
        if (!Directory.Exists(folder)) return Array.Empty<TaskImportantFile>();
        return Directory.EnumerateFiles(folder)
            .Where(f => Path.GetFileName(f) is not (LinkFile + ".tmp") && !(Path.GetFileName(f) == LinkFile && IsLinkLedger(f)))
            .Select(f => new FileInfo(f))
            .Select(f => new TaskImportantFile(f.Name, f.FullName, f.Length, f.LastWriteTime))
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
