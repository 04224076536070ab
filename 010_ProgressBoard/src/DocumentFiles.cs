/*
 * Lists, adds and deletes files in a project's document folders. Add and Delete start from the
 * signed-in user and a company mark check, build a ShareActor, and pass it to the WithAuthority
 * variants. Those variants first call TryCurrent, which reloads the project and actor, checks
 * participation and a write hold, and only then touches files. Each copied file gets a JSON line
 * appended to a registrants file at the project root. RegistrantOf reads that file back, so Delete
 * lets only the registrant or an admin move a file to the project trash. Most failures come back
 * as Japanese messages in result records instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using AltaRo;
using ProgressBoard.Application.Share;
using ProgressBoard.Views.Share;

namespace ProgressBoard;

/// <summary>
/// Projectの資料フォルダーにあるファイルの一覧・登録・削除。
/// 登録者は Project フォルダー直下の記録ファイルに残し、削除は登録した本人か管理者だけに許す。
/// </summary>
public static class DocumentFiles
{
    /// <summary>
    /// Kept directly under the project folder as JSON Lines, one object per registration, with a
    /// path relative to the project root, a userId and a UTC timestamp.
    /// </summary>
    private const string RegistrantsFile = ".project-document-registrants.jsonl";

    /// <summary>
    /// Walks each folder name from FoldersFor under the project path and skips folders that do not
    /// exist. Files are sorted by name, case-insensitively under the current culture. Nested
    /// catches skip an unreadable file or folder and keep listing the rest, so a failure yields a
    /// partial or empty list rather than an exception.
    /// </summary>
    public static IReadOnlyList<Item> List(string dataFolder, ProjectData project)
    {
        var items = new List<Item>();
        try
        {
            var root = ProjectFolder.PathFor(dataFolder, project);
            foreach (var folder in ProjectFolder.FoldersFor(dataFolder, project))
            {
                var dir = Path.Combine(root, folder);
                if (!Directory.Exists(dir)) continue;
                try
                {
                    foreach (var file in Directory.EnumerateFiles(dir)
                                 .OrderBy(f => Path.GetFileName(f), StringComparer.CurrentCultureIgnoreCase))
                    {
                        try
                        {
                            var info = new FileInfo(file);
                            items.Add(new Item(folder, file, info.Name, info.LastWriteTime, info.Length));
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return items;
    }

    /// <summary>
    /// The extension is lower-cased before matching, so "Report.PDF" gets the PDF label and the
    /// NgBg/NgInk pair. A file with no extension or an unknown one falls to "その他".
    /// </summary>
    public static Kind KindOf(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".md" => new Kind("MD", "InfoBg", "InfoInk"),
            ".pdf" => new Kind("PDF", "NgBg", "NgInk"),
            ".csv" or ".xlsx" => new Kind("表", "OkBg", "OkInk"),
            ".png" or ".jpg" or ".jpeg" => new Kind("画像", "WarnBg", "WarnInk"),
            _ => new Kind("その他", "MutedBg", "MutedInk"),
        };

    /// <summary>
    /// Both reload delegates read fresh data at call time: the project is looked up again by
    /// ProjectId in the data file. Writes are then blocked while the update hold is seen.
    /// </summary>
    public static AddResult Add(string dataFolder, ProjectData project, IEnumerable<string> files)
    {
        var user = App.User;
        if (user == null)
            return new AddResult(0, "共通ログインを確認できないため、資料を登録していません。");
        var blocked = CompanyMarkGuard.Check(dataFolder, App.BrokerLogin?.CentralSession?.OrganizationCode);
        if (blocked != null)
            return new AddResult(0, blocked);
        var actor = new ShareActor(user.Id, user.DisplayName, user.Role == LandeRia.UserRole.Admin, null, false);
        return AddWithAuthority(dataFolder, project, files, actor,
            () => new ProgressDataService().Load(MainWindow.FindDataPath()).Projects
                .FirstOrDefault(p => p.ProjectId == project.ProjectId),
            SharedFolderWindow.ReloadActorFrom(NwsPaths.AuthFolder),
            () => Application.UpdateHoldWatch.HoldSeen);
    }

    internal static AddResult AddWithAuthority(string dataFolder, ProjectData project, IEnumerable<string> files,
        ShareActor actor, Func<ProjectData> reloadProject, Func<ShareActor, ShareActor> reloadActor, Func<bool> writesHeld)
    {
        // This replaces actor with the reloaded one, so the user id recorded below comes from the
        // fresh actor.
        if (!TryCurrent(project, actor, reloadProject, reloadActor, writesHeld, out var current, out actor, out var reason))
            return new AddResult(0, reason);

        var added = 0;
        var problems = new List<string>();
        // A null list is treated as empty and ends in the "no file selected" message.
        foreach (var file in files ?? Array.Empty<string>())
        {
            try
            {
                if (!File.Exists(file))
                {
                    problems.Add(DisplayName(file) + " はファイルではないか、見つかりません。");
                    continue;
                }
                if (SharedFolderService.IsBlockedType(file))
                {
                    problems.Add(DisplayName(file) + " は安全のため取り込めない形式です。");
                    continue;
                }
                // The target folder is resolved per file from the reloaded project. A reparse
                // point there (junction or symlink) is refused so the copy cannot land outside the
                // project.
                var folder = ProjectFolder.MeetingFolder(dataFolder, current);
                if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                {
                    problems.Add(DisplayName(file) + "：保存先が別の場所につながっているため登録しません。");
                    continue;
                }
                var name = SafeFileName(Path.GetFileName(file));
                var target = UniquePath(folder, name);
                // Overwrite is false, so a file created between UniquePath's check and this copy
                // throws. The outer catch then reports it instead of replacing another file.
                File.Copy(file, target, false);
                // The registrant is recorded only after the copy exists. If the append fails, the
                // copy is deleted so no file is left that nobody may delete. A failed delete gets
                // its own message.
                try
                {
                    RecordRegistrant(ProjectFolder.PathFor(dataFolder, current), target, actor.UserId);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // 登録者の分からない資料を残さないよう、コピーを戻す。
                    try { File.Delete(target); }
                    catch (Exception)
                    {
                        problems.Add(DisplayName(file) + "：登録者を記録できず、コピーも戻せませんでした。管理者に知らせてください。");
                        continue;
                    }
                    problems.Add(DisplayName(file) + "：登録者を記録できないため、資料を登録していません。");
                    continue;
                }
                added++;
            }
            catch (Exception e)
            {
                problems.Add(DisplayName(file) + "：" + e.Message);
            }
        }
        // For example, an empty list gives added 0 and only this message.
        if (added == 0 && problems.Count == 0)
            problems.Add("ファイルが選ばれていません。");
        // Several problems are joined with an ideographic space (U+3000) into one Reason string.
        return new AddResult(added, string.Join("\u3000", problems));
    }

    public static ProjectTrash.MoveResult Delete(string dataFolder, ProjectData project, string path)
    {
        var user = App.User;
        if (user == null)
            return new ProjectTrash.MoveResult(false, "共通ログインを確認できないため、削除していません。", null);
        var blocked = CompanyMarkGuard.Check(dataFolder, App.BrokerLogin?.CentralSession?.OrganizationCode);
        if (blocked != null)
            return new ProjectTrash.MoveResult(false, blocked, null);
        var actor = new ShareActor(user.Id, user.DisplayName, user.Role == LandeRia.UserRole.Admin, null, false);
        return DeleteWithAuthority(dataFolder, project, path, actor,
            () => new ProgressDataService().Load(MainWindow.FindDataPath()).Projects
                .FirstOrDefault(p => p.ProjectId == project.ProjectId),
            SharedFolderWindow.ReloadActorFrom(NwsPaths.AuthFolder),
            () => Application.UpdateHoldWatch.HoldSeen);
    }

    internal static ProjectTrash.MoveResult DeleteWithAuthority(string dataFolder, ProjectData project, string path,
        ShareActor actor, Func<ProjectData> reloadProject, Func<ShareActor, ShareActor> reloadActor, Func<bool> writesHeld)
    {
        if (!TryCurrent(project, actor, reloadProject, reloadActor, writesHeld, out var current, out actor, out var reason))
            return new ProjectTrash.MoveResult(false, reason, null);

        try
        {
            // Both paths are made full so that segments like ".." are resolved. The file's
            // directory must equal one of the document folders exactly, compared
            // case-insensitively, so files in subfolders are rejected.
            var root = Path.GetFullPath(ProjectFolder.PathFor(dataFolder, current));
            var file = Path.GetFullPath(path);
            if (!File.Exists(file) || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0
                || !ProjectFolder.FoldersFor(dataFolder, current).Any(name =>
                    string.Equals(Path.GetFullPath(Path.Combine(root, name)), Path.GetDirectoryName(file), StringComparison.OrdinalIgnoreCase)))
                return new ProjectTrash.MoveResult(false, "このProjectの資料フォルダー内のファイルではないため、削除していません。", null);
            // The parent folder is checked separately, because the file check above only covers
            // the file itself.
            if ((File.GetAttributes(Path.GetDirectoryName(file)!) & FileAttributes.ReparsePoint) != 0)
                return new ProjectTrash.MoveResult(false, "別の場所につながるフォルダーのファイルは削除していません。", null);

            // A null registrant (no record, or a broken registrants file) never equals a user id,
            // so such files can only be deleted by an admin.
            var registrant = RegistrantOf(root, file);
            if (!actor.IsAdmin && registrant != actor.UserId)
                return new ProjectTrash.MoveResult(false, "この資料を登録した本人またはユーザ管理者だけが削除できます。前からある登録者不明の資料は管理者に相談してください。", null);

            // The registrant is passed as an invariant-culture number, or "登録者不明" when unknown.
            return ProjectTrash.TryMove(dataFolder, current, file, "重要ファイル", Guid.Empty,
                registrant?.ToString(CultureInfo.InvariantCulture) ?? "登録者不明",
                actor.DisplayName, DateTime.Now, false, "このProjectの資料", "", null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new ProjectTrash.MoveResult(false, "資料と権限を確認できないため、削除していません。管理者に相談してください。", null);
        }
    }

    /// <summary>
    /// Scans every line, and a later match replaces an earlier one. So if "X/a.pdf" is recorded for
    /// user 3 and then user 7, the result is 7. One malformed line makes the whole result null,
    /// which is treated as an unknown registrant.
    /// </summary>
    internal static int? RegistrantOf(string projectRoot, string file)
    {
        var records = Path.Combine(projectRoot, RegistrantsFile);
        if (!File.Exists(records)) return null;
        var relative = Path.GetRelativePath(projectRoot, file);
        int? found = null;
        foreach (var line in File.ReadLines(records))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                if (string.Equals(doc.RootElement.GetProperty("path").GetString(), relative, StringComparison.OrdinalIgnoreCase))
                    found = doc.RootElement.GetProperty("userId").GetInt32();
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // 記録が壊れているときは登録者不明として扱う。
                return null;
            }
        }
        return found;
    }

    /// <summary>
    /// The out values start as the given ones, so callers get defined values even on failure. The
    /// checks run in order: reload failed or ProjectId differs, then not a participant, then writes
    /// held. Any exception, including one from a delegate, becomes the generic permission reason.
    /// </summary>
    internal static bool TryCurrent(ProjectData project, ShareActor actor, Func<ProjectData> reloadProject,
        Func<ShareActor, ShareActor> reloadActor, Func<bool> writesHeld,
        out ProjectData current, out ShareActor freshActor, out string reason)
    {
        current = project;
        freshActor = actor;
        reason = "";
        try
        {
            var latest = reloadProject();
            var latestActor = reloadActor(actor);
            if (latest == null || latest.ProjectId != project.ProjectId || latestActor == null)
            {
                reason = "参加者と役割の正本を読めないため、資料は変更していません。";
                return false;
            }
            current = latest;
            freshActor = latestActor;
            if (!SharedFolderService.IsParticipant(latest, latestActor))
            {
                reason = "このプロジェクトの参加者ではないため、資料は変更していません。";
                return false;
            }
            if (writesHeld())
            {
                reason = "更新停止中のため、資料は変更していません。";
                return false;
            }
            return true;
        }
        catch (Exception)
        {
            reason = "権限を確認できないため、資料は変更していません。";
            return false;
        }
    }

    internal static void RecordRegistrant(string projectRoot, string target, int userId)
    {
        var relative = Path.GetRelativePath(projectRoot, target);
        // The timestamp uses the round-trip "o" format in UTC.
        var line = JsonSerializer.Serialize(new { path = relative, userId, registeredAt = DateTime.UtcNow.ToString("o") });
        // Writes UTF-8 without a BOM and ends each record with "\n", so RegistrantOf can read it
        // line by line.
        File.AppendAllText(Path.Combine(projectRoot, RegistrantsFile), line + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Replaces each invalid file-name character with "_", then trims whitespace and trailing dots.
    /// For example, "a:b. " becomes "a_b. ", then "a_b.", then "a_b" where ':' is invalid. A null
    /// or fully trimmed-away name becomes "資料".
    /// </summary>
    public static string SafeFileName(string name)
    {
        var safe = name ?? "";
        foreach (var c in Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '_');
        safe = safe.Trim().TrimEnd('.');
        return safe.Length != 0 ? safe : "資料";
    }

    /// <summary>
    /// Thresholds are 1024 and 1048576 bytes, so 1023 gives "1023 B", 1536 gives "1.5 KB" and
    /// 1048576 gives "1.0 MB". The decimal separator follows the current culture.
    /// </summary>
    public static string SizeText(long bytes) =>
        bytes < 1024 ? $"{bytes} B"
        : bytes < 1048576 ? $"{bytes / 1024d:0.0} KB"
        : $"{bytes / 1024d / 1024d:0.0} MB";

    /// <summary>
    /// Counts up from 2 until a name is free. If "a.pdf" and "a (2).pdf" both exist, the result is
    /// "a (3).pdf".
    /// </summary>
    private static string UniquePath(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var n = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{stem} ({n}){ext}");
            n++;
        }
        return path;
    }

    /// <summary>
    /// Falls back to a generic label when the path cannot be parsed, so a message can still be
    /// built.
    /// </summary>
    private static string DisplayName(string path)
    {
        try { return Path.GetFileName(path); }
        catch (Exception) { return "選んだ項目"; }
    }

    /// <summary>
    /// Path is the full path as enumerated, and Changed is the local last-write time.
    /// </summary>
    public sealed record Item(string Folder, string Path, string Name, DateTime Changed, long Size);

    public sealed record Kind(string Label, string Background, string Foreground);

    public sealed record AddResult(int Added, string Reason);
}
