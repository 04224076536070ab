/*
 * Loads help pages for screens from JSON files in a folder found by walking up from the app
 * directory. LoadAll passes each file to LoadOne, which fills a missing name from the file name,
 * cleans the tag list and points ImagePath at a PNG with the same base name. Pages are then
 * ordered by Order and Name. IsImageStale compares that PNG's write time with its source files.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>画面の札ブック。</summary>
public sealed class HelpPage {
    /// <summary>札ブックを置くフォルダ名。</summary>
    public const string FolderName = "使い方";

    public const int MaxTags = 9;
    public const int MaxTagLength = 20;

    /// <summary>
    /// A page with no order in its JSON keeps int.MaxValue and so sorts after every numbered page.
    /// </summary>
    [JsonPropertyName("順番")]
    public int Order { get; set; } = int.MaxValue;

    [JsonPropertyName("画面の名前")]
    public string Name { get; set; } = "";

    [JsonPropertyName("ひとこと")]
    public string Lead { get; set; } = "";

    [JsonPropertyName("札")]
    public List<HelpTag> Tags { get; set; } = new();

    [JsonPropertyName("質問と答え")]
    public List<HelpAnswer> Answers { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }

    // 以下は読み込み時にだけ入る（ファイルには書かない）

    [JsonIgnore]
    public string ImagePath { get; set; } = "";

    /// <summary>
    /// This checks the disk on every read rather than caching the result.
    /// </summary>
    [JsonIgnore]
    public bool HasImage => ImagePath.Length > 0 && File.Exists(ImagePath);

    /// <summary>使い方フォルダを、起点のフォルダから上へ順に探す。</summary>
    public static string? FindFolder(string? startFrom = null) {
        var dir = new DirectoryInfo(startFrom ?? AppContext.BaseDirectory);
        // Checks the start folder first, then each parent up to the root. The nearest match wins,
        // and null means no folder was found.
        for (var d = dir; d is not null; d = d.Parent) {
            var candidate = Path.Combine(d.FullName, FolderName);
            if (Directory.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static IReadOnlyList<HelpPage> LoadAll(string? folder = null) {
        folder ??= FindFolder();
        if (folder is null || !Directory.Exists(folder)) return Array.Empty<HelpPage>();

        var raw = new List<HelpPage>();
        foreach (var json in Directory.GetFiles(folder, "*.json")
                                       .OrderBy(x => x, StringComparer.Ordinal)) {
            // A file that cannot be read or parsed yields null and is skipped, so one bad file
            // does not stop the others from loading.
            var page = LoadOne(json);
            if (page is not null) raw.Add(page);
        }
        return [.. raw.OrderBy(p => p.Order).ThenBy(p => p.Name, StringComparer.Ordinal)];
    }

    public static HelpPage? LoadOne(string jsonPath) {
        try {
            var page = JsonSerializer.Deserialize<HelpPage>(File.ReadAllText(jsonPath));
            if (page is null) return null;
            if (page.Name.Length == 0)
                page.Name = Path.GetFileNameWithoutExtension(jsonPath);
            // Blank or whitespace-only tags are dropped before the cap is applied, so 12 tags with
            // 2 blank leave 10, which are cut to 9.
            page.Tags = page.Tags.Where(t => t.Word.Trim().Length > 0).Take(MaxTags).ToList();
            page.ImagePath = Path.ChangeExtension(jsonPath, ".png");
            return page;
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>元の図が、作った画像より新しいか。新しければ「画像を作り直して」の印を出す。</summary>
    public static bool IsImageStale(string jsonPath, IEnumerable<string> sourceFiles) {
        var png = Path.ChangeExtension(jsonPath, ".png");
        // A missing PNG always counts as stale. Listed source files that do not exist are ignored.
        if (!File.Exists(png)) return true;
        var taken = File.GetLastWriteTimeUtc(png);
        return sourceFiles.Any(s => File.Exists(s) && File.GetLastWriteTimeUtc(s) > taken);
    }
}
