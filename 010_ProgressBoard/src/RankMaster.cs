/*
 * Keeps the importance and priority rank tables that are read from and written to a JSON file in a
 * given folder. Load returns the file's contents only when it parses and both lists are non-empty.
 * Otherwise it builds the built-in defaults and tries to save them there. When a file is used, any
 * default importance symbol it lacks is appended in memory, while its own entries are kept as they
 * are. Importances are looked up by symbol ignoring case, and priorities by number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AltaRo;

namespace ProgressBoard;

public sealed class PriorityRankItem
{
    /// <summary>
    /// Priorities are looked up by this number through FindPriority.
    /// </summary>
    [JsonPropertyName("数字")]
    public int Number { get; set; }
    /// <summary>
    /// Collects JSON properties that match no member and writes them back on serialize, so extra
    /// fields in the file survive a Load then Save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
    [JsonPropertyName("名前")]
    public string Name { get; set; } = "";
    [JsonPropertyName("説明")]
    public string Description { get; set; } = "";
    [JsonPropertyName("色")]
    public string Color { get; set; } = "#EFF1F4";
    [JsonPropertyName("文字色")]
    public string TextColor { get; set; } = "#69727E";
}

/// <summary>重要度の一件（記号・名前・説明・色）。優先度の一件と同じ形で、記号で引く。</summary>
public sealed class ImportanceRankItem
{
    [JsonPropertyName("記号")]
    public string Symbol { get; set; } = "";
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
    [JsonPropertyName("名前")]
    public string Name { get; set; } = "";
    [JsonPropertyName("説明")]
    public string Description { get; set; } = "";
    /// <summary>
    /// Unlike PriorityRankItem, the colors default to empty, so an entry that omits them carries no
    /// color.
    /// </summary>
    [JsonPropertyName("色")]
    public string Color { get; set; } = "";
    [JsonPropertyName("文字色")]
    public string TextColor { get; set; } = "";
}
public sealed class RankMaster
{
    public const string FileName = "区分マスタ.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }

    [JsonPropertyName("重要度")]
    public List<ImportanceRankItem> Importances { get; set; } = [];

    [JsonPropertyName("優先度")]
    public List<PriorityRankItem> Priorities { get; set; } = [];

    /// <summary>
    /// Each call builds new items and lists, so callers may change the result without affecting
    /// later calls.
    /// </summary>
    public static RankMaster Default() => new()
    {
        Importances =
        [
            new() { Symbol = "S", Name = "緊急対応", Description = "緊急に対応が必要な案件", Color = "#B42323", TextColor = "#FFFFFF" },
            new() { Symbol = "A", Name = "受注 最重要案件", Description = "受注済みで最重要の案件", Color = "#0B76C4", TextColor = "#FFFFFF" },
            new() { Symbol = "B", Name = "受注予定 重要案件", Description = "受注予定で重要な案件", Color = "#5CA3D6", TextColor = "#FFFFFF" },
            new() { Symbol = "C", Name = "将来の計画", Description = "将来の計画として進める案件", Color = "#D6E9F7", TextColor = "#123A5E" },
            new() { Symbol = "D", Name = "その他", Description = "上記以外の案件", Color = "#EFF1F4", TextColor = "#69727E" }
        ],
        Priorities =
        [
            new() { Number = 1, Name = "一両日中", Description = "一両日中", Color = "#123A5E", TextColor = "#FFFFFF" },
            new() { Number = 2, Name = "一週間以内", Description = "一週間以内", Color = "#0B76C4", TextColor = "#FFFFFF" },
            new() { Number = 3, Name = "今月中", Description = "今月中", Color = "#A9CFEC", TextColor = "#123A5E" },
            new() { Number = 4, Name = "急がない", Description = "急がない", Color = "#EFF1F4", TextColor = "#69727E" }
        ]
    };

    public static RankMaster Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<RankMaster>(File.ReadAllText(path));
                // A file with either list empty counts as unusable and falls through to the
                // defaults, which are then saved over it.
                if (loaded is not null && loaded.Importances is { Count: > 0 } && loaded.Priorities is { Count: > 0 }) return EnsureCurrentImportanceSet(loaded);
            }
        }
        catch (Exception) { }
        // Any read or parse failure swallowed above is handled the same way as a missing file.
        var created = Default();
        // A failed save is ignored, so Load still returns a usable master in a folder it cannot
        // write to.
        try { created.Save(folder); } catch (Exception) { }
        return created;
    }
    private static RankMaster EnsureCurrentImportanceSet(RankMaster loaded)
    {
        // Example: a file with only S, A and B gets C and D appended with their default text and
        // colors. An existing "s" counts as S because FindImportance ignores case. Nothing is
        // saved here.
        foreach (var defaultRank in Default().Importances)
            if (loaded.FindImportance(defaultRank.Symbol) is null)
                loaded.Importances.Add(new ImportanceRankItem
                {
                    Symbol = defaultRank.Symbol,
                    Name = defaultRank.Name,
                    Description = defaultRank.Description,
                    Color = defaultRank.Color,
                    TextColor = defaultRank.TextColor
                });
        return loaded;
    }
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName); var next = JsonSerializer.Serialize(this, Json);
        // The callback re-reads the written path and throws InvalidDataException if it
        // deserializes to null.
        NonDestructiveFile.WriteText(path, next, "重要度優先度マスタ更新前", p =>
        {
            if (JsonSerializer.Deserialize<RankMaster>(File.ReadAllText(p), Json) is null) throw new InvalidDataException("重要度・優先度マスタを確認できませんでした。");
        });
    }
    /// <summary>
    /// Returns null when no symbol matches; with duplicate symbols the first in list order wins.
    /// </summary>
    public ImportanceRankItem? FindImportance(string symbol) => Importances.FirstOrDefault(x => string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns null for an unknown number; the first entry with a duplicate number wins.
    /// </summary>
    public PriorityRankItem? FindPriority(int number) => Priorities.FirstOrDefault(x => x.Number == number);
}
