/*
 * Installs a zipped payload into its own folder for each version under the root, and keeps a
 * two-line marker file that names the current and the previous version. Install checks the payload
 * and extracts it into a staging folder beside the target. It verifies the result and renames the
 * folder into place, then copies the launcher files to the root, rewrites the marker and moves
 * older version folders aside. SwitchBack swaps the two marker lines when the previous folder
 * still holds the required executable. Replaced or leftover folders are never deleted here;
 * MoveAside renames them into a time-stamped holding folder in the root.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace DrabeRia;

/// <summary>版ごとの置き場へ入れる部品。
///
/// 板は「版/<版の字>/」、印は「今の版.txt」（1行目 今の版／2行目 前の版／
/// UTF-8）。中身は一番上に版の字の紙（バージョン.txt）を置く。</summary>
public static class VersionedInstall
{
    public const string VersionsFolder = "版";
    public const string CurrentFile = "今の版.txt";
    public const string EntryExe = "IXVOFEN.exe";
    /// <summary>
    /// This suffix is added to a version folder's name to make its staging folder, and the cleanup
    /// after install skips any folder ending with it.
    /// </summary>
    public const string Halfway = ".入れかけ";

    /// <summary>印を読む。ファイルが無い・読めない時は両方 null（初めて入れた所）。</summary>
    public static (string? Current, string? Previous) ReadCurrent(string root)
    {
        try
        {
            var path = Path.Combine(root, CurrentFile);
            if (!File.Exists(path))
                return (null, null);
            // Blank lines are dropped and a leading BOM is stripped, so a marker written with a
            // null previous version (the text "ver", then an empty line) reads back as (ver,
            // null).
            var lines = File.ReadAllLines(path)
                .Select(l => l.Trim().TrimStart('\uFEFF')).Where(l => l.Length > 0).ToArray();
            return (lines.ElementAtOrDefault(0), lines.ElementAtOrDefault(1));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (null, null);
        }
    }

    public static void WriteCurrent(string root, string current, string previous)
    {
        var path = Path.Combine(root, CurrentFile);
        // The text goes to a sibling ".new" file first and is then moved over the marker, so the
        // marker is replaced by one rename rather than rewritten in place.
        var tmp = path + ".new";
        File.WriteAllText(tmp, current + Environment.NewLine + previous + Environment.NewLine);
        File.Move(tmp, path, overwrite: true);
    }

    public static string FolderOf(string root, string version)
    {
        // This is the same pattern Install checks, e.g. A01.0003.A0012, so the folder name can
        // hold no path separators.
        if (!Regex.IsMatch(version, @"^A01\.\d{4}\.A\d{4}$"))
            throw new InvalidDataException("版の形が違う: " + version);
        return Path.Combine(root, VersionsFolder, version);
    }

    public static Result Install(Stream payload, string root, DateTime now,
        Func<string, bool> appsRunning,
        Action<ZipArchiveEntry, string>? extract = null)
    {
        // Callers may pass their own extractor; the default overwrites any file already at the
        // target.
        extract ??= (e, to) => e.ExtractToFile(to, overwrite: true);
        var full = Path.GetFullPath(root);
        using var zip = new ZipArchive(payload, ZipArchiveMode.Read);
        // Entries with an empty Name are directory records and are not extracted.
        var entries = zip.Entries.Where(e => e.Name.Length > 0).ToList();

        if (!entries.Any(e => string.Equals(e.FullName, "EvbeVia.exe",
                StringComparison.OrdinalIgnoreCase)))
            return new Result(Outcome.EmptyPayload, Detail: "中身に EvbeVia.exe が無い");

        // 版の字は中身の紙から読み、書く置き場を選ぶ
        string? version = null;
        var versionEntry = entries.FirstOrDefault(e => e.FullName == "バージョン.txt");
        if (versionEntry != null)
        {
            using var reader = new StreamReader(versionEntry.Open());
            version = reader.ReadToEnd().Trim().TrimStart('\uFEFF');
        }
        // A missing or badly formed version ends with EmptyPayload before anything on disk
        // changes.
        if (version is null || !Regex.IsMatch(version, @"^A01\.\d{4}\.A\d{4}$"))
            return new Result(Outcome.EmptyPayload, Detail: "中身の版の字が無い・形が違う");

        // The running-apps check comes before any write, so AppsRunning leaves the install as it
        // was.
        if (appsRunning(full))
            return new Result(Outcome.AppsRunning, version);

        var (cur, prev) = ReadCurrent(full);
        var folder = FolderOf(full, version);
        // Nothing is done only when the marker already names this version and its executable is
        // present; if the executable is missing, the version is installed again.
        if (cur == version && File.Exists(Path.Combine(folder, "EvbeVia.exe")))
            return new Result(Outcome.AlreadyCurrent, version, prev);

        var half = folder + Halfway;
        try
        {
            Directory.CreateDirectory(Path.Combine(full, VersionsFolder));
            // A staging folder left by an earlier interrupted run is moved aside, not reused.
            if (Directory.Exists(half)) MoveAside(full, half, now, "入れかけ_前の回");
            Directory.CreateDirectory(half);

            // The trailing separator makes the prefix test exact: with staging folder X, "X\a" is
            // inside but "X2\a" is not. An entry such as "../a" resolves outside X, throws, and
            // ends as Failed.
            var halfRoot = Path.GetFullPath(half).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            foreach (var e in entries)
            {
                var dest = Path.GetFullPath(Path.Combine(half, e.FullName.Replace('/',
                    Path.DirectorySeparatorChar)));
                if (!dest.StartsWith(halfRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("入れる先の外を指す名前: " + e.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                extract(e, dest);
            }

            // 書いた紙を読み直して版の字と合わせる・同じ版の前の物を片付けてから置く
            var landed = File.ReadAllText(Path.Combine(half, "バージョン.txt")).Trim().TrimStart('\uFEFF');
            // Reading the written version file back catches an extractor that did not write what
            // the archive held.
            if (!File.Exists(Path.Combine(half, "EvbeVia.exe")) || landed != version)
                throw new IOException("書いた後の確かめが合わない");
            // An existing folder for the same version is moved aside so that the rename on the
            // next line has a free target.
            if (Directory.Exists(folder)) MoveAside(full, folder, now, "同じ版の前の物");
            Directory.Move(half, folder);
        }
        catch (UnauthorizedAccessException e)
        {
            // Both catch blocks park the staging folder and report the marker's current version;
            // the marker is written only after this block, so it still names the old folder.
            Park(full, half, now);
            return new Result(Outcome.NoWrite, version, cur, e.GetType().Name);
        }
        catch (Exception e)
        {
            Park(full, half, now);
            return new Result(Outcome.Failed, version, cur, e.GetType().Name + "（前の版のまま）");
        }

        try
        {
            PlaceEntry(full, folder);
            // Example: marker (A, B) and installing C gives previous A; reinstalling A because its
            // executable was missing keeps previous B.
            var prevNow = cur != null && cur != version ? cur : prev;
            WriteCurrent(full, version, prevNow);
            // Only folders that match the version pattern and are neither the new nor the previous
            // version are moved aside. A failed move is ignored, so the install still reports
            // Installed.
            foreach (var d in Directory.GetDirectories(Path.Combine(full, VersionsFolder)))
            {
                var name = Path.GetFileName(d);
                if (name == version || name == prevNow || name.EndsWith(Halfway, StringComparison.Ordinal)
                    || !Regex.IsMatch(name, @"^A01\.\d{4}\.A\d{4}$")) continue;
                try { MoveAside(full, d, now, "古い版"); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return new Result(Outcome.Installed, version, prevNow);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Here the new version folder is already in place, but the result reports the old
            // current version.
            return new Result(Outcome.Failed, version, cur,
                "印か入口を書けなかった（前の版のまま）: " + e.GetType().Name);
        }
    }

    /// <summary>入口を今の版の物と替える。</summary>
    private static void PlaceEntry(string root, string versionFolder)
    {
        foreach (var name in new[] { EntryExe, "IXVOFEN.ico" })
        {
            var src = Path.Combine(versionFolder, name);
            // A launcher file that the version folder lacks is skipped, and the root keeps its old
            // copy.
            if (!File.Exists(src)) continue;
            var dest = Path.Combine(root, name);
            var t = dest + ".ixvofen-new";
            File.Copy(src, t, overwrite: true);
            // Copying to a temp name and then moving it replaces the root copy with one rename.
            File.Move(t, dest, overwrite: true);
        }

        var cmd = Path.Combine(root, "NWSAI起動.cmd");
        var tmp = cmd + ".ixvofen-new";
        // The command file starts the root launcher from the folder the script itself is in.
        File.WriteAllText(tmp, "@echo off\r\nstart \"\" \"%~dp0IXVOFEN.exe\"\r\n");
        File.Move(tmp, cmd, overwrite: true);
    }

    /// <summary>印を入れ替えて「前へ戻す」。前の版が無い時は何もしない。</summary>
    public static bool SwitchBack(string root)
    {
        var (cur, prev) = ReadCurrent(root);
        // Both lines are needed; calling again after a successful swap swaps back.
        if (prev is null || cur is null)
            return false;
        // FolderOf throws InvalidDataException if the previous line is not a well-formed version.
        if (!File.Exists(Path.Combine(FolderOf(root, prev), "EvbeVia.exe")))
            return false;
        WriteCurrent(root, prev, cur);
        return true;
    }

    private static void MoveAside(string root, string dir, DateTime now, string why)
    {
        // The target is named reason_folder_yyyyMMdd_HHmmss in the holding folder; if that name
        // exists, _2, _3 and so on are added.
        var keep = Path.Combine(root, "一時保存", $"{why}_{Path.GetFileName(dir)}_{now:yyyyMMdd_HHmmss}");
        var i = 2;
        while (Directory.Exists(keep))
            keep = Path.Combine(root, "一時保存", $"{why}_{Path.GetFileName(dir)}_{now:yyyyMMdd_HHmmss}_{i++}");
        Directory.CreateDirectory(Path.GetDirectoryName(keep)!);
        Directory.Move(dir, keep);
    }

    /// <summary>入れかけを置きっ放しにしない。見つけやすい所へ退けるだけ。</summary>
    private static void Park(string root, string half, DateTime now)
    {
        // Errors while parking are swallowed, so the caller's own outcome is the one returned.
        try
        {
            if (Directory.Exists(half))
                MoveAside(root, half, now, "入れかけ");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 片付けの片付けまではしない
        }
    }

    public enum Outcome { Installed, AlreadyCurrent, AppsRunning, EmptyPayload, NoWrite, Failed }

    public sealed record Result(Outcome Outcome, string? Version = null,
        string? Previous = null, string? Detail = null);
}
