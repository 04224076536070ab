/*
 * Keeps, for each person, an ordered list of at most ten project names in a shared JSON file,
 * storing display order only. Load returns an empty instance when the file is missing or not valid
 * JSON; MoveToTop and Remove change the lists in memory, and Save writes them back. Keys are
 * trimmed person names, and a blank name maps to one common key. SortKey turns a 1-based rank into
 * a sort value that puts unranked projects last.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AltaRo;

namespace ProgressBoard;

/// <summary>個人の並び。表示順だけを保存する。</summary>
public sealed class PersonalOrder {
    public const string FileName = "個人の並び.json";
    public const int Maximum = 10;

    private static readonly JsonSerializerOptions WriteOptions = new() {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    [JsonPropertyName("並び")] public Dictionary<string, List<string>> Orders { get; set; } = [];
    /// <summary>
    /// Unknown top-level properties are collected here and written back by Save, so they survive a
    /// load and save round trip.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalData { get; set; }

    public static string PathOf() => NwsPaths.SharedFile("プロジェクト管理", FileName);

    public static PersonalOrder Load() {
        string path = PathOf();
        if (!File.Exists(path)) return new PersonalOrder();
        // A JSON literal null also yields an empty instance. Only JsonException is caught, so I/O
        // errors reach the caller.
        try { return JsonSerializer.Deserialize<PersonalOrder>(File.ReadAllText(path)) ?? new PersonalOrder(); }
        catch (JsonException) { return new PersonalOrder(); }
    }

    public void Save() => File.WriteAllText(PathOf(), JsonSerializer.Serialize(this, WriteOptions));

    /// <summary>
    /// Returns the stored list itself when one exists, so changes a caller makes to it change
    /// Orders. Otherwise it returns a new empty list that is not stored.
    /// </summary>
    public List<string> Of(string person) => Orders.TryGetValue(Key(person), out var items) ? items : [];

    public void MoveToTop(string person, string projectName) {
        if (string.IsNullOrWhiteSpace(projectName)) return;
        string key = Key(person);
        List<string> items = Orders.TryGetValue(key, out var current) ? current : [];
        // Removing before inserting keeps each name at most once, e.g. [A, B, C] with B moved
        // becomes [B, A, C].
        items.RemoveAll(x => string.Equals(x, projectName, StringComparison.Ordinal));
        items.Insert(0, projectName);
        // With ten names and a new one inserted, the count reaches 11 and the tenth of the
        // previous names is dropped.
        if (items.Count > Maximum) items = items.Take(Maximum).ToList();
        Orders[key] = items;
    }

    public void Remove(string person, string projectName) {
        string key = Key(person);
        // A person with no stored list is left unchanged; no empty entry is created.
        if (!Orders.TryGetValue(key, out var items)) return;
        items.RemoveAll(x => string.Equals(x, projectName, StringComparison.Ordinal));
        Orders[key] = items;
    }

    public int? RankOf(string person, string projectName) {
        int index = Of(person).FindIndex(x => string.Equals(x, projectName, StringComparison.Ordinal));
        return index < 0 ? null : index + 1;
    }

    public int Remaining(string person) => Math.Max(0, Maximum - Of(person).Count);
    private static string Key(string person) => string.IsNullOrWhiteSpace(person) ? "みんな" : person.Trim();
    /// <summary>
    /// Unranked projects get int.MaxValue so an ascending sort places them after every ranked one.
    /// </summary>
    public int SortKey(string person, string projectName) => RankOf(person, projectName) ?? int.MaxValue;
}
