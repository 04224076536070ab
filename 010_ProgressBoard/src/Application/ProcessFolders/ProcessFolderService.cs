/*
 * Manages a per-project area of files inside the project's material folder. It creates that root
 * with a project-ID marker and lists the files in each area. Files are imported through a hidden
 * partial copy that is then renamed into place, and each import is recorded with its importer in a
 * JSON-lines ledger kept in the area folder. Overwrite and delete are limited to the recorded
 * importer or an admin. Every write path first goes through Refresh, which may replace the shared
 * project field and the caller's actor; Refuse bundles that with the path and permission checks.
 * Deletion is handed to ProjectTrash, and all outcomes come back as Result records.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ProgressBoard.Application.Share;

namespace ProgressBoard.Application.ProcessFolders;

/// <summary>
/// プロジェクトの工程フォルダ。「入れた人」を台帳に記録し、工程フォルダの上書き・削除を
/// その人とユーザ管理者だけに限る。フォルダの場所は <see cref="ProjectFolder"/> の資料フォルダから組む。
/// </summary>
public sealed class ProcessFolderService
{
    /// <summary>
    /// Name of the subfolder under the project's material folder; DeleteFile also passes it as the
    /// relative-path prefix inside the trash.
    /// </summary>
    public const string RootName = "工程フォルダ";
    public const string ProjectAreaName = "プロジェクト全体";   // プロジェクト全体の入れ物(工程フォルダを用意する時に作る)
    public const string TaskAreaFolder = "タスク";
    /// <summary>
    /// Holds the project GUID in "D" form; the leading period keeps it out of ListFiles and out of
    /// reach of Refuse.
    /// </summary>
    public const string ProjectIdMarker = ".process-project-id"; // 工程フォルダの印(ピリオド始まり＝一覧に出さない)
    private const string TaskIdMarker = ".task-id";
    /// <summary>
    /// One JSON object per line, only ever appended; when a name appears several times,
    /// RegistrantOf takes the last line.
    /// </summary>
    private const string RegistrantLedger = ".registrants.jsonl"; // 入れた人の台帳(一覧には出さない): ファイル名・利用者ID・記録日時
    /// <summary>
    /// Partial copies are named as a GUID in "N" form plus this suffix, and the suffix check in
    /// ListFilesUnchecked hides them.
    /// </summary>
    private const string PartialSuffix = ".入れている途中";       // 入れかけの控えの印(一覧には出さない)

    public const string NotParticipantText = "このプロジェクトの参加メンバーではないので、工程フォルダは使えません。";
    public const string HeldText = "アップデートで止めている間は、工程フォルダに入れたり変えたりできません。";
    public const string RefuseText = "工程フォルダのファイルを上書き・削除できるのは、そのファイルを入れた人とユーザ管理者だけです。";
    public const string OtherProjectText = "この工程フォルダは別のプロジェクトの物です。管理者に相談してください（中身は変えていません）。";
    public const string UnreadableText = "プロジェクトか利用者の正本を読めないので、入れたり変えたりしません。";
    public const string StoppedText = "この利用者は止められているので、工程フォルダに入れたり変えたりできません。";
    public const string OtherCompanyText = "別の会社の利用者になっているので、この工程フォルダは見られません。";
    public const string LedgerFailedText = "入れた人を記録できなかったので、入れたファイルを取り消しました。";

    private readonly string dataFolder;
    // 出し入れのたびに読み直した正本に差し替える
    private ProjectData project;
    /// <summary>
    /// Defaults to "never held". Refresh consults it only when forWrite is true, so reads and
    /// EnsureArea are not blocked by it.
    /// </summary>
    private readonly Func<bool> writesHeld;
    // 出し入れの直前に、その時点の正本と利用者を読み直す。読めない時は止める
    private readonly Func<ProjectData?>? reloadProject;
    /// <summary>
    /// Receives the current actor and must return an actor with the same UserId; otherwise the
    /// operation is refused.
    /// </summary>
    private readonly Func<ShareActor, ShareActor>? reloadActor;

    public ProcessFolderService(string dataFolder, ProjectData project, Func<bool>? writesHeld = null,
        Func<ProjectData?>? reloadProject = null, Func<ShareActor, ShareActor>? reloadActor = null)
    { this.dataFolder = dataFolder; this.project = project; this.writesHeld = writesHeld ?? (static () => false); this.reloadProject = reloadProject; this.reloadActor = reloadActor; }

    /// <summary>出し入れの手前で呼ぶ: 正本と利用者を読み直し、止めるべきならその理由を返す。読めない時は通さない。</summary>
    private Result? Refresh(ref ShareActor actor, bool forWrite = true)
    {
        // Checks run in a fixed order: project reload, actor reload, company match, stopped flag,
        // participation, write hold. The first failure wins and later checks are skipped.
        if (reloadProject is not null)
        {
            ProjectData? re;
            try { re = reloadProject(); }
            catch (Exception) { re = null; }
            // A null result, a thrown exception and a project with another ID all get the same
            // unreadable message. The project field keeps its previous value in each of those
            // cases.
            if (re is null || re.ProjectId != project.ProjectId)
            {
                return Result.Fail(UnreadableText, "少し待ってから、もう一度試してください。");
            }
            // The field is replaced, so Root, CanChange and DeleteFile use the freshly read
            // project from here on.
            project = re;
        }
        if (reloadActor is not null)
        {
            ShareActor? re;
            try { re = reloadActor(actor); }
            catch (Exception) { re = null; }
            // Same rule as for the project: a failed reload or a different UserId refuses, and the
            // caller's actor is left unchanged.
            if (re is null || re.UserId != actor.UserId)
            {
                return Result.Fail(UnreadableText, "少し待ってから、もう一度試してください。");
            }
            // 開いた時と違う会社の利用者なら共通ログインから開き直させる
            if (actor.CompanyCode is { Length: > 0 } first && re.CompanyCode is { Length: > 0 }
                && !string.Equals(first, re.CompanyCode, StringComparison.OrdinalIgnoreCase))
            {
                // Only compared when both codes are non-empty, ignoring case: "ab" against "AB"
                // passes, and an empty code on either side skips the check.
                return Result.Fail(OtherCompanyText, "共通ログインから開き直してください。");
            }
            // Because actor is passed by ref, callers continue with the reloaded actor, so later
            // checks such as CanChange see current IsAdmin and Stopped values.
            actor = re;
        }
        if (actor.Stopped)
        {
            return Result.Fail(StoppedText, "会社の管理者にご相談ください。");
        }
        // 参加メンバーでなければ工程フォルダは使えない
        if (!SharedFolderService.IsParticipant(project, actor)) { return Result.Fail(NotParticipantText, "参加メンバーに入れてもらってください。"); }
        // A hold blocks only writes; reads such as CheckRead and ListFiles pass forWrite false.
        if (forWrite && writesHeld())
        {
            return Result.Fail(HeldText, "管理者が「完了」を押してから、もう一度試してください。");
        }
        // Null means "go ahead"; callers treat any non-null Result as the answer to return.
        return null;
    }

    /// <summary>工程フォルダの場所(プロジェクトの資料フォルダの中)。</summary>
    public string Root => RootOf(dataFolder, project);
    public string DataFolder => dataFolder;
    public ProjectData Project => project;

    /// <summary>
    /// Static so EnsureRoot and RollbackCreatedRoot can compute the path before any service
    /// instance exists.
    /// </summary>
    public static string RootOf(string dataFolder, ProjectData project) => Path.Combine(ProjectFolder.PathFor(dataFolder, project), RootName);

    /// <summary>
    /// プロジェクト登録の直後に呼ぶ。資料フォルダの印を確かめ、工程フォルダを作って印を置き
    /// (別プロジェクトの印なら戻す)、プロジェクト全体の箱を用意する。
    /// </summary>
    public static Result EnsureRoot(string dataFolder, ProjectData project, out bool created)
    {
        // Stays false unless this call creates the root directory, and RollbackCreatedRoot relies
        // on that.
        created = false;
        // An empty ID is rejected before any disk access, so no marker holding an empty GUID is
        // ever written.
        if (project.ProjectId == Guid.Empty) { return Result.Fail("プロジェクトの番号がまだありません。", "登録してから開いてください。"); }
        string pdir;
        try
        {
            pdir = ProjectFolder.PathFor(dataFolder, project);
            // This is the material folder's own marker, a different file from ProjectIdMarker. A
            // broken marker or one for another project stops everything before any write.
            var marker = Path.Combine(pdir, ".project-id");
            // 資料フォルダの印が壊れているか別プロジェクトの物なら、何も変えずに戻す
            if (ProjectFolder.MarkerIsBroken(marker) || ProjectFolder.MarkerIsOther(marker, project.ProjectId))
            {
                return Result.Fail("このプロジェクトの資料フォルダの印が読めません。当社にご連絡ください（元の資料はそのままです・何も変えていません）。", "");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Result.Fail("このプロジェクトの資料フォルダの印が読めません。当社にご連絡ください（元の資料はそのままです・何も変えていません）。", "");
        }
        try
        {
            var root = Path.Combine(pdir, RootName);
            var marker = Path.Combine(root, ProjectIdMarker);
            // An existing root with a marker must parse and equal this project's ID. An existing
            // root without a marker gets one, but created stays false, so a rollback will not
            // delete it.
            if (Directory.Exists(root))
            {
                if (System.IO.File.Exists(marker))
                {
                    // 既にある工程フォルダ: 印が合わない・読めないなら別プロジェクトの物として戻す（資料は動かさない）
                    if (!Guid.TryParse(System.IO.File.ReadAllText(marker).Trim(), out var got) || got != project.ProjectId)
                    { return Result.Fail(OtherProjectText, ""); }
                }
                else
                {
                    // 印の無い工程フォルダ: 印を置く
                    System.IO.File.WriteAllText(marker, project.ProjectId.ToString("D"), new UTF8Encoding(false));
                }
            }
            else
            {
                // Fresh root: the directory is created, then marked, and only then is created set
                // to true.
                Directory.CreateDirectory(root);
                System.IO.File.WriteAllText(marker, project.ProjectId.ToString("D"), new UTF8Encoding(false));
                created = true;
            }
            // Runs on every successful path; CreateDirectory does nothing when the area already
            // exists.
            Directory.CreateDirectory(Path.Combine(root, ProjectAreaName));
            return Result.Done("工程フォルダを用意しました。", root);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException is also caught here, for example from malformed path parts.
            return Result.Fail($"工程フォルダを作れませんでした（{e.GetType().Name}）。", "つながりと空きを確かめて、もう一度登録してください（入力は残っています）。");
        }
    }

    /// <summary>
    /// 登録を取りやめた時に呼ぶ。この登録で作った工程フォルダ(<paramref name="created"/>)が
    /// 印と空の箱だけなら消す。それ以外の中身があれば触らない。
    /// </summary>
    public static void RollbackCreatedRoot(string dataFolder, ProjectData project, bool created)
    {
        // Only a root made by the matching EnsureRoot call is considered for removal.
        if (!created) { return; }
        try
        {
            var root = RootOf(dataFolder, project);
            if (!Directory.Exists(root)) { return; }
            // Every file anywhere below the root must be named like the marker, and every
            // top-level directory must be the empty project area. For example, an existing task
            // folder leaves the root in place.
            var onlyMine = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).All(f => Path.GetFileName(f) == ProjectIdMarker)
                && Directory.EnumerateDirectories(root).All(d => Path.GetFileName(d) == ProjectAreaName && !Directory.EnumerateFileSystemEntries(d).Any());
            if (onlyMine) { Directory.Delete(root, true); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 片付かなくても正本は壊さない */ }
    }

    /// <summary>場所(プロジェクト全体か、タスクごと)のフォルダを用意し、その場所を Path で返す。</summary>
    public Result EnsureArea(ShareActor actor, Guid? taskId, string label)
    {
        // forWrite is false, so an area can be prepared while writes are held. Note that the actor
        // refreshed here is only a local copy.
        var blocked = Refresh(ref actor, forWrite: false);
        if (blocked is not null) { return blocked; }
        // A task ID gives Root/TaskAreaFolder/{id:D}; null gives the project-wide area.
        var dir = taskId is { } id ? Path.Combine(Root, TaskAreaFolder, id.ToString("D")) : Path.Combine(Root, ProjectAreaName);
        try { Directory.CreateDirectory(dir); return Result.Done("", dir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Result.Fail($"「{label}」の場所を用意できませんでした。", "工程フォルダを確かめてください。"); }
    }

    /// <summary>画面に出す前の読み取りの確認。</summary>
    public Result CheckRead(ShareActor actor) => Refresh(ref actor, forWrite: false) ?? Result.Done("");
    /// <summary>
    /// Uses the actor as refreshed by Refresh, so a revoked admin flag takes effect immediately;
    /// any refusal yields false.
    /// </summary>
    public bool AdminNow(ShareActor actor) => Refresh(ref actor, forWrite: false) is null && actor.IsAdmin;

    /// <summary>エリア直下のファイル一覧（印・台帳・入れかけの控えは出さない）。エリア外を指したら空。</summary>
    public IReadOnlyList<Entry> ListFiles(ShareActor actor, string areaPath)
        => Refresh(ref actor, forWrite: false) is null ? ListFilesUnchecked(areaPath) : Array.Empty<Entry>();

    /// <summary>
    /// Lists only the area's direct files, skipping names that start with a period or end with
    /// PartialSuffix, sorted by name using the current culture.
    /// </summary>
    private IReadOnlyList<Entry> ListFilesUnchecked(string areaPath)
    {
        var result = new List<Entry>();
        // Paths outside the root, or through a reparse point, give an empty list rather than an
        // error.
        if (!InsideRoot(areaPath, out var dir) || !Directory.Exists(dir)) { return result; }
        foreach (var f in Directory.EnumerateFiles(dir))
        {
            var name = Path.GetFileName(f);
            if (name.StartsWith('.') || name.EndsWith(PartialSuffix, StringComparison.Ordinal)) { continue; }   // 印・台帳・入れかけの控えは出さない
            var info = new FileInfo(f);
            result.Add(new Entry(f, name, info.Length, info.LastWriteTime));
        }
        return result.OrderBy(x => x.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>ファイルを入れる。控えに写してから名前を付け、入れた人を台帳に残す。</summary>
    public Result ImportFile(ShareActor actor, string areaPath, string sourcePath)
    {
        var blocked = Refresh(ref actor);
        if (blocked is not null) { return blocked; }
        if (!InsideRoot(areaPath, out var dir) || !Directory.Exists(dir))
        {
            return Result.Fail("入れる先が工程フォルダの中ではありません。", "左から場所を選び直してください。");
        }
        // A null source becomes an empty name and is rejected. Hidden names are refused so the
        // marker or ledger cannot be imported over.
        var name = Path.GetFileName(sourcePath ?? "");
        if (name.Length == 0 || name.StartsWith('.') || !System.IO.File.Exists(sourcePath))
        {
            return Result.Fail("入れるファイルが見つかりません。", "もう一度、ファイルを選んでください。");
        }
        if (SharedFolderService.IsBlockedType(name))
        {
            return Result.Fail($"「{name}」：この種類のファイルは、安全のため工程フォルダに入れられません。", "文書や画像などの形にしてから入れてください。");
        }
        // Any existing file or directory of that name refuses the import; importing never
        // overwrites.
        var destination = Path.Combine(dir, name);
        if (System.IO.File.Exists(destination) || Directory.Exists(destination))
        {
            return Result.Fail($"「{name}」は同じ名前のファイルがもうあるので、上書きしません。", "名前を変えてから入れてください。");
        }
        // The partial sits in the destination directory, so the final Move is a rename within that
        // folder.
        var partial = Path.Combine(dir, $"{Guid.NewGuid():N}{PartialSuffix}");
        try
        {
            System.IO.File.Copy(sourcePath, partial, overwrite: false);
            // Refresh runs again after the copy, which may take a while. A hold, a membership
            // change or a stop that arrives during the copy discards the partial.
            var afterCopy = Refresh(ref actor);
            if (afterCopy is not null) { TryRemove(partial); return afterCopy; }
            // With overwrite false, a file that appeared under the same name during the copy makes
            // Move throw, and that is reported as a name clash.
            try { System.IO.File.Move(partial, destination, overwrite: false); }
            catch (IOException) { TryRemove(partial); return Result.Fail($"「{name}」は、入れている間に同じ名前のファイルが先に入りました。", "名前を変えてから入れてください。"); }
            // The ledger entry is written only after the file is in place. If it fails, the file
            // is deleted so no file without a known importer remains.
            if (!RecordRegistrant(dir, destination, actor.UserId))
            {
                // 入れた人を残せなかったファイルは「誰が入れたか分からない物」になるので置いたままにしない
                try { System.IO.File.Delete(destination); return Result.Fail(LedgerFailedText, "つながりを確かめて、もう一度入れてください。"); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { return Result.Fail($"入れた人を記録できず、入れた「{name}」も取り消せませんでした。", "管理者に相談してください（変えられるのはユーザ管理者だけです）。"); }
            }
            return Result.Done($"「{name}」を入れました。", destination);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TryRemove(partial);
            return Result.Fail($"「{name}」を入れられませんでした（{e.GetType().Name}）。", "つながりと空きを確かめて、もう一度入れてください。");
        }
    }

    /// <summary>「その人かユーザ管理者だけ」の効き目(上書きの出口と削除の出口で同じ判定＝片方だけ効かない形にしない)。</summary>
    public bool CanChange(ShareActor actor, string filePath)
    {
        // Uses the actor as given and the current project field without reloading; callers refresh
        // first.
        if (actor.Stopped || !SharedFolderService.IsParticipant(project, actor)) { return false; }
        if (actor.IsAdmin) { return true; }
        // The ledger consulted is the one in the file's own directory, because RecordRegistrant
        // writes it next to the imported file.
        var area = Path.GetDirectoryName(Path.GetFullPath(filePath));
        // A non-admin needs a ledger entry with their UserId; an unknown importer means only
        // admins may change the file.
        return area is not null && RegistrantOf(area, filePath) is { } registrant && registrant == actor.UserId;
    }

    public Result OverwriteFile(ShareActor actor, string targetPath, string sourcePath)
    {
        var refused = Refuse(ref actor, targetPath, out var target);
        if (refused is not null) { return refused; }
        if (!System.IO.File.Exists(sourcePath)) { return Result.Fail("上書きに使うファイルが見つかりません。", "もう一度、ファイルを選んでください。"); }
        // The partial sits beside the target so that the replacing Move stays in one folder.
        var partial = Path.Combine(Path.GetDirectoryName(target)!, $"{Guid.NewGuid():N}{PartialSuffix}");
        try
        {
            System.IO.File.Copy(sourcePath, partial, overwrite: false);
            // Both the refresh and CanChange are repeated after the copy, using the refreshed
            // actor. The target is replaced only if both still allow it.
            var armed = Refresh(ref actor);
            if (armed is not null) { TryRemove(partial); return armed; }
            if (!CanChange(actor, target)) { TryRemove(partial); return Result.Fail(RefuseText, "一覧を開き直してください。元のファイルは変えていません。"); }
            // The ledger is not touched, so the recorded importer stays the same after an
            // overwrite by an admin.
            System.IO.File.Move(partial, target, overwrite: true);
            return Result.Done($"「{Path.GetFileName(target)}」を上書きしました。", target);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TryRemove(partial);
            return Result.Fail($"上書きできませんでした（{e.GetType().Name}）。", "ファイルを閉じて、もう一度試してください。元のファイルは変えていません。");
        }
    }

    /// <summary>
    /// 削除。消す代わりに、資料の削除と同じ板(<see cref="ProjectTrash"/>)へ移す。板の中は <see cref="RootName"/> で始まる相対パスで置く。
    /// </summary>
    public Result DeleteFile(ShareActor actor, string targetPath, Guid taskId)
    {
        var refused = Refuse(ref actor, targetPath, out var target);
        if (refused is not null) { return refused; }
        // Read before the move, because the ledger stays in the area while the file leaves it. The
        // fallback text is stored when no importer is recorded.
        var registrant = RegistrantOf(Path.GetDirectoryName(target)!, target);
        var moved = ProjectTrash.TryMove(dataFolder, project, target, "工程", taskId,
            registrant?.ToString(CultureInfo.InvariantCulture) ?? "不明", actor.UserId.ToString(CultureInfo.InvariantCulture), DateTime.Now, false, RootName);
        if (!moved.Ok) { return Result.Fail(moved.Message, "元のファイルを確かめて、もう一度試してください。"); }
        return Result.Done(moved.Message);
    }

    /// <summary>削除・上書きの共通の手前(読み直し+対象+権限)。</summary>
    private Result? Refuse(ref ShareActor actor, string targetPath, out string target)
    {
        // target is empty on every refusal before InsideRoot runs; callers use it only when null
        // is returned.
        target = "";
        var blocked = Refresh(ref actor);
        if (blocked is not null) { return blocked; }
        // Hidden names are refused, so the marker and ledger can never be overwritten or deleted
        // through these paths.
        if (!InsideRoot(targetPath, out target) || !System.IO.File.Exists(target) || Path.GetFileName(target).StartsWith('.'))
        {
            return Result.Fail("そのファイルは工程フォルダの中にありません。", "一覧から選び直してください。");
        }
        if (!CanChange(actor, target)) { return Result.Fail(RefuseText, "入れた人かユーザ管理者に相談してください。"); }
        return null;
    }

    /// <summary>工程フォルダの中か(途中に再解析点があれば外扱い)。</summary>
    public bool InsideRoot(string path, out string full)
    {
        full = "";
        try
        {
            if (string.IsNullOrWhiteSpace(path)) { return false; }
            // The root is normalised to end in exactly one separator, so a sibling such as
            // "…\工程フォルダX\a" fails the prefix test.
            var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(path);
            // Appending a separator to the target lets the root itself count as inside. Both
            // comparisons ignore case.
            if (!(target + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase) && !target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Walks from the target up through its parents to the root itself, whose length is
            // root.Length − 1. Any existing entry on that chain that is a reparse point makes the
            // whole path count as outside.
            for (var p = target; p is not null && p.Length >= root.Length - 1; p = Path.GetDirectoryName(p))
            {
                if ((System.IO.File.Exists(p) || Directory.Exists(p)) && new FileInfo(p).Attributes.HasFlag(FileAttributes.ReparsePoint)) { return false; }
            }
            full = target;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>試験専用: 台帳の記録を失敗させる。</summary>
    public static Func<bool>? LedgerFailForTest { get; set; }

    /// <summary>そのフォルダの台帳で、その名前のファイルを入れた利用者(後の記録が勝つ)。台帳が無いか読めないなら出さない。</summary>
    private static int? RegistrantOf(string area, string file)
    {
        try
        {
            var ledger = Path.Combine(area, RegistrantLedger);
            if (!System.IO.File.Exists(ledger)) { return null; }
            var name = Path.GetFileName(file);
            int? result = null;
            // Every line is scanned, and each matching line overwrites result. An entry written by
            // a later import therefore wins.
            foreach (var line in System.IO.File.ReadLines(ledger))
            {
                if (string.IsNullOrWhiteSpace(line)) { continue; }
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    // Names are matched ignoring case. A line missing "name" or "userId", or with
                    // the wrong types, is skipped through the catch.
                    if (string.Equals(doc.RootElement.GetProperty("name").GetString(), name, StringComparison.OrdinalIgnoreCase)
                        && doc.RootElement.GetProperty("userId").GetInt32() is var rid) { result = rid; }
                }
                catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { /* 壊れた行は無かった扱い */ }
            }
            // Null means no ledger, unreadable, or no line for that name; CanChange then refuses
            // non-admins.
            return result;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>入れた人を台帳に追記する。</summary>
    private static bool RecordRegistrant(string area, string file, int userId)
    {
        // When the hook is set and returns true, recording reports failure without writing
        // anything.
        if (LedgerFailForTest?.Invoke() ?? false) { return false; }
        try
        {
            var ledger = Path.Combine(area, RegistrantLedger);
            var name = Path.GetFileName(file);
            // Appends one line with name, userId and a UTC round-trip timestamp, ending in LF, in
            // UTF-8 without BOM.
            System.IO.File.AppendAllText(ledger, JsonSerializer.Serialize(new { name, userId, at = DateTime.UtcNow.ToString("o") }) + "\n", new UTF8Encoding(false));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void TryRemove(string partial)
    {
        // Every exception is swallowed, so cleanup never hides the primary result; a leftover
        // partial stays hidden by its suffix.
        try { if (System.IO.File.Exists(partial)) { System.IO.File.Delete(partial); } } catch (Exception) { /* 控えが残っても工程フォルダには出ない(重ねてだめにしない) */ }
    }

    public sealed record Result(bool Ok, string Message, string? Path = null)
    {
        public static Result Fail(string m, string next) => new(false, next.Length == 0 ? m : $"{m}　→ {next}");
        public static Result Done(string m, string? path = null) => new(true, m, path);
    }

    /// <summary>
    /// Changed is the local last-write time and Size is in bytes, both read at listing time.
    /// </summary>
    public sealed record Entry(string Path, string Name, long Size, DateTime Changed);
}
