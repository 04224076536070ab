using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace ProgressBoard;

/// <summary>
/// data.json を読み書きする。読んだ時の中身の指紋を覚えておき、保存の時にほかの人が書き換えていたら
/// （上書きを選んだ時を除き）<see cref="DataFileChangedException"/> で止める。
/// 消したプロジェクトの印は data.json の中に持ち、<see cref="Deleting"/>・<see cref="Restoring"/> を保存で反映する。
/// </summary>
public sealed class ProgressDataService
{
    /// <summary>消したプロジェクトの印を置く拡張の欄。</summary>
    public const string DeletedMarksKey = "消したプロジェクト";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    /// <summary>
    /// Keyed by full path, ignoring case, and holding the SHA-256 of the bytes last read or
    /// written. A path that was never loaded has no entry, so Save does no conflict check for it.
    /// </summary>
    private readonly Dictionary<string, string> loadedHashes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>次の保存で消した印を付けるプロジェクト。</summary>
    public HashSet<Guid> Deleting { get; } = new();

    /// <summary>次の保存で消した印を外すプロジェクト。</summary>
    public HashSet<Guid> Restoring { get; } = new();

    /// <exception cref="LedgerMissingException">data.json がまだ無い時（一覧はその言い方を出す）。</exception>
    public BoardData Load(string path)
    {
        // A missing file is an error here, not an empty board, so an unreachable shared folder
        // never turns into an empty list that a later save would write back.
        if (!File.Exists(path))
            throw new LedgerMissingException($"プロジェクト管理のデータ（{path}）がまだありません。会社の置き場が合っているか、管理者に確かめてもらってください。");
        var bytes = File.ReadAllBytes(path);
        var data = Parse(bytes);
        // The hash is recorded only after Parse succeeds, so a file that fails to parse or is too
        // new keeps the earlier hash.
        loadedHashes[Path.GetFullPath(path)] = Hash(bytes);
        return data;
    }

    public void Save(string path, BoardData data) => Save(path, data, null, false);

