/*
 * Finds the development root by walking up to a marker file, then collects every report file found
 * at a docs/画面の指摘/画面の指摘.json path beneath it, skipping build, output and copy folders. Load reads
 * the 報告 array from each file, groups the reports by application name, drops repeated receipts and
 * orders everything for display. Snapshot and AllReportFilesReadable use the same file discovery,
 * so comparing two snapshots or checking readability covers exactly the files Load would read.
 * Each step that reads files returns an empty or negative result instead of throwing.
 */
namespace JalvoVo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

public static class ImproveBoardReader {
    /// <summary>
    /// Path tail a report file must end with, checked from the file name upward by IsReportPath.
    /// </summary>
    private static readonly string[] ReportPathParts =
        { "docs", "画面の指摘", "画面の指摘.json" };

    public static string FindDevelopmentRoot(string startPath) {
        DirectoryInfo directory = new DirectoryInfo(Path.GetFullPath(startPath));
        // A start path that is not an existing directory, such as a file path, starts the search
        // from its parent instead.
        if (!directory.Exists && directory.Parent != null) {
            directory = directory.Parent;
        }

        while (directory != null) {
            if (File.Exists(Path.Combine(directory.FullName, "BRILEVIO_AI_開発中.txt"))) {
                return directory.FullName;
            }
            directory = directory.Parent;
        }
        // Null means no ancestor holds the marker file; LoadFromBaseDirectory turns that into an
        // empty catalog.
        return null;
    }

    public static IReadOnlyList<string> FindReportFiles(string developmentRoot) {
        if (!Directory.Exists(developmentRoot)) { return Array.Empty<string>(); }
        try {
            return Directory.EnumerateFiles(developmentRoot, "画面の指摘.json", SearchOption.AllDirectories)
                .Where(IsReportPath)
                .Where(x => !写しである(x))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        } catch (Exception) {
            // Any failure during enumeration, such as an inaccessible subfolder, yields no files
            // at all rather than a partial list.
            return Array.Empty<string>();
        }
    }

    public static string Snapshot(string developmentRoot) {
        return string.Join("|", FindReportFiles(developmentRoot).Select(path => {
            try {
                FileInfo info = new FileInfo(path);
                // Length and write ticks change when a file is rewritten, so two snapshots differ
                // if any report file was added, removed or modified.
                return path + ":" + info.Length + ":" + info.LastWriteTimeUtc.Ticks;
            } catch {
                return path + ":unreadable";
            }
        }));
    }

    public static bool AllReportFilesReadable(string developmentRoot) {
        foreach (string file in FindReportFiles(developmentRoot)) {
            try {
                // Sharing ReadWrite and Delete lets the file be opened while another process is
                // still writing or replacing it.
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (JsonDocument document = JsonDocument.Parse(stream)) {
                    JsonElement root;
                    // A file that parses but lacks a 報告 array counts as unreadable; with no report
                    // files the method returns true.
                    if (!document.RootElement.TryGetProperty("報告", out root) || root.ValueKind != JsonValueKind.Array) {
                        return false;
                    }
                }
            } catch {
                return false;
            }
        }
        return true;
    }

    public static ImproveBoardCatalog LoadFromBaseDirectory(string baseDirectory) {
        string root = FindDevelopmentRoot(baseDirectory);
        return root == null ? Empty() : Load(root);
    }

    public static ImproveBoardCatalog Load(string developmentRoot) {
        Dictionary<string, List<ImproveBoardItem>> grouped = new Dictionary<string, List<ImproveBoardItem>>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (string file in FindReportFiles(developmentRoot)) {
            string appName = ApplicationNameFromPath(file);
            foreach (ScreenReport report in ReadReports(file)) {
                // A report's own App value, trimmed, overrides the folder-derived name; groups
                // match case-insensitively.
                string key = string.IsNullOrWhiteSpace(report.App) ? appName : report.App.Trim();
                List<ImproveBoardItem> list;
                if (!grouped.TryGetValue(key, out list)) {
                    list = new List<ImproveBoardItem>();
                    grouped.Add(key, list);
                }
                ImproveBoardItem item = new ImproveBoardItem {
                    ApplicationName = key,
                    ReportFolder = Path.GetDirectoryName(file),
                    Report = report,
                    State = Classify(report)
                };
                // The same application and ReceiptKey pair is kept only once, so the first file in
                // ordinal path order wins.
                if (keys.Add(key + "|" + item.ReceiptKey)) { list.Add(item); }
            }
        }
        var apps = grouped
            .OrderBy(x => x.Key, StringComparer.CurrentCulture)
            .Select(x => new ImproveBoardApplication {
                Name = x.Key,
                Items = x.Value
                    .OrderByDescending(i => SortKey(i.Report), StringComparer.Ordinal)
                    .ThenByDescending(i => i.Id, StringComparer.Ordinal)
                    .ToList()
            })
            .ToList();
        return new ImproveBoardCatalog { Applications = apps };
    }

