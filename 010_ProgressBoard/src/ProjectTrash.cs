using System.Text.Encodings.Web;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>
/// プロジェクトの「一時保存」。消したファイル・フォルダーはここへ動かし（消してはいない）、
/// 控えの JSON を横に置く。管理者は 2 か月の間戻せ、それを過ぎた物は整理で本当に消す。
/// </summary>
public static class ProjectTrash
{
    public const string FolderName = "一時保存";
    /// <summary>
    /// 61 days covers any two calendar months.
    /// </summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(61);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>一時保存へ動かした一件の控え。</summary>
    public sealed record Entry(
        Guid EntryId, string Kind, Guid TaskId, string OriginalPath, string StoredRelativePath, bool IsDirectory,
        string Owner, string DeletedBy, DateTime DeletedAt, bool Temporary, string Place, string Description);

    public sealed record MoveResult(bool Ok, string Message, Entry? Entry);

    public sealed record CleanupResult(int Purged, int Skipped, int Failed);

    public static string Root(string dataFolder, ProjectData project) =>
        Path.Combine(dataFolder, FolderName, project.ProjectId.ToString("D"));

    public static MoveResult TryMove(string dataFolder, ProjectData project, string path, string kind, Guid taskId,
        string owner, string previousOwner, DateTime now, bool temporary, string? root = null,
        string description = "", string? displayName = null) =>
        Move(dataFolder, project, path, false, kind, taskId, owner, previousOwner, now, temporary, root, description, displayName);

    public static MoveResult TryMoveDirectory(string dataFolder, ProjectData project, string path, string kind,
        string owner, string previousOwner, DateTime now, bool temporary, string? root = null, string description = "") =>
        Move(dataFolder, project, path, true, kind, Guid.Empty, owner, previousOwner, now, temporary, root, description, null);

    private static MoveResult Move(string dataFolder, ProjectData project, string path, bool directory, string kind,
        Guid taskId, string owner, string previousOwner, DateTime now, bool temporary, string? root, string description,
        string? displayName)
    {
        var name = displayName ?? Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (directory ? !Directory.Exists(path) : !File.Exists(path))
            return new MoveResult(false, "「" + name + "」が見つかりません。", null);
        var id = Guid.NewGuid();
        // Each item goes under a new folder named by its entry id, so two items with the same name
        // never clash.
        var stored = Path.Combine(id.ToString("N"), Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
        var trash = Root(dataFolder, project);
        var entry = new Entry(id, kind ?? "", taskId, Path.GetFullPath(path), stored, directory, owner ?? "", previousOwner ?? "",
            now, temporary, root ?? "", description ?? "");
        try
        {
            // The record is written only after the move succeeds, so a failed move leaves no
            // record behind.
            Directory.CreateDirectory(Path.Combine(trash, id.ToString("N")));
            if (directory) Directory.Move(path, Path.Combine(trash, stored));
            else File.Move(path, Path.Combine(trash, stored));
            File.WriteAllText(Path.Combine(trash, id.ToString("N") + ".json"), JsonSerializer.Serialize(entry, Json));
            return new MoveResult(true, "「" + name + "」を一時保存へ移しました。", entry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new MoveResult(false, "「" + name + "」を一時保存へ移せませんでした（" + ex.Message + "）。", null);
        }
    }

    /// <summary>どのプロジェクトの一時保存も、残す期間を過ぎた物を消す。読めない控えは見送る。</summary>
    public static CleanupResult CleanupAllWithReport(string dataFolder, IEnumerable<ProjectData> projects, DateTime now)
    {
        int purged = 0, skipped = 0, failed = 0;
        foreach (var project in projects ?? [])
        {
            var trash = Root(dataFolder, project);
            if (!Directory.Exists(trash)) continue;
            // Only the .json records drive cleanup. The matching folder is found by EntryId, not
            // by the record's file name.
            foreach (var file in Directory.EnumerateFiles(trash, "*.json"))
            {
                Entry? entry;
                try { entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(file), Json); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { skipped++; continue; }
                if (entry is null) { skipped++; continue; }
                // DeletedAt is compared directly with now, so both should come from the same clock
                // (local or UTC).
                if (now - entry.DeletedAt < KeepFor) continue;
                try
                {
                    var folder = Path.Combine(trash, entry.EntryId.ToString("N"));
                    // The folder is deleted before its record, so if the folder cannot be removed,
                    // the record stays and the next run tries again.
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    File.Delete(file);
                    purged++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed++; }
            }
        }
        return new CleanupResult(purged, skipped, failed);
    }
}