    /// <param name="archiveFolder">指定があれば、上書きする前の data.json の写しをここへ置く。</param>
    /// <param name="overwrite">true ならほかの人の書き換えがあっても上書きする。</param>
    public void Save(string path, BoardData data, string? archiveFolder, bool overwrite)
    {
        ArgumentNullException.ThrowIfNull(data);
        var full = Path.GetFullPath(path);
        // The current bytes serve both the conflict check and the archive copy. A file deleted
        // since loading skips the check and gets no archive copy.
        byte[]? current = File.Exists(full) ? File.ReadAllBytes(full) : null;
        if (!overwrite && current != null && loadedHashes.TryGetValue(full, out var loaded) && loaded != Hash(current))
            throw new DataFileChangedException("ほかの人がプロジェクト管理のデータを書き換えています。読み直してください。");
        // Restoring is applied after Deleting, so an id in both sets ends up unmarked. The marks
        // are written sorted so that saving the same set gives the same bytes.
        if (Deleting.Count > 0 || Restoring.Count > 0)
        {
            var marks = DeletedMarksOf(data);
            marks.UnionWith(Deleting);
            marks.ExceptWith(Restoring);
            BoardExtensionState.WriteExtension(data, DeletedMarksKey, marks.OrderBy(x => x).ToList());
        }
        // Serializing before any disk write means a serialization failure leaves both data.json
        // and the archive untouched.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(data, Json);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        if (archiveFolder != null && current != null)
        {
            Directory.CreateDirectory(archiveFolder);
            File.WriteAllBytes(Path.Combine(archiveFolder, $"data_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json"), current);
        }
        // Writing to a uniquely named file beside the target and then moving it over means readers
        // see the old file or the new one, never a half-written one.
        var temp = full + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, full, true);
        // Recording the hash of our own write stops the next save from this instance from treating
        // it as someone else's change. The pending sets are cleared only on success, so a failed
        // save keeps them for a retry.
        loadedHashes[full] = Hash(bytes);
        Deleting.Clear();
        Restoring.Clear();
    }

    public Task SaveAsync(string path, BoardData data) => SaveAsync(path, data, null, false);

    public Task SaveAsync(string path, BoardData data, string? archiveFolder, bool overwrite) =>
        Task.Run(() => Save(path, data, archiveFolder, overwrite));

    /// <summary>消したプロジェクトの印を読む。data.json が無ければ空。</summary>
    public static IReadOnlySet<Guid> ReadDeletedMarks(string dataPath) =>
        File.Exists(dataPath) ? DeletedMarksOf(Parse(File.ReadAllBytes(dataPath))) : new HashSet<Guid>();

    public static void RemoveDeletedMark(BoardData board, Guid projectId)
    {
        var marks = DeletedMarksOf(board);
        // The extension is rewritten only when the id was actually marked, so a board without the
        // mark is left as it was.
        if (marks.Remove(projectId))
            BoardExtensionState.WriteExtension(board, DeletedMarksKey, marks.OrderBy(x => x).ToList());
    }

    public static bool IsCompleted(ProjectData project) =>
        project.Status is "完了" or "強制完了" or "終了";

    /// <summary>プロジェクトの入力を確かめる。問題が無ければ null、あれば人へのひとこと。</summary>
    public static string? Validate(ProjectData project, bool requireBasicInfo = false)
    {
        // The name is trimmed first, so the 100-character limit counts only the trimmed text.
        var name = (project.Name ?? "").Trim();
        if (name.Length == 0) return "プロジェクト名を入れてください。";
        if (name.Length > 100) return "プロジェクト名は100文字までです。";
        // Blank dates pass. Anything else must parse with DateTime.TryParse under the current
        // culture.
        if (!IsDateOrEmpty(project.EndDate) || !IsDateOrEmpty(project.FinalEndDate))
            return "終了日は日付で入れてください。";
        // Basic info is checked only when it is asked for and present, and here the creator is not
        // required.
        return requireBasicInfo && project.BasicInfo is not null ? ValidateBasicInfo(project, false) : null;
    }

    /// <summary>基本情報を確かめる。<paramref name="requireCreator"/> なら作った人の番号も要る。</summary>
    public static string? ValidateBasicInfo(ProjectData project, bool requireCreator)
    {
        var info = project.BasicInfo;
        if (info is null) return "基本情報がありません。";
        if (info.ProjectId != Guid.Empty && project.ProjectId != Guid.Empty && info.ProjectId != project.ProjectId)
            return "基本情報のプロジェクトが合いません。";
        if (requireCreator && info.CreatorUserId <= 0) return "基本情報を作った人が分かりません。ログインし直してください。";
        if ((info.Summary ?? "").Length > 2000) return "概要は2000文字までです。";
        return null;
    }

    private static bool IsDateOrEmpty(string? text) =>
        string.IsNullOrWhiteSpace(text) || DateTime.TryParse(text, out _);

    private static BoardData Parse(byte[] bytes)
    {
        // Windows の道具で書いた data.json は先頭に BOM が付くことがある。
        var body = bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]) ? bytes.AsSpan(3) : bytes;
        // A JSON "null" gives an empty board, and Projects is never left null for callers.
        var data = JsonSerializer.Deserialize<BoardData>(body, Json) ?? new BoardData();
        data.Projects ??= new();
        // A missing or unparsable MinimumApp is accepted. An assembly without a version counts as
        // 0.0.
        var app = typeof(ProgressDataService).Assembly.GetName().Version ?? new Version(0, 0);
        if (Version.TryParse(data.MinimumApp, out var minimum) && minimum > app)
            throw new DataTooNewException($"このデータはアプリ {data.MinimumApp} 以降で書かれています。アプリを新しくしてください。");
        return data;
    }

    /// <summary>
    /// 一覧に出す行を絞って並べる。検索・完了の表示・目的別の条件で絞り、選んだ並びで返す。
    /// フォルダの更新を確かめ中の案件（unconfirmedIds）は、更新の古い順では日数が分からないものとして扱う。
    /// </summary>
    public List<ProjectRow> FilterAndSort(IEnumerable<ProjectRow> rows, string? search, ProjectSort sort, bool showCompleted,
        PersonalOrder personalOrder, string person, ProjectListFilter? filter, DateTime? now, IReadOnlySet<Guid> unconfirmedIds)
    {
        // Only the date part is compared. Passing now fixes the day.
        var today = (now ?? DateTime.Now).Date;
        filter ??= ProjectListFilter.None;
        var list = rows.ToList();
        // Search results are matched back by object reference, and the rows keep their input order
        // until sorted.
        var found = ProjectQuery.Search(list.Select(r => r.Project), search).ToHashSet();
        var shown = list.Where(r => found.Contains(r.Project)
            && (showCompleted || !IsCompleted(r.Project))
            && Matches(r.Project, filter, today)).ToList();
        // A project still being checked counts as unknown even when LastUpdate already has a
        // value.
        int? KnownDays(ProjectRow r) => unconfirmedIds.Contains(r.Project.ProjectId) ? null : r.LastUpdate?.Days;
        // Each sorted project is mapped back to the first shown row holding that same object.
        IEnumerable<ProjectRow> ByField(ProjectSortField field) =>
            ProjectQuery.Sort(shown.Select(r => r.Project), field).Select(p => shown.First(r => r.Project == p));
        // Unfinished before finished, overdue first, higher weight first, then fewer days left. A
        // project with no end date sorts last within its group.
        IOrderedEnumerable<ProjectRow> Smart(IEnumerable<ProjectRow> source) => source
            .OrderBy(r => IsCompleted(r.Project))
            .ThenByDescending(r => Rank.IsOverdue(r.Project.EffectiveEndDate, today))
            .ThenByDescending(r => Rank.SortWeight(r.Project.Importance, Rank.EffectivePriority(r.Project.EffectiveEndDate, r.Project.Priority, today)))
            .ThenBy(r => Rank.DaysLeft(r.Project.EffectiveEndDate, today) ?? int.MaxValue);
        // OldestUpdate puts known days first, largest first, with unknowns after them in their
        // input order. Personal re-sorts the Smart order stably, so rows with equal keys keep
        // their Smart order.
        return (sort switch
        {
            ProjectSort.Priority => ByField(ProjectSortField.Priority),
            ProjectSort.Importance => ByField(ProjectSortField.Importance),
            ProjectSort.EndDate => ByField(ProjectSortField.EndDate),
            ProjectSort.OldestUpdate => shown.OrderBy(r => KnownDays(r) is null).ThenByDescending(r => KnownDays(r) ?? 0),
            ProjectSort.Personal => Smart(shown).ToList().OrderBy(r => personalOrder.SortKey(person, r.Project.Name)),
            _ => Smart(shown),
        }).ToList();
    }

    private static bool Matches(ProjectData p, ProjectListFilter filter, DateTime today)
    {
        // An empty wanted value matches anything. Otherwise both sides are trimmed and compared
        // ignoring case, and a null value never matches.
        static bool Same(string? wanted, string? value) =>
            string.IsNullOrEmpty(wanted) || string.Equals(wanted.Trim(), value?.Trim(), StringComparison.OrdinalIgnoreCase);
        if (!Same(filter.Customer, p.Customer) || !Same(filter.Attribute, p.Kind)) return false;
        if (!string.IsNullOrEmpty(filter.Importance) && Rank.Normalize(p.Importance) != filter.Importance) return false;
        if (filter.Completion == "完了" && !IsCompleted(p)) return false;
        if (filter.Completion == "未完了" && IsCompleted(p)) return false;
        if (filter.DueWindow == ProjectDueWindow.Any) return true;
        // Once a due window is set, a project without a parsable end date is excluded. There is no
        // lower bound, so overdue projects stay in.
        if (!DateTime.TryParse(p.EffectiveEndDate, out var end)) return false;
        // The week ends on Sunday: ((int)DayOfWeek + 6) % 7 gives Monday 0 through Sunday 6. For a
        // Wednesday that is 2, so 4 days are added.
        var last = filter.DueWindow == ProjectDueWindow.ThisWeek
            ? today.AddDays(6 - ((int)today.DayOfWeek + 6) % 7)
            : new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
        return end.Date <= last;
    }

    /// <summary>
    /// 案件フォルダの中でいちばん新しいファイルの更新日時と、今日までの日数を読む。
    /// フォルダが無い・読めない時は例外のまま返す（呼び出し側が「届かない」として扱う）。
    /// </summary>
    public LastUpdateResult GetLastUpdateVerified(string folder, DateTime now, CancellationToken token)
    {
        // A blank folder means "no folder set" and returns nulls, while a folder that does not
        // exist throws.
        if (string.IsNullOrWhiteSpace(folder)) return new LastUpdateResult(null, null);
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        DateTime? latest = null;
        // An explicit stack walks the tree without recursion. Cancellation is checked once per
        // directory, not per file.
        var pending = new Stack<string>([folder]);
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var dir = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                var written = File.GetLastWriteTime(file);
                if (latest is null || written > latest) latest = written;
            }
            foreach (var sub in Directory.EnumerateDirectories(dir)) pending.Push(sub);
        }
        // Days are counted between calendar dates and clamped to 0 for timestamps in the future. A
        // tree with no files gives nulls.
        return latest is { } at ? new LastUpdateResult(at, Math.Max(0, (now.Date - at.Date).Days)) : new LastUpdateResult(null, null);
    }

    /// <summary>
    /// This returns a new set, so changing it does not touch the board until WriteExtension is
    /// called.
    /// </summary>
    private static HashSet<Guid> DeletedMarksOf(BoardData board) =>
        new(BoardExtensionState.ReadExtension<List<Guid>>(board, DeletedMarksKey));

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// このプロジェクトだけを、いまの data.json に書き戻す。ほかのプロジェクトはいまの中身のまま残す。
    /// 読み直してから保存までにほかの人が書いたときは <see cref="DataFileChangedException"/>。
    /// プロジェクトが消えていたら <see cref="InvalidDataException"/>。
    /// </summary>
    public void SaveProjectPreservingOthers(string path, Guid projectId, ProjectData project)
    {
        // Load refreshes the recorded hash, so a conflict is detected only between this read and
        // the save. Pending Deleting/Restoring sets are applied by this save as well.
        var latest = Load(path);
        var index = latest.Projects.FindIndex(x => x.ProjectId == projectId);
        if (index < 0) throw new InvalidDataException("プロジェクトが data.json にありません。");
        latest.Projects[index] = project;
        Save(path, latest, null, false);
    }
}
