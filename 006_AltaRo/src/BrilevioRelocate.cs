/*
 * Copies a whole material folder to a new, empty location, then re-reads every file on both sides
 * and compares the bytes. The source folder is left untouched. CheckBeforeMove is the gate for
 * CopyAndVerify. It rejects overlapping folders, a target equal to the backup folder, and a target
 * that is non-empty or not writable. The marker file, holding the new path, is written into the
 * old folder only when every file compares equal.
 */
namespace AltaRo;

/// <summary>
/// 資料フォルダをまるごと新しい場所へ移す。元は消さず、写して1つずつ突き合わせ、
/// 合えば元のフォルダに行き先の印（NwsPaths.MovedMarkerFile）を残す。
/// </summary>
public static class BrilevioRelocate
{
    /// <summary>
    /// Mismatches lists the relative paths that failed the byte comparison. It is empty on success
    /// and after an I/O failure.
    /// </summary>
    public sealed record Result(bool Success, string Message, List<string> Mismatches);

    /// <summary>移す前に確かめ、困ることを並べて返す。</summary>
    public static List<string> CheckBeforeMove(string mainFolder, string newFolder, string backupFolder)
    {
        var 語 = new List<string>();
        if (string.IsNullOrWhiteSpace(mainFolder) || !Directory.Exists(mainFolder)) 語.Add("いまの資料フォルダが見つかりません。");
        if (string.IsNullOrWhiteSpace(newFolder)) 語.Add("移す先を決めてください。");
        // Stops before Full so GetFullPath never sees an empty path.
        if (語.Count > 0) return 語;
        var from = Full(mainFolder);
        var to = Full(newFolder);
        if (to.StartsWith(from, StringComparison.OrdinalIgnoreCase) || from.StartsWith(to, StringComparison.OrdinalIgnoreCase))
            語.Add("移す先を、いまの資料フォルダと重ならない場所にしてください。");
        // Compared after the same normalization that the overlap check uses.
        if (!string.IsNullOrWhiteSpace(backupFolder) && Full(backupFolder) == to)
            語.Add("移す先をバックアップ先と同じにしないでください。");
        if (Directory.Exists(newFolder) && Directory.EnumerateFileSystemEntries(newFolder).Any())
            語.Add("移す先が空ではありません。空のフォルダを選んでください。");
        else if (NwsPaths.CheckRootWritable(newFolder) is { } ng)
            語.Add(ng);
        return 語;
    }

    /// <summary>
    /// Normalizes to a full path ending in exactly one separator, so prefix tests only match whole
    /// folder names.
    /// </summary>
    private static string Full(string folder) => Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

    /// <summary>写すファイルの合計の大きさ。</summary>
    public static long TotalBytes(string folder)
        => Directory.Exists(folder) ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;

    /// <summary>写して、1つずつ中身を突き合わせる。</summary>
    public static Result CopyAndVerify(string mainFolder, string newFolder)
    {
        var problems = new List<string>();
        try
        {
            // Listed once up front, so the copy pass and the verify pass cover exactly the same
            // set of files.
            var files = Directory.EnumerateFiles(mainFolder, "*", SearchOption.AllDirectories).ToList();
            foreach (var file in files)
            {
                var to = Path.Combine(newFolder, Path.GetRelativePath(mainFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(file, to, true);
            }
            foreach (var file in files)
            {
                var relative = Path.GetRelativePath(mainFolder, file);
                var to = Path.Combine(newFolder, relative);
                // Whole files are read into memory on both sides. A missing or differing copy is
                // recorded, and the loop keeps going.
                if (!File.Exists(to) || !File.ReadAllBytes(file).AsSpan().SequenceEqual(File.ReadAllBytes(to)))
                    problems.Add(relative);
            }
            if (problems.Count > 0)
                return new Result(false, $"★写した {problems.Count} 件が元と合いません。設定は変えていません。", problems);
            // Written only after all files matched. The marker holds the new folder path as plain
            // text.
            File.WriteAllText(Path.Combine(mainFolder, NwsPaths.MovedMarkerFile), newFolder);
            return new Result(true, $"{files.Count} 件を写して、すべて元と合いました。", problems);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Copies already written to the new folder before the failure are left in place.
            return new Result(false, "★写せませんでした。設定は変えていません。" + ex.Message, problems);
        }
    }
}
