/*
 * Reads and writes a project's shared area under its document folder: one top-level folder per
 * participant, marked by dot-files holding the user id and display name, plus folders an admin
 * creates, marked by an id file and a JSON-lines ledger of who put each file in. The open, list,
 * ensure, import, create, overwrite and delete methods first call MarkerProblem, then Refresh
 * (directly or through RefuseUnlessOwnFile), then check participation, the writes-held switch,
 * containment through TryInside and ownership through TopFolderOf. Imports and overwrites copy to
 * a temporary name, recheck everything in RecheckBeforeCommit, then move into place, while deletes
 * hand the item to ProjectTrash. Refresh replaces the shared project field, so later checks in the
 * same call see the reloaded data. Failures come back as ShareResult values or empty lists.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ProgressBoard.Application.Share;

/// <summary>
/// 共有フォルダ：プロジェクトの資料フォルダーの下に置く、各メンバーのフォルダーと管理者が作るフォルダーの読み取りと書き込み。
///
/// メンバーフォルダーのつくり（置き場所は 資料\共有フォルダ\&lt;表示名&gt;\）：
///  ・各メンバーフォルダーの直下に <c>.member-id</c>（UserId）と <c>.member-name</c>（表示名の控え）。
///    どちらも . で始まるファイル名なので、一覧から隠れます。
///  ・管理者が作るフォルダーの直下には <c>.folder-id</c> と <c>.member-name</c>。中に入れた人は <c>.registrants.jsonl</c> に控える。
///  ・いまの参加メンバー（Members に入っている人 ＋ 作成者）のフォルダーがまだ無いときだけ、つくる。
/// 止めている間（更新止め中）は、メンバーフォルダーの新設も、入れる・変える・消すも止める。
///
/// 入れるときは一時の名前にコピーしてから確かめ直し、入れ替える（元のファイルは変えない）。
/// 消すときは本当に消さず、一時保存へ移す。
/// 読めない・無いときは例外で落とさず、ShareResult か空の一覧にする。
/// </summary>
public sealed class SharedFolderService
{
    /// <summary>メンバーフォルダーが置かれるフォルダー（資料\ 配下）。</summary>
    public const string RootName = "共有フォルダ";

    /// <summary>共有フォルダの一時保存。一覧には出さず、この名前のフォルダーは作らせない。</summary>
    public const string TrashName = "一時保存";

    /// <summary>
    /// Holds the owner's UserId as invariant-culture digits, written by EnsureMemberFolders and
    /// read through ReadInt; a top folder where neither this nor AdminMarker can be read is ignored
    /// by ReadTopFolders and TopFolderOf.
    /// </summary>
    private const string OwnerMarker = ".member-id";
    /// <summary>
    /// When this cannot be read, listings fall back to the folder's own name, which SafeName and
    /// UniqueFolder may have changed from the display name.
    /// </summary>
    private const string NameMarker = ".member-name";
    /// <summary>
    /// ReadTopFolders and TopFolderOf only need this file's trimmed text to be non-null; its JSON
    /// content is not parsed in this class.
    /// </summary>
    private const string AdminMarker = ".folder-id";
    /// <summary>
    /// One JSON object per line with path (relative to the top folder), userId and a UTC timestamp;
    /// RecordRegistrant appends to it and RegistrantOf scans it.
    /// </summary>
    private const string RegistrantLedger = ".registrants.jsonl";
    /// <summary>
    /// PartialName appends this after a random hex segment; ListFiles hides any name ending with
    /// it, so half-copied files never show in the listing.
    /// </summary>
    private const string PartialSuffix = ".入れている途中";

    /// <summary>参加者以外が共有フォルダー操作するときの案内。</summary>
    public const string NotParticipantText =
        "このプロジェクトの参加メンバーではないので、共有フォルダは使えません。";

    /// <summary>更新止め中の決まり文。</summary>
    public const string HeldText =
        "アップデートで止めている間は、共有フォルダに入れたり変えたりできません。";

    public const string AdminFolderHoldText =
        "管理者が作ったフォルダーの中のファイルの上書き・削除は、まだできません（決まり次第できるようになります）。";

    /// <summary>
    /// Returned by RefuseUnlessOwnFile when CanChange refuses a file inside an admin-created
    /// folder.
    /// </summary>
    public const string AdminFolderRefuseText =
        "管理者が作ったフォルダーのファイルを上書き・削除できるのは、そのファイルを入れた人とユーザ管理者だけです。";

    /// <summary>
    /// Base path passed to ProjectFolder.PathFor and ProjectTrash to locate this project's folders.
    /// </summary>
    private readonly string dataFolder;
    /// <summary>
    /// Not readonly because Refresh swaps in a reloaded copy with the same ProjectId; Root and
    /// every participation check read this field, so they follow the latest reload.
    /// </summary>
    private ProjectData project;
    /// <summary>
    /// Polled several times within one call (before work, in RecheckBeforeCommit and per created
    /// folder in EnsureMemberFolders) so a hold set part-way through is noticed.
    /// </summary>
    private readonly Func<bool> writesHeld;
    /// <summary>
    /// When null, Refresh keeps the project given to the constructor and never fails for lack of a
    /// reload.
    /// </summary>
    private readonly Func<ProjectData?>? reloadProject;
    /// <summary>
    /// The returned actor is accepted only if its UserId matches the one asked about.
    /// </summary>
    private readonly Func<ShareActor, ShareActor?>? reloadActor;

    /// <summary>
    /// In a member folder only the owner may change a file; in an admin-created folder an admin
    /// always may, and anyone else only when the ledger's latest registrant for that path is their
    /// UserId. A file with no ledger entry, for example after RecordRegistrant swallowed a write
    /// error, is changeable there only by admins.
    /// </summary>
    public bool CanChange(ShareActor actor, ShareFolder top, string fileFullPath) {
        if (!top.AdminCreated) return top.OwnerUserId == actor.UserId;
        if (!actor.IsAdmin) {
            var registrant = RegistrantOf(top, fileFullPath);
            return registrant.HasValue && registrant.Value == actor.UserId;
        }
        return true;
    }

    /// <summary>
    /// Reads every ledger line and keeps the last match, so entries for user 3 and then user 7 on
    /// the same path give 7. Blank, malformed or incomplete lines are skipped; a missing ledger or
    /// a file-system error gives null.
    /// </summary>
    public int? RegistrantOf(ShareFolder top, string fileFullPath) {
        try {
            var ledger = Path.Combine(top.Path, RegistrantLedger);
            if (!System.IO.File.Exists(ledger)) return null;
            // Top "R\Folder" with file "R\Folder\sub\a.txt" gives "sub\a.txt", the same form
            // RecordRegistrant writes; the comparison below ignores case.
            var relative = Path.GetRelativePath(top.Path, Path.GetFullPath(fileFullPath));
            int? found = null;
            foreach (var line in System.IO.File.ReadLines(ledger)) {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try {
                    using var doc = JsonDocument.Parse(line);
                    // GetProperty throws KeyNotFoundException for a missing key and GetString or
                    // GetInt32 throw InvalidOperationException for the wrong value kind; the
                    // catches below absorb these so one bad line does not hide later ones.
                    if (string.Equals(doc.RootElement.GetProperty("path").GetString(), relative,
                        StringComparison.OrdinalIgnoreCase)) found = doc.RootElement.GetProperty("userId").GetInt32();
                } catch (JsonException) {
                } catch (KeyNotFoundException) {
                } catch (InvalidOperationException) { }
            }
            return found;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        } catch (ArgumentException) {
            return null;
        }
    }

    /// <summary>
    /// Errors are swallowed, so ImportFile still reports success even when no registrant line was
    /// written.
    /// </summary>
    private void RecordRegistrant(ShareFolder top, string fileFullPath, int userId) {
        try {
            var relative = Path.GetRelativePath(top.Path, Path.GetFullPath(fileFullPath));
            var ledger = Path.Combine(top.Path, RegistrantLedger);
            var line = JsonSerializer.Serialize(
                new { path = relative, userId, at = DateTime.UtcNow.ToString("o") }) + "\n";
            // UTF8Encoding(false) writes no byte-order mark, keeping each line plain JSON for
            // JsonDocument.Parse.
            System.IO.File.AppendAllText(ledger, line, new UTF8Encoding(false));
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        } catch (ArgumentException) { }
    }

    public SharedFolderService(
        string dataFolder,
        ProjectData project,
        Func<bool>? writesHeld = null,
        Func<ProjectData?>? reloadProject = null,
        Func<ShareActor, ShareActor?>? reloadActor = null) {
        // dataFolder and project are required; the three callbacks are optional.
        this.dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        this.project = project ?? throw new ArgumentNullException(nameof(project));
        // Without a hold callback, writes are never held.
        this.writesHeld = writesHeld ?? (static () => false);
        this.reloadProject = reloadProject;
        this.reloadActor = reloadActor;
    }

    /// <summary>
    /// Shown by Refresh for a stopped actor on writes, and by CanOpen.
    /// </summary>
    public const string StoppedText = "共通ログインで止められている利用者なので、共有フォルダは使えません。";
    public const string BlockedImportText = "この種類のファイルは、安全のため共有フォルダに入れられません。";
    /// <summary>
    /// CanOpen uses this when IsBlockedType matches the path.
    /// </summary>
    public const string BlockedOpenText = "この種類のファイルは、安全のため開けません。";
    /// <summary>
    /// CanOpen passes this to Refresh, so an unreadable reload during open shows it instead of the
    /// write wording.
    /// </summary>
    public const string OpenUnverifiedText = "参加の確かめができないので、今は開けません。少したってからもう一度お試しください。";

    /// <summary>
    /// 古い ProjectData / actor で、参加または止め判定を誤らないよう正本を取り直す。
    /// forWrite のとき、正本を読めない場合は明示 Fail を返す。
    /// unreadableText で、正本を読めない場合の案内を呼び出し側ごとに差し替えられる。
    /// </summary>
    private ShareResult? Refresh(ref ShareActor actor, bool forWrite, string? unreadableText = null) {
        if (reloadProject != null) {
            ProjectData? fresh;
            // A throwing reload is treated the same as one returning null.
            try { fresh = reloadProject(); } catch (Exception) { fresh = null; }
            // A reload carrying a different ProjectId counts as unreadable, so the service never
            // switches to another project.
            if (fresh != null && fresh.ProjectId == project.ProjectId) {
                project = fresh;
            } else if (forWrite) {
                return ShareResult.Fail(
                    unreadableText ?? "プロジェクトの正本を読めないので、入れたり変えたりしません。",
                    "少し待ってから、もう一度試してください。入力は残しています。");
            }
        }
        if (reloadActor != null) {
            ShareActor? fresh;
            try { fresh = reloadActor(actor); } catch (Exception) { fresh = null; }
            if (fresh != null && fresh.UserId == actor.UserId) {
                // actor is passed by ref, so the caller's variable now holds the reloaded actor.
                actor = fresh;
            } else if (forWrite) {
                return ShareResult.Fail(
                    unreadableText ?? "利用者の正本を読めないので、入れたり変えたりしません。",
                    "少し待ってから、もう一度試してください。入力は残しています。");
            }
        }
        // Stopped blocks only writes here; reads are still cut off because IsParticipant rejects
        // stopped actors.
        if (actor.Stopped && forWrite)
            return ShareResult.Fail(StoppedText, "会社の管理者にご相談ください。");
        // Null means go ahead, with project and actor as fresh as the callbacks could provide.
        return null;
    }

    /// <summary>
    /// Checks run as marker, refresh, stop, blocked type, participation, containment and existence,
    /// then a marked top folder; success returns the full path as the result's data. Directories
    /// pass as well as files.
    /// </summary>
    public ShareResult CanOpen(ShareActor actor, string path) {
        var bad = MarkerProblem();
        if (bad != null) return bad;
        // forWrite is true although nothing is written, so opening requires participant data
        // reloaded right now.
        var refreshed = Refresh(ref actor, true, OpenUnverifiedText);
        if (refreshed != null) return refreshed;
        if (actor.Stopped) return ShareResult.Fail(StoppedText, "会社の管理者にご相談ください。");
        if (IsBlockedType(path)) return ShareResult.Fail(BlockedOpenText, "必要なら会社の管理者にご相談ください。");
        if (!IsParticipant(project, actor)) return ShareResult.Fail(NotParticipantText, "参加メンバーに入れてもらってください。");
        // TryInside resolves the path and rejects reparse points along it before the existence
        // checks.
        if (!TryInside(path, out var full) || (!System.IO.File.Exists(full) && !Directory.Exists(full)))
            return ShareResult.Fail("その物は共有フォルダの中にありません。", "一覧を開き直してください。");
        // Items under Root whose top folder has no readable marker are refused.
        if (TopFolderOf(full) == null) return ShareResult.Fail("その物の持ち主が分かりません。", "一覧を開き直してください。");
        return ShareResult.Done("", full);
    }

    /// <summary>
    /// The extension is lowercased first, so "Setup.EXE" matches ".exe"; a null path becomes "",
    /// which has no extension and is not blocked.
    /// </summary>
    public static bool IsBlockedType(string path) =>
        BlockedExtensions.Contains(Path.GetExtension(path ?? "").ToLowerInvariant());

    /// <summary>今いるメンバーか＝メンバーに入っているか、作成者か（止められている人は入らない）。</summary>
    public static bool IsParticipant(ProjectData project, ShareActor actor) =>
        actor.UserId > 0 && !actor.Stopped && project.ProjectId != Guid.Empty &&
        ((project.Members ?? new List<ProjectMember>()).Any(m => m.CommonUserId == actor.UserId) ||
         project.BasicInfo?.CreatorUserId == actor.UserId);

    /// <summary>共有フォルダの親フォルダー</summary>
    public string Root => Path.Combine(ProjectFolder.PathFor(dataFolder, project), RootName);

    /// <summary>このプロジェクトの資料フォルダーの印を確かめる（ほかのプロジェクトの印・読めない印のときは拒否する）。</summary>
    private ShareResult? MarkerProblem() {
        try {
            var markerFile = Path.Combine(ProjectFolder.PathFor(dataFolder, project), ".project-id");
            // A broken marker, a marker for another project and the I/O or access errors below all
            // give the same failure; null means the marker belongs to this project.
            if (ProjectFolder.MarkerIsBroken(markerFile) || ProjectFolder.MarkerIsOther(markerFile, project.ProjectId))
                return ShareResult.Fail(
                    "このプロジェクトの資料フォルダの印が読めません。当社にご連絡ください（元の資料はそのままです・何も変えていません）。",
                    "当社にご連絡ください。");
        } catch (IOException) {
            return ShareResult.Fail(
                "このプロジェクトの資料フォルダの印が読めません。当社にご連絡ください（元の資料はそのままです・何も変えていません）。",
                "当社にご連絡ください。");
        } catch (UnauthorizedAccessException) {
            return ShareResult.Fail(
                "このプロジェクトの資料フォルダの印が読めません。当社にご連絡ください（元の資料はそのままです・何も変えていません）。",
                "当社にご連絡ください。");
        }
        return null;
    }

    /// <summary>
    /// いまの参加者のメンバーフォルダーのうち、無いものをつくる。
    /// 全部そろっているなら、正本を読めなくても止めない（何も書かないため）。
    /// フォルダーが足りないときは正本を取り直し、参加と止めを確かめてからつくる。
    /// </summary>
    public ShareResult EnsureMemberFolders(ShareActor actor) {
        var bad = MarkerProblem();
        if (bad != null) return bad;
        // When every folder already exists the refresh runs as a read, so an unreachable source
        // does not block; otherwise a failed reload stops before anything is created.
        var refreshed = Refresh(ref actor, !AllMemberFoldersExist());
        if (refreshed != null) return refreshed;
        if (!IsParticipant(project, actor))
            return ShareResult.Fail(NotParticipantText, "参加メンバーに入れてもらってください。");
        // The hold matters only when something would be created.
        if (writesHeld() && !AllMemberFoldersExist())
            return ShareResult.Fail(HeldText, "管理者が「完了」を押してから、開き直してください。");
        try {
            // CreateDirectory does nothing when Root already exists.
            Directory.CreateDirectory(Root);
            var members = (project.Members ?? new List<ProjectMember>())
                .Where(m => m.CommonUserId > 0)
                .Select(m => (userId: m.CommonUserId, name: m.DisplayName))
                .ToList();
            int? creator = project.BasicInfo?.CreatorUserId;
            // The creator is added only with a positive id not already in Members; the name is
            // project.Creator trimmed, or a fixed fallback when that is blank.
            if (creator is int cr && cr > 0 && members.All(p => p.userId != cr))
                members.Add((cr, (project.Creator ?? "").Trim().Length > 0 ? project.Creator!.Trim() : "作成者"));
            var existing = ReadTopFolders();
            // DistinctBy keeps the first entry per user, so duplicate member rows make one folder
            // with the first row's name.
            foreach (var (id, name) in members.DistinctBy(p => p.userId)) {
                // Matching is by the id in the marker, not by folder name, so a renamed folder
                // still counts and no second folder is made.
                if (existing.Any(f => f.OwnerUserId == id)) continue;
                // Checked again per folder so a hold set during the loop stops further creation;
                // folders already made stay.
                if (writesHeld()) return ShareResult.Fail(HeldText, "管理者が「完了」を押してから、開き直してください。");
                // Two members whose names both become "X" get "X" and "X_2"; an empty or
                // all-invalid name becomes the fallback.
                var folder = UniqueFolder(Root, SafeName(name, "メンバー"));
                Directory.CreateDirectory(folder);
                // Invariant culture keeps the id as plain digits for ReadInt.
                System.IO.File.WriteAllText(Path.Combine(folder, OwnerMarker),
                    id.ToString(CultureInfo.InvariantCulture), new UTF8Encoding(false));
                System.IO.File.WriteAllText(Path.Combine(folder, NameMarker), name, new UTF8Encoding(false));
            }
            return ShareResult.Done("", null);
        } catch (IOException ex) {
            // Only the exception's type name goes into the message.
            return ShareResult.Fail($"共有フォルダを用意できませんでした（{ex.GetType().Name}）。",
                "会社のデータの保存領域（共有フォルダー）につながるか確かめてください。");
        } catch (UnauthorizedAccessException ex) {
            return ShareResult.Fail($"共有フォルダを用意できませんでした（{ex.GetType().Name}）。",
                "会社のデータの保存領域（共有フォルダー）につながるか確かめてください。");
        }
    }

    /// <summary>いまの参加者＝メンバー＋作成者 のフォルダーがそろっているか（足りなければ EnsureMemberFolders がつくる）。</summary>
    private bool AllMemberFoldersExist() {
        // With no Root, nothing exists yet, so EnsureMemberFolders treats the call as a write.
        if (!Directory.Exists(Root)) return false;
        var existing = ReadTopFolders();
        var ids = (project.Members ?? new List<ProjectMember>())
            .Where(m => m.CommonUserId > 0)
            .Select(m => m.CommonUserId)
            .ToList();
        // Builds the same id set as EnsureMemberFolders: members with positive ids plus a positive
        // creator id.
        if (project.BasicInfo?.CreatorUserId is int cr && cr > 0) ids.Add(cr);
        // With no participants the set is empty and All returns true.
        return ids.Distinct().All(id => existing.Any(f => f.OwnerUserId == id));
    }

    /// <summary>
    /// Runs after the copy to the temporary name and before the move, because the copy can take
    /// long. It rechecks marker, reloaded data, participation, hold, that folder still sits under a
    /// marked top folder, and for imports that dest is still free. Any non-null result makes the
    /// caller discard the temporary copy.
    /// </summary>
    private ShareResult? RecheckBeforeCommit(ShareActor actor, string folder, string dest, bool mustNotExist) {
        var bad = MarkerProblem();
        if (bad != null) return bad;
        // actor is a by-value parameter here, so the reload stays local to this check.
        var refreshed = Refresh(ref actor, true);
        if (refreshed != null) return refreshed;
        if (!IsParticipant(project, actor))
            return ShareResult.Fail("入れている間に、参加メンバーでなくなりました。", "参加メンバーに入れてもらってください。元のファイルは変えていません。");
        if (writesHeld())
            return ShareResult.Fail("入れている間に、アップデートで止められました。", "管理者が「完了」を押してから、もう一度入れてください。元のファイルは変えていません。");
        if (!Directory.Exists(folder) || TopFolderOf(folder) == null)
            return ShareResult.Fail("入れている間に、入れる先のフォルダーが無くなりました。", "一覧を開き直して、フォルダーを選び直してください。");
        if (mustNotExist && (System.IO.File.Exists(dest) || Directory.Exists(dest)))
            return ShareResult.Fail($"「{Path.GetFileName(dest)}」は、入れている間に同じ名前のファイルが先に入りました。", "名前を変えてから入れるか、持ち主に相談してください。");
        return null;
    }

    /// <summary>持ち物一覧。自分のフォルダーを先に、名前順に並べる＝読み取りだけ・I/O エラーは静かに見送る。</summary>
    public IReadOnlyList<ShareFolder> ListFolders(ShareActor actor) {
        // Read-only; a marker problem yields an empty list instead of a failure.
        if (MarkerProblem() != null) return Array.Empty<ShareFolder>();
        // The refresh result is discarded because a read never fails on an unreadable reload.
        _ = Refresh(ref actor, false);
        if (!IsParticipant(project, actor)) return Array.Empty<ShareFolder>();
        // Own folder first, then member folders before admin-created ones, then Name ordinal; own
        // "B", members "A" and "C", admin "Z" list as B, A, C, Z.
        return ReadTopFolders()
            .Select(f => f with { IsOwn = f.OwnerUserId == actor.UserId })
            .OrderByDescending(f => f.IsOwn)
            .ThenBy(f => f.AdminCreated)
            .ThenBy(f => f.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Scans Root's direct subfolders in ordinal order, skipping the trash folder and folders with
    /// neither marker; IsOwn stays false until ListFolders sets it.
    /// </summary>
    private List<ShareFolder> ReadTopFolders() {
        var list = new List<ShareFolder>();
        if (!Directory.Exists(Root)) return list;
        foreach (var dir in SafeDirectories(Root)) {
            if (string.Equals(Path.GetFileName(dir), TrashName, StringComparison.Ordinal)) continue;
            var idFile = Path.Combine(dir, OwnerMarker);
            var ownerId = ReadInt(idFile);
            var adminId = ReadText(Path.Combine(dir, AdminMarker));
            if (ownerId == null && adminId == null) continue;
            var name = ReadText(Path.Combine(dir, NameMarker)) ?? Path.GetFileName(dir);
            list.Add(new ShareFolder(dir, name, ownerId, adminId, false));
        }
        return list;
    }

    /// <summary>
    /// Lists only direct children of folder: subfolders first (size 0, marked as folders), then
    /// files, each group by Name ordinal. Root itself is rejected by TryInside, so only folders
    /// below it list.
    /// </summary>
    public IReadOnlyList<ShareFile> ListFiles(ShareActor actor, string folder) {
        if (MarkerProblem() != null) return Array.Empty<ShareFile>();
        _ = Refresh(ref actor, false);
        if (!IsParticipant(project, actor) || !TryInside(folder, out var full) || !Directory.Exists(full))
            return Array.Empty<ShareFile>();
        var list = new List<ShareFile>();
        foreach (var dir in SafeDirectories(full)) {
            if (string.Equals(Path.GetFileName(dir), TrashName, StringComparison.Ordinal)) continue;
            list.Add(new ShareFile(dir, Path.GetFileName(dir), 0, Directory.GetLastWriteTime(dir), true));
        }
        foreach (var file in SafeFiles(full)) {
            var name = Path.GetFileName(file);
            // Dot-names (markers and the ledger) and temporary copies are hidden.
            if (name.StartsWith('.') || name.EndsWith(PartialSuffix, StringComparison.Ordinal)) continue;
            // A file that vanishes or cannot be read between listing and reading its length is
            // skipped.
            try {
                var info = new FileInfo(file);
                list.Add(new ShareFile(file, name, info.Length, info.LastWriteTime, false));
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return list.OrderByDescending(x => x.IsFolder).ThenBy(x => x.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>入れない・開かない種類の拡張子。</summary>
    public static readonly string[] BlockedExtensions = [
        ".exe", ".com", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse",
        ".wsf", ".wsh", ".msi", ".msp", ".scr", ".lnk", ".url", ".hta", ".cpl", ".jar", ".reg"
    ];

    /// <summary>
    /// 持ち物へ1つ取り込む（一時の名前にコピー→確かめ直し→入れ替え＝途中で駄目なら一時の物を消す）。
    /// 同じ名前の物があれば上書きしない。管理者が作ったフォルダーなら、入れた人を控える。
    /// </summary>
    public ShareResult ImportFile(ShareActor actor, string targetFolder, string sourcePath) {
        var bad = MarkerProblem();
        if (bad != null) return bad;
        var refreshed = Refresh(ref actor, true);
        if (refreshed != null) return refreshed;
        if (!IsParticipant(project, actor))
            return ShareResult.Fail(NotParticipantText, "参加メンバーに入れてもらってください。");
        if (writesHeld())
            return ShareResult.Fail(HeldText, "管理者が「完了」を押してから、もう一度入れてください。");
        // TryInside gives the resolved folder used for every later step.
        if (!TryInside(targetFolder, out var folder) || !Directory.Exists(folder))
            return ShareResult.Fail("入れる先が共有フォルダの中ではありません。", "一覧からフォルダーを選び直してください。");
        // Only a marked top folder is required; the owner of that folder is not compared with the
        // actor here.
        if (TopFolderOf(folder) == null)
            return ShareResult.Fail("入れる先の持ち主が分かりません。", "メンバーのフォルダーを選んでください。");
        // Only the file name of sourcePath is used for dest; a leading dot is refused, so an
        // import cannot land as a marker or ledger file.
        var fileName = Path.GetFileName(sourcePath ?? "");
        if (fileName.Length == 0 || fileName.StartsWith('.') || !System.IO.File.Exists(sourcePath))
            return ShareResult.Fail("入れるファイルが見つかりません。", "もう一度、ファイルを選んでください。");
        if (IsBlockedType(fileName))
            return ShareResult.Fail($"「{fileName}」：この種類のファイルは、安全のため共有フォルダに入れられません。", "文書や画像などの形にしてから入れてください。");
        var dest = Path.Combine(folder, fileName);
        // Early check for a clear message; the name is checked again in RecheckBeforeCommit and by
        // the non-overwriting move.
        if (System.IO.File.Exists(dest) || Directory.Exists(dest))
            return ShareResult.Fail($"「{fileName}」は同じ名前のファイルがもうあるので、上書きしません。", "名前を変えてから入れるか、持ち主に相談してください。");
        // Dest "R\F\a.pdf" gives "R\F\a.pdf." plus 32 hex digits plus PartialSuffix, beside the
        // final file.
        var partial = PartialName(dest);
        try {
            // The source is only read; the copy goes to the temporary name.
            System.IO.File.Copy(sourcePath, partial, overwrite: false);
            var committed = RecheckBeforeCommit(actor, folder, dest, mustNotExist: true);
            if (committed != null) {
                TryRemovePartial(partial);
                return committed;
            }
            try {
                // With overwrite false, Move throws IOException if dest appeared after the
                // recheck; that case gets the name-taken message.
                System.IO.File.Move(partial, dest, overwrite: false);
            }
            catch (IOException) {
                TryRemovePartial(partial);
                return ShareResult.Fail($"「{fileName}」は、入れている間に同じ名前のファイルが先に入りました。", "名前を変えてから入れるか、持ち主に相談してください。");
            }
            // Only admin-created top folders record a registrant; member folders rely on the owner
            // marker.
            var top = TopFolderOf(folder);
            if (top != null && top.AdminCreated)
                RecordRegistrant(top, dest, actor.UserId);
            return ShareResult.Done($"「{fileName}」を入れました。", dest);
        } catch (IOException ex) {
            TryRemovePartial(partial);
            return ShareResult.Fail($"「{fileName}」を入れられませんでした（{ex.GetType().Name}）。", "つながりと空きを確かめて、もう一度入れてください。元のファイルは変えていません。");
        } catch (UnauthorizedAccessException ex) {
            TryRemovePartial(partial);
            return ShareResult.Fail($"「{fileName}」を入れられませんでした（{ex.GetType().Name}）。", "つながりと空きを確かめて、もう一度入れてください。元のファイルは変えていません。");
        }
    }

    /// <summary>
    /// 自分のメンバーフォルダーの下に、下位フォルダーを作る。
    /// parentFolder は自分のメンバーフォルダーそのもの、または自分のフォルダーの下。
    /// 安全な名前のみ・同名は拒否する。止めている間は作らない（HeldText）。例外で落とさず ShareResult にする。
    /// </summary>
    public ShareResult CreateSubFolder(ShareActor actor, string parentFolder, string name) {
        var bad = MarkerProblem();
        if (bad != null) return bad;
        var refreshed = Refresh(ref actor, true);
        if (refreshed != null) return refreshed;
        if (!IsParticipant(project, actor))
            return ShareResult.Fail(NotParticipantText, "参加メンバーに入れてもらってください。");
        if (writesHeld())
            return ShareResult.Fail(HeldText, "管理者が「完了」を押してから、もう一度作ってください。");
        if (!TryInside(parentFolder, out var folder) || !Directory.Exists(folder))
            return ShareResult.Fail("作る先が共有フォルダの中ではありません。", "一覧からフォルダーを選び直してください。");
        // Unlike ImportFile, the top folder must belong to the actor; a folder without the actor's
        // id in its owner marker, including one with no owner marker, is refused.
        var owner = TopFolderOf(folder);
        if (owner == null)
            return ShareResult.Fail("作る先の持ち主が分かりません。", "自分のフォルダーを選んでください。");
        if (owner.OwnerUserId != actor.UserId)
            return ShareResult.Fail("他の人のフォルダーの下にはフォルダーを作れません。", "自分のフォルダーの下に作ってください。");
        // IsSafeName trims internally, and the trimmed name is used for dest.
        if (!IsSafeName(name))
            return ShareResult.Fail("フォルダーの名前に使えない文字があります。", "記号（\\ / : * ? \" < > |）と先頭の . を外してください。");
        var dest = Path.Combine(folder, name.Trim());
        if (Directory.Exists(dest) || System.IO.File.Exists(dest))
            return ShareResult.Fail($"「{name.Trim()}」はもうあります。", "別の名前にしてください。");
        try {
            // CreateDirectory does not fail if the folder appeared after the existence check.
            Directory.CreateDirectory(dest);
            return ShareResult.Done($"フォルダー「{name.Trim()}」を作りました。", dest);
        } catch (IOException ex) {
            return ShareResult.Fail($"フォルダーを作れませんでした（{ex.GetType().Name}）。", "つながりを確かめて、もう一度作ってください。");
        } catch (UnauthorizedAccessException ex) {
            return ShareResult.Fail($"フォルダーを作れませんでした（{ex.GetType().Name}）。", "つながりを確かめて、もう一度作ってください。");
        }
    }

    /// <summary>
    /// メンバーフォルダーと同じ段に、名前の付いた共有フォルダーを作る。作れるのはユーザ管理者だけ。
    /// </summary>
    public ShareResult CreateTopFolder(ShareActor actor, string name) {
        var bad = MarkerProblem();
        if (bad != null) return bad;
        var refreshed = Refresh(ref actor, true);
        if (refreshed != null) return refreshed;
        if (!IsParticipant(project, actor))
            return ShareResult.Fail(NotParticipantText, "参加メンバーに入れてもらってください。");
        // Participation is checked first, so an admin who is not a participant gets the
        // participant message.
        if (!actor.IsAdmin)
            return ShareResult.Fail("メンバーのフォルダーと同じ段にフォルダーを作れるのは、ユーザ管理者だけです。",
                "自分のフォルダーの下に作るか、管理者に頼んでください。");
        if (writesHeld())
            return ShareResult.Fail(HeldText, "管理者が「完了」を押してから、もう一度作ってください。");
        if (!IsSafeName(name))
            return ShareResult.Fail("フォルダーの名前に使えない文字があります。", "記号（\\ / : * ? \" < > |）と先頭の . を外してください。");
        try {
            // Root may not exist yet when no member folder has been made.
            Directory.CreateDirectory(Root);
            var folder = Path.Combine(Root, name.Trim());
            if (Directory.Exists(folder) || System.IO.File.Exists(folder))
                return ShareResult.Fail($"「{name.Trim()}」はもうあります。", "別の名前にしてください。");
            Directory.CreateDirectory(folder);
            // Holds a new GUID, the creator's id and a local timestamp; TopFolderOf only needs
            // this file to be readable.
            var marker = new {
                adminId = Guid.NewGuid().ToString("D"),
                createdUserId = actor.UserId,
                createdAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // UnsafeRelaxedJsonEscaping leaves non-ASCII characters unescaped in the marker.
            System.IO.File.WriteAllText(Path.Combine(folder, AdminMarker), JsonSerializer.Serialize(marker,
                new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
            System.IO.File.WriteAllText(Path.Combine(folder, NameMarker), name.Trim(), new UTF8Encoding(false));
            return ShareResult.Done($"フォルダー「{name.Trim()}」を作りました。", folder);
        } catch (IOException ex) {
            return ShareResult.Fail($"フォルダーを作れませんでした（{ex.GetType().Name}）。", "つながりを確かめて、もう一度作ってください。");
        } catch (UnauthorizedAccessException ex) {
            return ShareResult.Fail($"フォルダーを作れませんでした（{ex.GetType().Name}）。", "つながりを確かめて、もう一度作ってください。");
        }
    }

    /// <summary>
    /// 同じ名前のファイルを、いまある場所に、新しい物で置き換える。
    /// 一時の名前にコピーしてから確かめ直し、入れ替える。
    /// 自分のフォルダーのファイル、または管理者が作ったフォルダーで入れた人かユーザ管理者のときだけ。
    /// </summary>
    public ShareResult OverwriteFile(ShareActor actor, string targetPath, string sourcePath) {
        var bad = MarkerProblem();
        if (bad != null) return bad;
        // RefuseUnlessOwnFile refreshes, checks participation, hold, containment, dot-names and
        // ownership, and returns the resolved full path in target.
        var ok = RefuseUnlessOwnFile(actor, targetPath, out var target, "上書き");
        if (ok != null) return ok;
        if (!System.IO.File.Exists(sourcePath))
            return ShareResult.Fail("上書きに使うファイルが見つかりません。", "もう一度、ファイルを選んでください。");
        var partial = PartialName(target);
        try {
            System.IO.File.Copy(sourcePath, partial, overwrite: false);
            // target's directory may be a subfolder; RecheckBeforeCommit accepts it because
            // TopFolderOf walks up to the top folder.
            var committed = RecheckBeforeCommit(actor, Path.GetDirectoryName(target)!, target, mustNotExist: false);
            if (committed != null) {
                TryRemovePartial(partial);
                return committed;
            }
            var top = TopFolderOf(target);
            // Ownership is checked again after the copy, through CanChange for member and admin
            // folders alike, since the ledger or marker may have changed meanwhile.
            if (top == null || !CanChange(actor, top, target)) {
                TryRemovePartial(partial);
                return ShareResult.Fail("上書きしている間に、持ち主が変わりました。", "一覧を開き直してください。元のファイルは変えていません。");
            }
            // overwrite true replaces target with the new copy under the same name and place.
            System.IO.File.Move(partial, target, overwrite: true);
            return ShareResult.Done($"「{Path.GetFileName(target)}」を上書きしました。", target);
        } catch (IOException ex) {
            TryRemovePartial(partial);
            return ShareResult.Fail($"上書きできませんでした（{ex.GetType().Name}）。", "ファイルを閉じて、もう一度試してください。元のファイルは変えていません。");
        } catch (UnauthorizedAccessException ex) {
            TryRemovePartial(partial);
            return ShareResult.Fail($"上書きできませんでした（{ex.GetType().Name}）。", "ファイルを閉じて、もう一度試してください。元のファイルは変えていません。");
        }
    }

    /// <summary>
    /// 共有フォルダのファイルを消したいときは、本当に消すのではなく、確認して一時保存へ移す。
    /// メンバーフォルダーの中では、その持ち主だけ。管理者が作ったフォルダーの中は、入れた人かユーザ管理者だけ消せる。
    /// </summary>
    public ShareResult DeleteFile(ShareActor actor, string targetPath) {
        var bad = MarkerProblem();
        if (bad != null) return bad;
        // RefuseUnlessOwnFile takes actor by value, so the actor it reloads is not passed back
        // here.
        var ok = RefuseUnlessOwnFile(actor, targetPath, out var target, "削除");
        if (ok != null) return ok;
        // 消す前に、取り直した正本で参加と止めをもう一度確かめる。
        var refreshed = Refresh(ref actor, true);
        if (refreshed != null) return refreshed;
        if (!IsParticipant(project, actor))
            return ShareResult.Fail(NotParticipantText, "参加メンバーに入れてもらってください。");
        if (writesHeld())
            return ShareResult.Fail(HeldText, "管理者が「完了」を押してから、もう一度試してください。");
        // The path is resolved again so the following checks see the current file.
        if (!TryInside(target, out var fileFull) || !System.IO.File.Exists(fileFull))
            return ShareResult.Fail("削除の前にファイルまたは権限が変わりました。", "一覧を開き直してください。元のファイルは変えていません。");
        var folder = TopFolderOf(fileFull);
        if (folder == null || !CanChange(actor, folder, fileFull))
            return ShareResult.Fail("削除の前にファイルまたは権限が変わりました。", "一覧を開き直してください。元のファイルは変えていません。");
        // The project marker is read again right before the move.
        var bad2 = MarkerProblem();
        if (bad2 != null) return bad2;
        // User 5 deleting a file that user 9 registered in an admin folder records owner "9"; in a
        // member folder the owner id is used, with a fixed fallback when unknown.
        var owner = folder.AdminCreated ? (RegistrantOf(folder, fileFull)?.ToString(CultureInfo.InvariantCulture) ?? "不明") : (folder.OwnerUserId?.ToString(CultureInfo.InvariantCulture) ?? "不明");
        // The actor's id goes in as previousOwner; the result's Ok, Message and Entry are all this
        // method uses.
        var move = ProjectTrash.TryMove(
            dataFolder, project, fileFull, "共有", Guid.Empty,
            owner: owner,
            previousOwner: actor.UserId.ToString(CultureInfo.InvariantCulture), DateTime.Now,
            temporary: false, root: RootName);
        if (!move.Ok)
            return ShareResult.Fail(move.Message, "元のファイルを確かめて、もう一度試してください。");
        // When Entry is present, the returned path is its stored relative path under
        // ProjectTrash.Root.
        return ShareResult.Done(move.Message,
            move.Entry == null ? null : Path.Combine(ProjectTrash.Root(dataFolder, project), move.Entry.StoredRelativePath));
    }

    /// <summary>
    /// 名前の付いたフォルダーを消したいときは、確認して一時保存へ移す。
    /// 自分の下のフォルダーは本人、管理者が作ったフォルダーはユーザ管理者だけ。メンバー本人の最上位フォルダーは消せない。
    /// </summary>
    public ShareResult DeleteFolder(ShareActor actor, string folderPath) {
        var bad = MarkerProblem();
        if (bad != null) return bad;
        var refreshed = Refresh(ref actor, true);
        if (refreshed != null) return refreshed;
        if (!IsParticipant(project, actor))
            return ShareResult.Fail(NotParticipantText, "参加メンバーに入れてもらってください。");
        if (writesHeld())
            return ShareResult.Fail(HeldText, "管理者が「完了」を押してから、もう一度試してください。");
        if (!TryInside(folderPath, out var folder) || !Directory.Exists(folder))
            return ShareResult.Fail("そのフォルダーは共有フォルダの中にありません。", "一覧から選び直してください。");
        var owner = TopFolderOf(folder);
        if (owner == null)
            return ShareResult.Fail("フォルダーの持ち主が分かりません。", "一覧から選び直してください。");
        // The path is compared case-insensitively with the top folder; a member's top folder is
        // refused, while an admin-created top folder may go.
        if (string.Equals(folder, owner.Path, StringComparison.OrdinalIgnoreCase) && !owner.AdminCreated)
            return ShareResult.Fail("メンバー本人の最上位フォルダーは消せません。", "その下のフォルダーを選んでください。");
        // An admin-created folder needs an admin; anything else needs the owner of its top folder.
        if (owner.AdminCreated ? !actor.IsAdmin : owner.OwnerUserId != actor.UserId)
            return ShareResult.Fail("このフォルダーを消す権限がありません。", "自分の下位フォルダーか、管理者が作ったフォルダーを選んでください。");
        // A second round just before the move: reload, find the top folder again and repeat
        // participation, hold, existence and permission checks.
        var refreshed2 = Refresh(ref actor, true);
        if (refreshed2 != null) return refreshed2;
        var owner2 = TopFolderOf(folder);
        if (!IsParticipant(project, actor) || writesHeld() || !Directory.Exists(folder) || owner2 == null || (owner2.AdminCreated ? !actor.IsAdmin : owner2.OwnerUserId != actor.UserId))
            return ShareResult.Fail("削除の前に参加・権限・フォルダーの状態が変わりました。", "一覧を開き直してください。元のフォルダーは変えていません。");
        var bad2 = MarkerProblem();
        if (bad2 != null) return bad2;
        // The owner recorded is the owner id, or a fixed fallback text for admin-created folders
        // that have no owner marker.
        var move = ProjectTrash.TryMoveDirectory(
            dataFolder, project, folder, "共有", owner2.OwnerUserId?.ToString(CultureInfo.InvariantCulture) ?? "管理者", actor.UserId.ToString(CultureInfo.InvariantCulture), DateTime.Now,
            temporary: false, root: RootName);
        if (!move.Ok)
            return ShareResult.Fail(move.Message, "元のフォルダーを確かめて、もう一度試してください。");
        return ShareResult.Done(move.Message, null);
    }

    private ShareResult? RefuseUnlessOwnFile(ShareActor actor, string targetPath, out string target, string what) {
        // out parameters must be assigned before any return.
        target = "";
        var refreshed = Refresh(ref actor, true);
        if (refreshed != null) return refreshed;
        if (!IsParticipant(project, actor))
            return ShareResult.Fail(NotParticipantText, "参加メンバーに入れてもらってください。");
        if (writesHeld())
            return ShareResult.Fail(HeldText, "管理者が「完了」を押してから、もう一度試してください。");
        if (!TryInside(targetPath, out target) || !System.IO.File.Exists(target))
            return ShareResult.Fail("そのファイルは共有フォルダの中にありません。", "一覧から選び直してください。");
        // Dot-files such as markers and the ledger cannot be changed or deleted.
        if (Path.GetFileName(target).StartsWith('.')) {
            return ShareResult.Fail("そのファイルは変えられません。", "一覧から選び直してください。");
        }
        var folder = TopFolderOf(target);
        if (folder == null)
            return ShareResult.Fail("そのファイルの持ち主が分かりません。", "持ち主に相談してください。");
        // Admin-created folders go through CanChange; member folders need the owner id to equal
        // the actor's; what is used only in the message.
        if (folder.AdminCreated) {
            if (!CanChange(actor, folder, target))
                return ShareResult.Fail(AdminFolderRefuseText, "入れた人かユーザ管理者に相談してください。");
            return null;
        }
        if (folder.OwnerUserId != actor.UserId)
            return ShareResult.Fail($"他の人のフォルダーのファイルは{what}できません。",
                "自分のフォルダーのファイルだけ変えられます。必要なら持ち主に相談してください。");
        return null;
    }

    /// <summary>共有フォルダの中か（path が Root の下にあり、途中にリパースポイントが無い）＝true と full を返す。</summary>
    public bool TryInside(string? path, out string full) {
        full = "";
        try {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Both ends get one separator, so with root "R\共有フォルダ\" a sibling "R\共有フォルダX\a" fails
            // the prefix test and Root itself fails the length test.
            var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase) || p.Length <= root.Length) return false;
            var current = root.TrimEnd(Path.DirectorySeparatorChar);
            // Walks each segment from Root downward; an existing segment that is a reparse point
            // (symbolic link or junction) rejects the whole path.
            foreach (var seg in Path.GetFullPath(path).Substring(root.Length)
                .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)) {
                current = Path.Combine(current, seg);
                // Segments that do not exist yet, such as a folder about to be created, pass.
                if ((Directory.Exists(current) || System.IO.File.Exists(current))
                    && System.IO.File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) return false;
            }
            full = Path.GetFullPath(path);
            return true;
        } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    /// <summary>Root のすぐ下の持ち物フォルダーを辿る。path はその持ち物の中でも可。</summary>
    public ShareFolder? TopFolderOf(string fullPath) {
        // Walks up from fullPath until the parent is Root: "Root\A\sub\f.txt" steps to sub, then
        // A, whose markers are read.
        var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar);
        var dir = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar);
        while (dir != null) {
            var parent = Path.GetDirectoryName(dir);
            // A path outside Root climbs to the volume root, where the parent is null.
            if (parent == null) return null;
            if (string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)) {
                var id = ReadInt(Path.Combine(dir, OwnerMarker));
                var adminId = ReadText(Path.Combine(dir, AdminMarker));
                // A top folder with neither marker readable has no owner, so the caller refuses
                // it.
                if (id == null && adminId == null) return null;
                return new ShareFolder(dir, ReadText(Path.Combine(dir, NameMarker)) ?? Path.GetFileName(dir), id, adminId, false);
            }
            dir = parent;
        }
        return null;
    }

    /// <summary>フォルダー名として安全か（空でない・80文字まで・先頭 . でない・一時保存の名前でない・不正文字や .. を含まない）。</summary>
    public static bool IsSafeName(string name) {
        // "  Plans  " passes after trimming; 81 characters, ".hidden", "a..b", the trash name or
        // any invalid file-name character fail.
        var t = (name ?? "").Trim();
        if (t.Length == 0 || t.Length > 80) return false;
        if (t.StartsWith('.') || t == TrashName) return false;
        if (t.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        if (t.Contains("..", StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>表示名から、安全なフォルダー名を作る。</summary>
    private static string SafeName(string name, string fallback) {
        // Invalid characters become '_' and leading or trailing dots and spaces go: "a:b" gives
        // "a_b", "..." gives "" and then fallback; anything over 40 characters is cut to 40.
        var t = string.Concat(
            (name ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)
        ).Trim('.', ' ');
        if (t.Length == 0) t = fallback;
        return t.Length <= 40 ? t : t.Substring(0, 40);
    }

    private static string UniqueFolder(string parent, string name) {
        var candidate = name;
        // Files count as taken too; suffixes start at 2 and rise until a free name is found.
        for (var i = 2; Directory.Exists(Path.Combine(parent, candidate)) || System.IO.File.Exists(Path.Combine(parent, candidate)); i++)
            candidate = $"{name}_{i}";
        return Path.Combine(parent, candidate);
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding spaces and a sign, so "-3" parses; a missing file
    /// gives null.
    /// </summary>
    private static int? ReadInt(string path) =>
        int.TryParse(ReadText(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static string? ReadText(string path) {
        try {
            // The text is trimmed, so an empty file gives "" rather than null.
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path, Encoding.UTF8).Trim() : null;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }

    private static IEnumerable<string> SafeDirectories(string folder) {
        // ToList inside try keeps any enumeration error inside these catches; ordinal order makes
        // listings repeatable.
        try { return Directory.GetDirectories(folder).OrderBy(x => x, StringComparer.Ordinal).ToList(); }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    private static IEnumerable<string> SafeFiles(string folder) {
        // Same pattern as SafeDirectories for files.
        try { return Directory.GetFiles(folder).OrderBy(x => x, StringComparer.Ordinal).ToList(); }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// "N" formats the GUID as 32 hex digits without hyphens, so concurrent imports of one name get
    /// distinct temporary files.
    /// </summary>
    private static string PartialName(string dest) => $"{dest}.{Guid.NewGuid():N}{PartialSuffix}";

    private static void TryRemovePartial(string partial) {
        // A failed delete leaves the temporary file, which ListFiles still hides by its suffix.
        try { if (System.IO.File.Exists(partial)) System.IO.File.Delete(partial); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