    public static ImproveBoardState Classify(ScreenReport report) {
        var notes = report.Notes ?? new List<ReportNote>();
        // Example: notes [checked, unchecked with a reply and Fixed] skip this step; the active
        // list holds only the second note and reaches WaitingForReview. No notes at all gives
        // Unhandled.
        if (notes.Count > 0 && notes.All(x => x.BossChecked)) { return ImproveBoardState.Done; }
        var active = notes.Where(x => !x.BossChecked).ToList();
        if (active.Count == 0 || active.Any(x => string.IsNullOrWhiteSpace(x.KingReply))) { return ImproveBoardState.Unhandled; }
        if (active.All(x => x.Fixed)) { return ImproveBoardState.WaitingForReview; }
        return ImproveBoardState.WaitingForGo;
    }

    private static bool 写しである(string path) {
        // Splits on both separator kinds so a folder named bin, obj, 一時保存 or ending in _旧版
        // anywhere in the path excludes the file.
        return path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(x => x.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
                      x.Equals("obj", StringComparison.OrdinalIgnoreCase) ||
                      x.StartsWith(".build", StringComparison.OrdinalIgnoreCase) ||
                      x.StartsWith(".publish", StringComparison.OrdinalIgnoreCase) ||
                      x.StartsWith(".release", StringComparison.OrdinalIgnoreCase) ||
                      x.StartsWith(".ace-", StringComparison.OrdinalIgnoreCase) ||
                      x.StartsWith(".verify", StringComparison.OrdinalIgnoreCase) ||
                      x.Equals("一時保存", StringComparison.Ordinal) ||
                      x.EndsWith("_旧版", StringComparison.Ordinal));
    }

    private static ImproveBoardCatalog Empty() {
        return new ImproveBoardCatalog { Applications = Array.Empty<ImproveBoardApplication>() };
    }

    private static string SortKey(ScreenReport report) {
        return string.IsNullOrWhiteSpace(report.When) ? report.Id : report.When;
    }

    private static bool IsReportPath(string file) {
        string current = file;
        // For root/App/docs/画面の指摘/画面の指摘.json, the file name, then its folder, then docs must match
        // in turn.
        for (int i = ReportPathParts.Length - 1; i >= 0; i--) {
            if (!string.Equals(Path.GetFileName(current), ReportPathParts[i], StringComparison.OrdinalIgnoreCase)) { return false; }
            current = Path.GetDirectoryName(current);
        }
        return true;
    }

    private static string ApplicationNameFromPath(string file) {
        // The folder two levels above the report folder, App in the example path, names the
        // application.
        DirectoryInfo app = new FileInfo(file).Directory?.Parent?.Parent;
        return app?.Name ?? "名前のないアプリ";
    }

    private static System.Collections.Generic.IEnumerable<ScreenReport> ReadReports(string file) {
        JsonDocument document;
        try {
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                // Parsing sits in its own try because C# forbids yield return inside a try that
                // has a catch clause.
                document = JsonDocument.Parse(stream);
            }
        } catch (Exception) {
            yield break;
        }
        using (document) {
            JsonElement root;
            if (!document.RootElement.TryGetProperty("報告", out root) || root.ValueKind != JsonValueKind.Array) { yield break; }
            foreach (JsonElement v in root.EnumerateArray()) {
                ScreenReport report = null;
                try { report = JsonSerializer.Deserialize<ScreenReport>(v); } catch (Exception) { }
                if (report == null) { continue; }
                ScreenReportBook one = new ScreenReportBook { Items = new List<ScreenReport> { report } };
                // Each report is normalized alone in a one-item book, so one report that fails is
                // skipped without losing the others.
                try { one.Normalize(); } catch (Exception) { continue; }
                yield return report;
            }
        }
    }
}
