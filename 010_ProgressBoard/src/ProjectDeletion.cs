/*
 * Deletes a project by moving its linked folders, its queued phone sends and a JSON copy of the
 * project into a room under the data folder's deleted-items folder, purging its records and
 * dropping it from the board, and restores it by copying everything back. Delete and Restore each
 * take an exclusive lock file beside the data file, load the board, change files, then save. When
 * a later step fails they undo the earlier ones. A room is built under a name ending in
 * WritingSuffix and renamed only after every move succeeds. Failed rooms get a failure or stuck
 * mark, which List and IsStuck read from the folder name.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AltaRo;

namespace ProgressBoard;

/// <summary>
/// プロジェクトを消す・戻す。
/// 消す物は、データのフォルダーの「消した物/日時_番号_名前」へ動かし、そこから戻せる。
/// </summary>
public static partial class ProjectDeletion
{
    /// <summary>
    /// Folder beside the data file that holds one room per deletion; Delete creates rooms there and
    /// List enumerates them.
    /// </summary>
    public const string FolderName = "消した物";
    /// <summary>動かし中の部屋の名前に付ける印。</summary>
    public const string WritingSuffix = ".書き込み中";

    /// <summary>
    /// Name of the JSON copy of the project inside a room; Restore reads the project back from it.
    /// </summary>
    public const string ProjectFile = "project.json";
    /// <summary>
    /// Per-room info file written by Delete; List and Restore depend on it to find the project id,
    /// the deleter and the moved items.
    /// </summary>
    public const string InfoFile = "消した物.json";
    public const string DailyReportFile = "daily-reports.json";
    /// <summary>
    /// Optional hook that Delete invokes with the in-progress and final room paths after all items
    /// are moved and before the room is renamed.
    /// </summary>
    internal static Action<string, string>? BeforePublishRecoveryForTest;
    private const string FilesFolder = "files";
    public const string FilesRemainText = "各タスクのファイルを削除してください";
    public const string UnreadableMarkerText = "利用中かどうか確かめられない印があるため、何も消していません。開いている人がいないか確かめて、少し待ってから、もう一度試してください。";
    public const string CannotCheckText = "利用中かどうか確かめられないため、何も消していません。少し待ってから、もう一度試してください。";
    /// <summary>戻しきれなかった部屋の名前に付ける印。</summary>
    public const string StuckMark = "_戻しきれなかった_";
    /// <summary>
    /// Lock file beside the data file; TryLock opens it with no sharing, so only one Delete or
    /// Restore runs at a time.
    /// </summary>
    public const string LockFile = ".プロジェクトを消す・戻す中";
    public const string BusyMessage = "ほかの方が、プロジェクトを消す・戻すをしています。終わってから、もう一度お試しください。何も変えていません。";

    /// <summary>日報の台帳の場所（ProjectRecords へ渡す）。</summary>
    public static Func<string?>? DailyReportDatabase
    {
        // Both accessors forward to ProjectRecords, so setting it here changes the value
        // ProjectRecords uses.
        get => ProjectRecords.DailyReportDatabase;
        set => ProjectRecords.DailyReportDatabase = value;
    }

    /// <summary>
    /// Trims the text, replaces invalid file-name characters and slashes, colons and backslashes
    /// with '_', and keeps at most 40 characters; null or all-blank input gives a fixed
    /// placeholder. Example: "  A/B:C " becomes "A_B_C".
    /// </summary>
    private static string Safe(string text)
        => new string((text ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '_' : c).ToArray()) is { Length: > 0 } s ? (s.Length > 40 ? s[..40] : s) : "名前なし";

    /// <summary>そのプロジェクトが使っている資料のフォルダー（資料箱/プロジェクト資料・チャットの添付・工程表の印刷編集）。</summary>
    public static IReadOnlyList<string> LinkedFolders(string dataFolder, Guid projectId)
    {
        // Discards the success flag, so on a read problem the caller gets whatever was found
        // before the scan stopped.
        TryLinkedFolders(dataFolder, projectId, out var list, out _);
        return list;
    }

    /// <summary>
    /// 資料のフォルダーの目印（.project-id）を読めない時は false と、その言い方を返す。
    /// 読めない物があっても、見つけたぶんは list に入っている。
    /// </summary>
    public static bool TryLinkedFolders(string dataFolder, Guid projectId, out List<string> list, out string problem)
    {
        // The lists and problem text start empty so a false return still hands back the folders
        // found so far.
        list = [];
        problem = "";
        var root = Path.GetFullPath(dataFolder);
        // Project folders sit where ProjectFolder puts them: under the configured 資料フォルダー
        // (year and customer below it), else under the data folder.
        var docRoot = ProjectFolder.RootFor(root);
        // Walks every subdirectory under the document root and keeps those whose .project-id
        // marker holds this project's GUID.
        try
        {
            if (Directory.Exists(docRoot))
                foreach (var candidate in Directory.EnumerateDirectories(docRoot, "*", SearchOption.AllDirectories))
                {
                    var marker = Path.Combine(candidate, ".project-id");
                    try
                    {
                        // A marker with text that isn't a GUID, or a different GUID, is just
                        // skipped; only an I/O or access error on a marker stops the whole scan
                        // with false.
                        if (File.Exists(marker) && Guid.TryParse(File.ReadAllText(marker).Trim(), out var id) && id == projectId)
                            list.Add(candidate);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        problem = "資料のフォルダー（" + Path.GetFileName(candidate) + "）を確かめられませんでした";
                        return false;
                    }
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reached when enumerating the document root itself fails, as opposed to reading one
            // marker.
            problem = "資料のフォルダーを確かめられませんでした";
            return false;
        }

        // Chat attachments are scanned one level deep: each subfolder may contain a folder named
        // with the project id in "N" format (32 hex digits, no hyphens).
        var dir = Path.Combine(root, "チャット添付");
        if (Directory.Exists(dir))
            foreach (var candidate in Directory.EnumerateDirectories(dir))
            {
                var folder = Path.Combine(candidate, projectId.ToString("N"));
                if (Directory.Exists(folder)) list.Add(folder);
            }

        // The print-edit folder is named with the "D" (hyphenated) GUID format, unlike the chat
        // folders above.
        var print = Path.Combine(root, "工程表の印刷編集", projectId.ToString("D"));
        if (Directory.Exists(print)) list.Add(print);
        return true;
    }

    /// <summary>スマホから取り込まれていない受け取り（送り待ちの箱）。</summary>
    public static IReadOnlyList<string> LinkedQueuedSends(string dataFolder, Guid projectId)
    {
        // A queued file is counted only when it has no non-empty "schedules" array, has a
        // non-empty "threads" array, and every thread's projectId equals this project. A file with
        // one thread for another project is left alone.
        var list = new List<string>();
        var box = Path.Combine(dataFolder, "スマホ", "送り待ち");
        if (!Directory.Exists(box)) return list;
        foreach (var file in Directory.EnumerateFiles(box, "*.json"))
        {
            try
            {
                // Unreadable, partial or malformed JSON is skipped by the catch below, so a file
                // still being written is never moved.
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                if (doc.RootElement.TryGetProperty("schedules", out var rows) && rows.ValueKind == JsonValueKind.Array && rows.GetArrayLength() > 0)
                    continue;
                if (!doc.RootElement.TryGetProperty("threads", out var threads) || threads.ValueKind != JsonValueKind.Array || threads.GetArrayLength() == 0)
                    continue;
                // A projectId that isn't a JSON string makes GetString throw
                // InvalidOperationException, which the catch treats as "skip this file".
                if (threads.EnumerateArray().All(x => x.TryGetProperty("projectId", out var p) && Guid.TryParse(p.GetString(), out var guid) && guid == projectId))
                    list.Add(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                // 読みかけ（送られてくる途中）は取り消さない
            }
        }
        return list;
    }

    /// <summary>
    /// 部屋の中で、動かす物を置く所（files の下、データのフォルダーからの相対）。データのフォルダーの外にある物
    /// （資料フォルダーの下のプロジェクトの資料）は、部屋から出ないよう files/資料フォルダー の下へ置く。
    /// </summary>
    private static string InRoom(string dataFolder, string relative)
        => Path.IsPathRooted(relative) || relative.StartsWith("..", StringComparison.Ordinal)
            ? Path.Combine(FilesFolder, "資料フォルダー", Path.GetRelativePath(ProjectFolder.RootFor(dataFolder), Path.GetFullPath(Path.Combine(dataFolder, relative))))
            : Path.Combine(FilesFolder, relative);

    /// <summary>ファイルもフォルダーも、移し先を作ってから動かす。</summary>
    private static void MoveAny(string from, string to)
    {
        // Creates the destination's parent first, because File.Move and Directory.Move do not
        // create it.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // Whether the source is a file or a directory is decided by File.Exists; anything else is
        // handed to Directory.Move.
        if (File.Exists(from)) File.Move(from, to);
        else Directory.Move(from, to);
    }

    /// <summary>書き込み中の部屋を本来の名前へ変える。一時的に開かれている時のため、少し待って何度か試す。</summary>
    private static void PublishRoomWithRetry(string moving, string folder)
    {
        // Tries up to five times, sleeping 200, 400, 600 and 800 ms between tries, about 2 s in
        // all. The fifth failure, or a failure when the target already exists, propagates to
        // Delete's catch.
        for (var attempt = 1; ; attempt++)
        {
            try { Directory.Move(moving, folder); return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < 5 && !Directory.Exists(folder)) { Thread.Sleep(200 * attempt); }
        }
    }

    /// <summary>ファイルもフォルダーも複製する（上書きしない）。</summary>
    private static void CopyAny(string from, string to)
    {
        // Copies never overwrite, so an existing file at the target makes File.Copy throw
        // IOException, which the restore paths treat as "left in place".
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        if (File.Exists(from)) { File.Copy(from, to, overwrite: false); return; }
        // All directories are created before any file is copied, so empty subfolders are
        // reproduced too.
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: false);
    }

    /// <summary>エラーの表示用（プロジェクトのフォルダーからの相対で言い直す）。</summary>
    public static string ForDisplay(string dataFolder, ProjectData project, string path)
    {
        // Path parsing errors fall through to the bare-file-name fallback at the end instead of
        // failing the message.
        try
        {
            var full = Path.GetFullPath(path);
            // A trailing separator is appended so the prefix test can't match a sibling folder
            // whose name merely starts with the project folder's name.
            var projectFolder = Path.GetFullPath(ProjectFolder.PathFor(dataFolder, project)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (full.StartsWith(projectFolder, StringComparison.OrdinalIgnoreCase)) return Friendly(project, full[projectFolder.Length..]);
            // 古い保存場所は、「古い資料」からの相対として言い直す
            if (!string.IsNullOrWhiteSpace(project.Folder))
            {
                // A legacy Folder may be absolute or relative to the data folder; matching paths
                // are shown relative to it under a fixed "old documents" label.
                var legacy = Path.GetFullPath(Path.IsPathRooted(project.Folder) ? project.Folder : Path.Combine(dataFolder, project.Folder)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (full.StartsWith(legacy, StringComparison.OrdinalIgnoreCase)) return @"古い資料\" + full[legacy.Length..];
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException) { }
        // Fallback shows only the file name, or the whole path when it has none (for example a
        // path ending in a separator).
        var file = Path.GetFileName(path);
        return file is { Length: > 0 } ? file : path;
    }

    /// <summary>プロジェクトのフォルダーからの相対パスを、タスク名を添えて言い直す。</summary>
    private static string Friendly(ProjectData project, string rel)
    {
        // Splits on both separators and drops empty parts. Example: "Tasks\<guid>\files\a.pdf"
        // gives four parts, so the label of task <guid> is followed by Rest(3) = "a.pdf", and the
        // third part is not shown.
        var parts = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        string Rest(int from) => string.Join("\\", parts.Skip(from));
        if (parts.Length >= 4 && parts[0] == "Tasks" && Guid.TryParse(parts[1], out var taskId)) return TaskLabel(project, taskId) + "のファイル：" + Rest(3);
        if (parts.Length >= 4 && parts[0] == "工程フォルダ" && parts[1] == "タスク" && Guid.TryParse(parts[2], out var stepId)) return TaskLabel(project, stepId) + "の工程フォルダ：" + Rest(3);
        // AI workspace paths drop their first two parts, so "AIワークスペース\x\memo.txt" is shown as the
        // workspace label plus "memo.txt".
        if (parts.Length >= 3 && parts[0] == "AIワークスペース") return "AIワークスペース：" + Rest(2);
        return rel;
    }

    /// <summary>
    /// Searches the L/M/S hierarchy read with default step settings and prefixes the name with L, M
    /// or S. Any exception, or an id not found, gives a generic task label.
    /// </summary>
    private static string TaskLabel(ProjectData project, Guid id)
    {
        try
        {
            foreach (var major in ProjectHierarchyCompatibility.Read(project, ProgressStepSettings.Default()).Majors)
            {
                if (major.MajorId == id) return "L「" + major.Name + "」";
                foreach (var middle in major.Middles)
                {
                    if (middle.MiddleId == id) return "M「" + middle.Name + "」";
                    foreach (var small in middle.SmallTasks)
                        if (small.SmallTaskId == id) return "S「" + small.Name + "」";
                }
            }
        }
        catch (Exception) { }
        return "タスク";
    }

    /// <summary>資料ではない物（アプリが書く目印・一時保存・破棄済みなど）。</summary>
    public static bool IsInternalPath(string rel, string? fullPath = null)
    {
        // rel is relative to a project folder; the checks below recognise marker, temp and
        // discarded paths by depth and part names.
        var parts = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        var name = parts[^1];
        // Anything inside a top-level temp-save or in-use folder is internal, but the folder name
        // alone (one part) is not.
        if (parts.Length >= 2 && parts[0] is ".一時保存" or ".利用中") return true;
        if (parts[0] == "AIワークスペース" && ((parts.Length >= 3 && parts[1] == "破棄済み") || (parts.Length >= 4 && parts[2] == "破棄済み"))) return true;
        // At the top level only the three project marker files are internal; every other
        // single-part name is user content.
        if (parts.Length == 1) return name is ".project-id" or ".project-name" or ".project-document-registrants.jsonl";
        // The links.json at Tasks/<id>/重要ファイル/links.json counts as internal only when no full path
        // is given or TaskImportantFiles confirms it is a link ledger; a user file of that name is
        // kept.
        if (parts.Length == 4 && parts[0] == "Tasks" && parts[2] == "重要ファイル")
            return name is "links.json.tmp" || (name == "links.json" && (fullPath == null || TaskImportantFiles.IsLinkLedger(fullPath)));
        if (parts[0] == "AIワークスペース" && parts.Length <= 3 && name is "メモ.json" or "このフォルダのタスク.txt") return true;
        if (parts[0] == "共有フォルダ" && name == ".registrants.jsonl") return true;
        if (parts[0] == "工程フォルダ" && (name == ".registrants.jsonl" || (parts.Length == 2 && name == ".process-project-id") || (parts.Length == 4 && parts[1] == "タスク" && name == ".task-id"))) return true;
        return false;
    }

    /// <summary>アプリが書く一時ファイルの残り物。</summary>
    private static bool IsProductTemp(string name) => name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
        && SystemFiles.Any(s => name.StartsWith(s + ".", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Indented output with relaxed escaping, so Japanese names stay readable in the project and
    /// info files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>アプリが書く補助ファイルの名前。</summary>
    private static readonly string[] SystemFiles = ["links.json", "このフォルダのタスク.txt", "メモ.json", ".project-id", ".project-name", "台帳.json", ".project-document-registrants.jsonl", ".registrants.jsonl", ".task-id", ".process-project-id"];

    /// <summary>書き込み中の部屋を一覧に見せない時間。</summary>
    public static TimeSpan WritingGrace { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Blocking non-empty means deletion must stop; Unreadable alone is a warning that an admin may
    /// override in Delete.
    /// </summary>
    public sealed record OpenCheck(string Blocking, string Unreadable);

    /// <summary>だれか（自分以外）が開いていないか。古くなった印は数えない。読めない印は消さない。</summary>
    public static OpenCheck CheckOpen(string dataFolder, ProjectData project, string actor, DateTime now)
    {
        // If the presence root can't be computed, the check reports it cannot confirm anyone is
        // absent rather than treating it as "nobody".
        string root;
        try { root = TaskPresence.Root(dataFolder, project); }
        catch (Exception) { return new OpenCheck(CannotCheckText, ""); }
        // No presence folder means nobody has the project open.
        if (!Directory.Exists(root)) return new OpenCheck("", "");
        var blocking = new List<string>();
        var unreadable = new List<string>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(root, "*.json"))
            {
                TaskPresence.Marker? m = null;
                var unread = false;
                try { m = JsonSerializer.Deserialize<TaskPresence.Marker>(File.ReadAllText(file)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { unread = true; }
                // A marker that can't be read, deserialises to null or has an empty task id is
                // never deleted. If it is no older than StaleAfter by write time, the check stops;
                // otherwise its age in minutes is collected.
                if (unread || m == null || m.TaskId == Guid.Empty)
                {
                    // 読めない印は消さない。新しいものがあれば止め、古いものは何分前かを知らせる
                    DateTime written;
                    try { written = File.GetLastWriteTime(file); }
                    catch (Exception) { return new OpenCheck(UnreadableMarkerText, ""); }
                    if (now - written <= TaskPresence.StaleAfter) return new OpenCheck(UnreadableMarkerText, "");
                    unreadable.Add($"{(int)(now - written).TotalMinutes}分前");
                    continue;
                }
                // The actor's own markers never block their own deletion; the comparison is
                // ordinal, so case must match.
                if (string.Equals(m.By, actor, StringComparison.Ordinal)) continue;
                // Skips markers older than StaleAfter and markers dated more than ClockTolerance
                // in the future; only fresh ones from others block.
                if (now - m.LastSeen > TaskPresence.StaleAfter || m.LastSeen - now > TaskPresence.ClockTolerance) continue;
                blocking.Add((m.By.Length > 0 ? m.By : "ほかの方") + "さんが「" + m.TaskName + "」を開いています");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new OpenCheck(CannotCheckText, ""); }
        // Duplicate messages (the same person on the same task twice) are collapsed before
        // joining.
        var first = blocking.Count == 0 ? "" : string.Join("／", blocking.Distinct()) + "。閉じてもらってから消してください（開いている人の下書きは消していません）。何も消していません。";
        var second = unreadable.Count == 0 ? "" : "読めない利用中の印がありました（" + string.Join("・", unreadable) + "）。開いている人がいないか確かめてから消してください";
        return new OpenCheck(first, second);
    }

    /// <summary>開いている人がいるか：消せない文言（読めない印だけの時は、管理者のための文言）。</summary>
    public static string OpenByOthersText(string dataFolder, ProjectData project, string actor, DateTime now)
    {
        // Blocking text wins; unreadable-only text is extended with a note that only an admin
        // override proceeds.
        var check = CheckOpen(dataFolder, project, actor, now);
        if (check.Blocking.Length > 0) return check.Blocking;
        return check.Unreadable.Length > 0
            ? check.Unreadable + "（管理者が［それでも消す］を押した時だけ消します）。何も消していません。"
            : "";
    }

    /// <summary>消す前に止めた時のための、まだ残っている資料。</summary>
    public static IReadOnlyList<string> UserFilesRemaining(string dataFolder, ProjectData project)
    {
        // A read problem is returned as a single list entry so the caller still sees a non-empty
        // result.
        var list = new List<string>();
        if (!TryLinkedFolders(dataFolder, project.ProjectId, out var folders, out var problem))
        {
            list.Add(problem);
            return list;
        }
        AddLegacyFolder(dataFolder, project, folders);
        return UserFilesIn(dataFolder, folders);
    }

    /// <summary>
    /// 古い資料の場所（データのフォルダーの中にある時だけ）を足す。
    /// 同じ場所を重ねて入れない。
    /// </summary>
    private static void AddLegacyFolder(string dataFolder, ProjectData project, List<string> folders)
    {
        // Adds the legacy folder only when it exists, lies under the data folder and isn't already
        // listed (case-insensitive, ignoring trailing separators).
        if (string.IsNullOrWhiteSpace(project.Folder)) return;
        try
        {
            // A trailing separator on the data folder keeps a sibling such as "data2" from passing
            // the prefix test.
            var docRoot = Path.GetFullPath(dataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var pf = Path.GetFullPath(Path.IsPathRooted(project.Folder) ? project.Folder : Path.Combine(dataFolder, project.Folder))
                .TrimEnd(Path.DirectorySeparatorChar);
            if (Directory.Exists(pf) && pf.StartsWith(docRoot, StringComparison.OrdinalIgnoreCase)
                && !folders.Any(x => string.Equals(Path.GetFullPath(x).TrimEnd(Path.DirectorySeparatorChar), pf, StringComparison.OrdinalIgnoreCase)))
                folders.Add(pf);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
    }

    /// <summary>資料のフォルダー（添付・印刷編集の写しを除く）。踏み込めないところは、言い方としてそう戻す。</summary>
    private static IReadOnlyList<string> UserFilesIn(string dataFolder, IReadOnlyList<string> folders)
    {
        // Chat attachment and print-edit folders are excluded, so only document folders and the
        // legacy folder count as user files.
        var list = new List<string>();
        var chatRoot = Path.Combine(Path.GetFullPath(dataFolder), "チャット添付") + Path.DirectorySeparatorChar;
        var printRoot = Path.Combine(Path.GetFullPath(dataFolder), "工程表の印刷編集") + Path.DirectorySeparatorChar;
        foreach (var folder in folders.Where(f => !Path.GetFullPath(f).StartsWith(chatRoot, StringComparison.OrdinalIgnoreCase) && !Path.GetFullPath(f).StartsWith(printRoot, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                    if (!IsInternalPath(Path.GetRelativePath(folder, file), file)) list.Add(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { list.Add(folder + "（読めません）"); }
        }
        return list;
    }

    /// <summary>
    /// 消す：資料を消した物の部屋へ動かし、記録を消して、データから外す。
    /// requireNoUserFiles の時は、資料が残っていないか・開いている人がいないかを先に確かめる。
    /// </summary>
    public static Result Delete(string dataPath, Guid projectId, string actor, DateTime now,
        bool requireNoUserFiles = false, bool unreadableMarkersConfirmedByAdmin = false)
    {
        // An empty actor is rejected before taking the lock, so nothing is touched.
        if (string.IsNullOrWhiteSpace(actor)) return new Result(false, "消す人が分かりません。ログインし直してください。");
        // The lock is held by `using` until the method returns, covering both the file moves and
        // the save.
        using var mutex = TryLock(dataPath);
        if (mutex == null) return new Result(false, BusyMessage);
        var service = new ProgressDataService();
        BoardData board;
        try { board = service.Load(dataPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return new Result(false, "プロジェクト管理のデータを開けませんでした。消していません。"); }
        var project = board.Projects.FirstOrDefault(x => x.ProjectId == projectId);
        if (project == null) return new Result(false, "プロジェクトが見つかりません。");
        // All paths below are relative to the folder holding the data file, not to the process's
        // working directory.
        var dataFolder = Path.GetDirectoryName(Path.GetFullPath(dataPath))!;
        // Failing to read a marker aborts here, before any file is moved, so a partly found folder
        // list is never acted on.
        if (!TryLinkedFolders(dataFolder, projectId, out var folders, out var problem))
            return new Result(false, problem + "。何も消していません。だれかがこのフォルダーを開いていないかを確かめて、もう一度お試しください。");
        AddLegacyFolder(dataFolder, project, folders);
        if (requireNoUserFiles)
        {
            // Only checked when requireNoUserFiles is set; the message lists at most 10 files and
            // counts the rest.
            var remain = UserFilesIn(dataFolder, folders);
            if (remain.Count > 0)
                return new Result(false, $"{FilesRemainText}（{remain.Count} 件が残っています）。何も消していません。\n" + string.Join("\n", remain.Take(10).Select(f => "・" + ForDisplay(dataFolder, project, f))) + (remain.Count > 10 ? $"\n…ほか {remain.Count - 10} 件" : ""));
            var open = CheckOpen(dataFolder, project, actor, now);
            if (open.Blocking.Length > 0) return new Result(false, open.Blocking);
            // 読めない印だけの時は、管理者が確かめた時だけ進む
            if (open.Unreadable.Length > 0 && !(unreadableMarkersConfirmedByAdmin && Permission.IsAdminNow(actor)))
                return new Result(false, OpenByOthersText(dataFolder, project, actor, now));
        }

        // Room name is the timestamp, the sanitised number and the sanitised name, e.g.
        // "<yyyy-MM-dd_HHmmss>_P-1_A_B".
        var folder = Path.Combine(Path.Combine(dataFolder, FolderName), $"{now:yyyy-MM-dd_HHmmss}_{Safe(project.ProjectNumber)}_{Safe(project.Name)}");
        // On a clash the suffix accumulates: "X" becomes "X_2", then "X_2_3". Both the final name
        // and its writing-suffix form must be free.
        for (var n = 2; Directory.Exists(folder) || Directory.Exists(folder + WritingSuffix); n++) folder = folder.TrimEnd() + "_" + n;
        // Everything is written under the writing-suffix name first; List hides such rooms until
        // WritingGrace has passed.
        var moving = folder + WritingSuffix;
        var moved = new List<Moved>();
        try
        {
            Directory.CreateDirectory(moving);
            // The project copy is read back at once, so a room is never published with a copy that
            // Restore can't load.
            File.WriteAllText(Path.Combine(moving, ProjectFile), JsonSerializer.Serialize(project, Json));
            // 読めない写しでは戻せないため、ここで止める
            if (JsonSerializer.Deserialize<ProjectData>(File.ReadAllText(Path.Combine(moving, ProjectFile))) == null)
                throw new InvalidDataException("写しを読めませんでした。");
            // 記録の写しを、資料を動かす前に置く
            ProjectRecords.Backup(moving, project);
            // Items are stored relative to the data folder; a folder outside it becomes a ".." or
            // rooted path, and InRoom puts it under files instead of outside the room.
            var from = folders.Concat(LinkedQueuedSends(dataFolder, projectId))
                .Select(f => Path.GetRelativePath(dataFolder, f))
                .ToList();
            var back = from.Select(r => new Moved(r, InRoom(dataFolder, r))).ToList();
            // RecordsForm 2 tells Restore to use the newer missing-backup check; info files
            // without the field read as 0.
            var info = new Info(projectId, project.ProjectNumber, project.Name, now.ToUniversalTime(), actor.Trim(), back, BrilevioVersion.Current, 2);
            // The info file lists every planned item before any move, so the room records where
            // each item belongs even if moving stops partway.
            File.WriteAllText(Path.Combine(moving, InfoFile), JsonSerializer.Serialize(info, Json));
            foreach (var item in back)
            {
                // Each item is added to moved only after its move succeeds, so MoveBack undoes
                // exactly the completed moves.
                MoveAny(Path.Combine(dataFolder, item.From), Path.Combine(moving, item.To));
                moved.Add(item);
            }
            BeforePublishRecoveryForTest?.Invoke(moving, folder);
            PublishRoomWithRetry(moving, folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Moves completed items back in reverse. If all return, the room gets a failure mark
            // and List skips it; otherwise it gets the stuck mark, and Restore can resume from it.
            var stay = MoveBack(dataFolder, moving, moved);
            if (stay.Count == 0) { Park(moving, now); return new Result(false, "消す前のバックアップを取れなかったため、消していません。（" + Reason(ex) + "）"); }
            var roomPath = MarkStuck(moving, now);
            return new Result(false, "消す前のバックアップを取れなかったため、消していません。" + StuckMessage(dataFolder, roomPath, stay));
        }
        // 記録を消してから、データから外して保存する
        var saved = false;
        try
        {
            BeforeSaveForTest?.Invoke();
            // このプロジェクトの記録を消す（写しは部屋に置いてある）
            ProjectRecords.Purge(folder, projectId);
            saved = true;
            // The project is removed from the board, flagged in Deleting and saved only after its
            // records were purged and backed up in the room.
            board.Projects.Remove(project);
            service.Deleting.Add(projectId);
            service.Save(dataPath, board);
        }
        catch (Exception ex)
        {
            // 記録を元へ戻し、資料も元の場所へ戻す。戻せなかった物は、部屋に印を付けて残す
            IReadOnlyList<string> notBack = saved ? ProjectRecords.PutBackAll(folder) : ex is ProjectRecords.PartialException px ? px.Names : Array.Empty<string>();
            // Files are moved back from the published room, since the rename has already happened
            // at this point.
            var stay = MoveBack(dataFolder, folder, moved);
            if (stay.Count == 0 && notBack.Count == 0)
            {
                Park(folder, now);
                return new Result(false, "データを保存できなかったため、消していません。（" + Reason(ex) + "）");
            }
            var stuckPath = MarkStuck(folder, now);
            return new Result(false, "データを保存できなかったため、プロジェクトは消していません。" + (stay.Count > 0 ? StuckMessage(dataFolder, stuckPath, stay) : "") + NotPutBackMessage(stuckPath, notBack));
        }
        // RoomPath is only set on success, pointing at the published room.
        return new Result(true, "「" + project.Name + "」を消しました。［消した物を戻す］から戻せます。", folder);
    }

    /// <summary>記録を元へ戻せなかった時に、エラーへ足す言い方。</summary>
    private static string NotPutBackMessage(string roomPath, IReadOnlyList<string> names, bool retry = false)
        => names.Count == 0 ? "" : (retry ? "" : "ただし、") + "このプロジェクトの" + string.Join("・", names) + "の記録を、元へ戻せませんでした。記録の写しは、次のフォルダーに残っています：" + roomPath + "。" + (retry ? "少し待ってから、もう一度［戻す］をお試しください。" : "［消した物を戻す］から、もう一度元へ戻せます。");

    /// <summary>
    /// 消したプロジェクトの番号（戻したものを除く）。
    /// 元の番号を使い直さないために使う。
    /// </summary>
    public static IReadOnlySet<string> DeletedNumbers(string dataFolder)
    {
        // Only numbers from rooms not yet restored count, compared case-insensitively; unreadable
        // rooms are skipped inside List, and an I/O error gives an empty set.
        try
        {
            return List(Path.Combine(dataFolder, "data.json")).Where(x => !x.Restored && x.Number.Length > 0).Select(x => x.Number)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new HashSet<string>(); }
    }

    /// <summary>
    /// DeletedAt is local time, converted from the UTC value stored in the info file.
    /// </summary>
    public sealed record Room(string Path, Guid ProjectId, string Number, string ProjectName, DateTime DeletedAt, string DeletedBy, bool Restored);

    /// <summary>
    /// Reads every room's info file and returns the rooms newest first; rooms whose info can't be
    /// read are left out.
    /// </summary>
    public static IReadOnlyList<Room> List(string dataPath)
    {
        var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataPath))!, FolderName);
        if (!Directory.Exists(folder)) return Array.Empty<Room>();
        var list = new List<Room>();
        foreach (var dir in Directory.EnumerateDirectories(folder))
        {
            // Rooms carrying the failure mark from Park are never listed, and writing rooms stay
            // hidden until their last write is older than WritingGrace.
            if (Path.GetFileName(dir).Contains(".失敗_", StringComparison.Ordinal)) continue;
            // 書き込み中の部屋は、猶予が切れるまで見せない
            if (dir.EndsWith(WritingSuffix, StringComparison.Ordinal) && DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) < WritingGrace) continue;
            try
            {
                // A missing or malformed info file makes the room silently absent from the list.
                var info = JsonSerializer.Deserialize<Info>(File.ReadAllText(Path.Combine(dir, InfoFile)));
                if (info == null) continue;
                // Restored is derived from the room name: either the full-restore mark or the
                // files-restored mark counts.
                list.Add(new Room(dir, info.ProjectId, info.Number, info.Name, info.DeletedAtUtc.ToLocalTime(), info.DeletedBy, Path.GetFileName(dir).Contains("_戻した_", StringComparison.Ordinal) || Path.GetFileName(dir).Contains("_資料を戻した_", StringComparison.Ordinal)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        var sorted = new List<Room>();
        sorted.AddRange(list.OrderByDescending(x => x.DeletedAt));
        return sorted;
    }

    /// <summary>戻す：情報に書いてある場所へ物を動かし、プロジェクトと記録を戻す。</summary>
    public static Result Restore(string dataPath, string roomPath, string actor, DateTime now)
    {
        // An empty actor is rejected before locking; the lock then covers reading, copying and
        // saving.
        if (string.IsNullOrWhiteSpace(actor)) return new Result(false, "戻す人が分かりません。ログインし直してください。");
        using var mutex = TryLock(dataPath);
        if (mutex == null) return new Result(false, BusyMessage);
        var dataFolder = Path.GetDirectoryName(Path.GetFullPath(dataPath))!;
        Info? info;
        ProjectData? project;
        try
        {
            info = JsonSerializer.Deserialize<Info>(File.ReadAllText(Path.Combine(roomPath, InfoFile)));
            project = JsonSerializer.Deserialize<ProjectData>(File.ReadAllText(Path.Combine(roomPath, ProjectFile)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new Result(false, "消した物を読めませんでした。戻していません。"); }
        // The project copy and the info file must agree on the project id, or nothing is restored.
        if (info == null || project == null || project.ProjectId != info.ProjectId)
            return new Result(false, "消した物を読めませんでした。戻していません。");
        // Only the full-restore mark blocks here; a room marked as files-restored does not contain
        // "_戻した_" and falls through to the later checks.
        if (Path.GetFileName(roomPath).Contains("_戻した_", StringComparison.Ordinal))
            return new Result(false, "このプロジェクトは、もう戻してあります。");
        // 記録の写しのうち欠けているもの。足りないまま戻すと、記録のないプロジェクトになる
        var missing = ProjectRecords.MissingBackups(roomPath, info.RecordsForm >= 2);
        if (missing != null && missing.Count > 0)
            return new Result(false, $"バックアップの中の{string.Join("・", missing)}の写しが見つかりません。戻していません。バックアップのフォルダー（{roomPath}）を確かめてください。");
        var service = new ProgressDataService();
        BoardData board;
        try { board = service.Load(dataPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return new Result(false, "プロジェクト管理のデータを開けませんでした。戻していません。"); }
        // If the project is still on the board, only a stuck or writing room may continue; this
        // resumes a failed Delete by copying files and records back.
        if (board.Projects.Any(x => x.ProjectId == project.ProjectId))
        {
            // 途中で止まった部屋は、もう一度［戻す］で続きをする
            if (!IsStuck(roomPath)) return new Result(false, "同じプロジェクトがもうあります。戻していません。");
            var addedSet = new List<string>();
            var stayedSet = new List<string>();
            foreach (var item in info.Moved)
            {
                var copy = Path.Combine(roomPath, item.To);
                var origin = Path.Combine(dataFolder, item.From);
                // Items missing from the room are skipped, and an origin already present is left
                // as it is and reported, so nothing is overwritten.
                if (!Directory.Exists(copy) && !File.Exists(copy)) continue;
                // 元の場所に物があれば、上書きしない
                if (Directory.Exists(origin) || File.Exists(origin)) { stayedSet.Add(origin); continue; }
                try { CopyAny(copy, origin); addedSet.Add(origin); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { stayedSet.Add(origin); }
            }
            // 記録の写しを戻す
            var notBack = ProjectRecords.PutBackAll(roomPath);
            // The room is renamed with the files-restored mark only when every file and every
            // record went back; a rename failure is ignored.
            if (stayedSet.Count == 0 && notBack.Count == 0)
                try { Directory.Move(roomPath, roomPath + $"_資料を戻した_{now:yyyy-MM-dd_HHmmss}"); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            if (stayedSet.Count == 0 && notBack.Count == 0) return new Result(true, "途中で止まった時の資料のフォルダーと記録を、元へ戻しました。");
            var partialMsg = stayedSet.Count == 0 ? "" : "資料のフォルダーの一部を元の場所へ戻せませんでした（同じ名前の物が有る・開いている人がいる）：" + string.Join("・", stayedSet) + "。中身は " + Path.Combine(roomPath, FilesFolder) + " に残っています。";
            return new Result(false, partialMsg + NotPutBackMessage(roomPath, notBack, retry: true));
        }

        // 同じ番号のプロジェクトがある時は戻さない
        if (project.ProjectNumber.Length > 0 && board.Projects.Any(x => x.ProjectNumber == project.ProjectNumber))
            return new Result(false, "同じ番号（" + project.ProjectNumber + "）のプロジェクトがもうあります。戻していません。");

        // Every original location must be free before any copy starts, so a normal restore never
        // merges into existing content.
        foreach (var item in info.Moved)
            if (Directory.Exists(Path.Combine(dataFolder, item.From)) || File.Exists(Path.Combine(dataFolder, item.From)))
                return new Result(false, "元の場所に同じ名前の物があります（" + item.From + "）。戻していません。");
        var back = new List<Moved>();
        try
        {
            foreach (var item in info.Moved)
            {
                // When a copy fails after partly creating its target, the item is recorded before
                // rethrowing so that the partial copy is set aside too.
                try { CopyAny(Path.Combine(roomPath, item.To), Path.Combine(dataFolder, item.From)); }
                catch (Exception) when (Directory.Exists(Path.Combine(dataFolder, item.From)) || File.Exists(Path.Combine(dataFolder, item.From)))
                { back.Add(item); throw; }
                back.Add(item);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 途中まで写した物は、部屋の中へ除けておく
            var set = SetAsideCopies(dataFolder, roomPath, back, now);
            return new Result(false, "フォルダーを元へ戻せなかったため、戻していません。（" + Reason(ex) + "）" + LeftCopiesMessage(dataFolder, set));
        }

        // saved is set after ProjectRecords.Restore completes, so the catch either purges every
        // restored record or reports the names from a PartialException.
        var saved = false;
        try
        {
            // 記録を戻す
            ProjectRecords.Restore(roomPath, project.ProjectId);
            saved = true;
            board.Projects.Add(project);
            // Clears the deleted mark for this id and flags it in Restoring before saving, so the
            // re-added project is kept.
            ProgressDataService.RemoveDeletedMark(board, project.ProjectId);
            service.Restoring.Add(project.ProjectId);
            service.Save(dataPath, board);
        }
        catch (Exception ex)
        {
            // 戻した記録は消しておく。消せなかった記録は言い方へ足す
            IReadOnlyList<string> notPutBack = saved ? ProjectRecords.PurgeAll(project.ProjectId, roomPath) : ex is ProjectRecords.PartialException px ? px.Names : Array.Empty<string>();
            // After a failed save the copied files are set aside again; the room's own contents
            // remain for another attempt.
            var back2 = SetAsideCopies(dataFolder, roomPath, back, now);
            return new Result(false, "データを保存できなかったため、戻していません。（" + Reason(ex) + "）" + LeftCopiesMessage(dataFolder, back2) + (notPutBack.Count == 0 ? "" : "また、このプロジェクトの" + string.Join("・", notPutBack) + "の記録が、戻した形のまま残っています。もう一度［戻す］を押すと、プロジェクトと記録がそろいます。"));
        }
        // If this rename fails the room keeps its name, so List still shows it as not restored.
        try { Directory.Move(roomPath, roomPath + $"_戻した_{now:yyyy-MM-dd_HHmmss}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return new Result(true, "「" + project.Name + "」を戻しました。");
    }

    /// <summary>戻す途中で止まった時、元の場所へ写した物を部屋の中へ除ける。</summary>
    private static List<string> SetAsideCopies(string dataFolder, string roomPath, List<Moved> back, DateTime now)
    {
        // Each copy goes to a timestamped subfolder of the room that keeps the item's original
        // relative path; any that can't be moved are returned as full paths.
        var leftOver = new List<string>();
        foreach (var item in back)
            try { MoveAny(Path.Combine(dataFolder, item.From), Path.Combine(roomPath, $"戻す途中で止まった写し_{now:yyyyMMdd_HHmmss}", item.From)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { leftOver.Add(Path.Combine(dataFolder, item.From)); }
        return leftOver;
    }

    private static string LeftCopiesMessage(string dataFolder, IReadOnlyList<string> left)
        => left.Count == 0 ? "" : "また、元の場所に写した資料の一部が残っています：" + string.Join("・", left) + "。もう一度［戻す］を押す前に、その場所の物を別の場所へ移してください（バックアップの中身はそのまま残っています）。";

    /// <summary>
    /// Moves items back in the reverse of the order they were moved and returns the relative paths
    /// that couldn't be returned.
    /// </summary>
    private static List<string> MoveBack(string dataFolder, string room, List<Moved> moved)
    {
        var leftOver = new List<string>();
        foreach (var item in moved.AsEnumerable().Reverse())
            try { MoveAny(Path.Combine(room, item.To), Path.Combine(dataFolder, item.From)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { leftOver.Add(item.From); }
        return leftOver;
    }

    /// <summary>
    /// Invoked at the start of the purge-and-save step in Delete, before any record is removed.
    /// </summary>
    public static Action? BeforeSaveForTest { get; set; }
    /// <summary>消す・戻すを同時にしないための錠（開けなければ null）。</summary>
    private static FileStream? TryLock(string dataPath)
    {
        // FileShare.None makes a second concurrent open fail, which returns null and the busy
        // message; disposing the stream releases it, and the file itself stays on disk.
        try { return new FileStream(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataPath))!, LockFile), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>途中で止まった部屋か（戻しきれなかった印・書き込み中の印）。</summary>
    public static bool IsStuck(string roomPath) => Path.GetFileName(roomPath).Contains(StuckMark, StringComparison.Ordinal) || roomPath.TrimEnd(Path.DirectorySeparatorChar).EndsWith(WritingSuffix, StringComparison.Ordinal);

    /// <summary>部屋の名前に、戻しきれなかった印を付ける。動かせなければ元のパスを返す。</summary>
    private static string MarkStuck(string room, DateTime now)
    {
        // Appends the stuck mark and a timestamp; if the rename fails or the room is gone, the
        // original path is returned so messages still point at something real.
        var path = room + $"{StuckMark}{now:yyyyMMdd_HHmmss}";
        try { if (Directory.Exists(room)) { Directory.Move(room, path); return path; } }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return room;
    }

    /// <summary>資料を元の場所へ戻しきれなかった時に、エラーへ足す言い方。</summary>
    private static string StuckMessage(string dataFolder, string roomPath, IReadOnlyList<string> stuck)
        => "ただし、資料のフォルダーの一部を元の場所へ戻せませんでした。中身は、次のフォルダーに残っています：" + Path.Combine(roomPath, FilesFolder) + "。エクスプローラーで開いて、元の場所（" + string.Join("・", stuck.Select(s => Path.Combine(dataFolder, s))) + "）へ移してください。［消した物を戻す］からも元の場所へ戻せます。";

    private static void Park(string room, DateTime now)
    {
        // Renames with a failure mark that List skips; a rename failure is ignored, leaving the
        // room under its old name.
        try { if (Directory.Exists(room)) Directory.Move(room, room + $".失敗_{now:yyyyMMdd_HHmmss}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Two specific low-word error codes of an IOException choose the first message; every other
    /// exception gives the "someone may have it open" message.
    /// </summary>
    private static string Reason(Exception ex) => ex is IOException io && (io.HResult & 0xFFFF) is 39 or 112 ? "空きが足りません" : "ほかの方が開いているかもしれません";
    /// <summary>
    /// RecordsForm defaults to 0, so info files without the field deserialise as the older form.
    /// </summary>
    private sealed record Info(Guid ProjectId, string Number, string Name, DateTime DeletedAtUtc, string DeletedBy, List<Moved> Moved, string AppVersion, int RecordsForm = 0);
    /// <summary>
    /// From is relative to the data folder and To is relative to the room; MoveBack and Restore
    /// join them with those roots.
    /// </summary>
    private sealed record Moved(string From, string To);
    /// <summary>
    /// RoomPath is set only by a successful Delete.
    /// </summary>
    public sealed record Result(bool Ok, string Message, string? RoomPath = null);
}
