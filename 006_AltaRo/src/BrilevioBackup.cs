/*
 * Copies a source folder tree into a per-day subfolder of the backup folder. Day-folder files
 * whose source file is gone are moved into a separate set-aside tree for the same day. Run refuses
 * to start while CheckBefore reports anything. StatusLine, 退避した数 and 退避した日 only read the resulting
 * layout: day folders named yyyy-MM-dd beside the DeletedFolder tree. Run touches only the day
 * folder for its own date.
 */
namespace AltaRo;

/// <summary>
/// 制作物をバックアップ先の日付のフォルダ（yyyy-MM-dd）へ写す。元のフォルダはそのまま。
/// 元から消えたファイルは捨てずに、バックアップ先の 削除\yyyy-MM-dd へ退避する。
/// </summary>
public static class BrilevioBackup
{
    /// <summary>
    /// Name of the set-aside tree under the backup folder. StatusLine skips it so it is not counted
    /// as a backup day.
    /// </summary>
    public const string DeletedFolder = "削除";

    public sealed record Result(bool Success, string Message);

    /// <summary>写す前に確かめ、困ることを並べて返す。</summary>
    public static List<string> CheckBefore(string source, string backupFolder)
    {
        var 語 = new List<string>();
        if (string.IsNullOrWhiteSpace(backupFolder)) 語.Add("バックアップ先が決まっていません。");
        if (!Directory.Exists(source)) 語.Add($"写す元が見つかりません（{source}）。");
        // Returning here keeps Path.GetFullPath away from an empty or blank backup path.
        if (語.Count > 0) return 語;
        var s = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var b = Path.GetFullPath(backupFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Both directions are refused. A backup inside the source would be copied into itself on a
        // later run, and a source inside the backup would nest inside the backup tree.
        if (b.StartsWith(s, StringComparison.OrdinalIgnoreCase) || s.StartsWith(b, StringComparison.OrdinalIgnoreCase))
            語.Add("写す元とバックアップ先を、重ならない場所にしてください。");
        return 語;
    }

    /// <summary>写す。同じ日に2回目なら、変わったファイルだけを写し直す。</summary>
    public static Result Run(string source, string backupFolder) => Run(source, backupFolder, DateTime.Now);

    /// <summary>
    /// Takes now explicitly so the day folder can be chosen for a fixed date. The public overload
    /// passes DateTime.Now.
    /// </summary>
    internal static Result Run(string source, string backupFolder, DateTime now)
    {
        var problems = CheckBefore(source, backupFolder);
        if (problems.Count > 0) return new Result(false, string.Join("\n", problems));
        try
        {
            var day = now.ToString("yyyy-MM-dd");
            var target = Path.Combine(backupFolder, day);
            int copied = 0, kept = 0;
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(target, Path.GetRelativePath(source, file));
                var from = new FileInfo(file);
                var old = new FileInfo(to);
                // A file whose copy already matches in length and UTC last-write time is skipped.
                // So a second run on the same day writes only the files that changed.
                if (old.Exists && old.Length == from.Length && old.LastWriteTimeUtc == from.LastWriteTimeUtc) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                from.CopyTo(to, true);
                copied++;
            }
            // This runs after the copy loop, so every file just copied has a source counterpart
            // and stays. Only leftovers from an earlier run that day whose source file is gone are
            // moved.
            if (Directory.Exists(target))
            {
                // ToList snapshots the listing before files are moved out of the tree being
                // enumerated.
                foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).ToList())
                {
                    var relative = Path.GetRelativePath(target, file);
                    if (File.Exists(Path.Combine(source, relative))) continue;
                    var to = Path.Combine(backupFolder, DeletedFolder, day, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    // Overwrites a same-named file that was set aside earlier the same day.
                    File.Move(file, to, true);
                    kept++;
                }
            }
            // Creates the day folder even when the source had no files, so StatusLine still counts
            // the day.
            Directory.CreateDirectory(target);
            return new Result(true, $"バックアップを取りました（{day}：{copied} 件を写しました" + (kept > 0 ? $"、消えた {kept} 件を取っておきました" : "") + "）。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Result(false, "★バックアップを取れませんでした。" + ex.Message);
        }
    }

    /// <summary>バックアップの様子の1行。</summary>
    public static string StatusLine(string backupFolder)
    {
        if (!Directory.Exists(backupFolder)) return $"★バックアップ先が見つかりません（{backupFolder}）。";
        var days = Directory.EnumerateDirectories(backupFolder).Select(Path.GetFileName).OfType<string>()
            .Where(n => n != DeletedFolder).OrderByDescending(n => n, StringComparer.Ordinal).ToList();
        return days.Count == 0 ? "★まだ一度もバックアップを取っていません。" : $"最後のバックアップ：{days[0]}（{days.Count} 日ぶん）";
    }

    /// <summary>取っておいた（元から消えた）ファイルの数。</summary>
    public static int 退避した数(string backupFolder)
    {
        var root = Path.Combine(backupFolder, DeletedFolder);
        // Counts files across all days of the set-aside tree, or returns 0 when the tree does not
        // exist yet.
        return Directory.Exists(root) ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Count() : 0;
    }

    /// <summary>取っておいた日（新しい順）。</summary>
    public static List<string> 退避した日(string backupFolder)
    {
        var root = Path.Combine(backupFolder, DeletedFolder);
        return Directory.Exists(root)
            ? Directory.EnumerateDirectories(root).Select(Path.GetFileName).OfType<string>().OrderByDescending(n => n, StringComparer.Ordinal).ToList()
            : new List<string>();
    }
}
