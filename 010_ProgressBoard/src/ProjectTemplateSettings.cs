/*
 * Keeps named combinations of progress step IDs in a JSON file inside a given folder, ranks them
 * by use count, and narrows their step IDs to the steps that are currently active. LoadWithStatus
 * reads the file if it exists, or creates it from five built-in defaults. On failure it returns
 * defaults flagged as temporary, with a message saying saving is unavailable. Use increments a
 * count and saves through TrySave, which swallows errors. SaveStrict lets errors propagate. Both
 * save methods write through NonDestructiveFile and then check that the written file deserializes.
 */
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

public sealed class ProjectTemplateSettings
{
    public const int TopCount = 10;
    public const string FileName = "組み合わせ.json";

    /// <summary>
    /// Unknown JSON properties land here, so loading and saving again does not drop them.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalData { get; set; }
    [JsonPropertyName("組み合わせ")] public List<ProjectTemplate> Templates { get; set; } = new();

    public static ProjectTemplateSettings Default() => new()
    {
        Templates =
        {
            new ProjectTemplate { Id = "order-full", Name = "受注（フル）", StepIds = new List<string> { "base", "spec", "ui", "code", "test" }, Order = 1 },
            new ProjectTemplate { Id = "development-without-ui", Name = "画面なしの開発", StepIds = new List<string> { "base", "spec", "code", "test" }, Order = 2 },
            new ProjectTemplate { Id = "revision", Name = "改修・手直し", StepIds = new List<string> { "base", "code", "test" }, Order = 3 },
            new ProjectTemplate { Id = "research", Name = "調査・検討だけ", StepIds = new List<string> { "base", "spec" }, Order = 4 },
            new ProjectTemplate { Id = "information-only", Name = "まず情報だけ集める", StepIds = new List<string> { "base" }, Order = 5 }
        }
    };

    /// <summary>純粋に使用回数優先、同順位で保存済み順序へ決める。</summary>
    public IReadOnlyList<ProjectTemplate> Top(int count = TopCount) => Templates.OrderByDescending(x => x.UsedCount).ThenBy(x => x.Order).Take(Math.Max(0, count)).ToList();

    /// <summary>現在有効な進捗項目ID集合と交差し、原本順序を保った計算対象IDを返す。</summary>
    public static IReadOnlyList<string> UsableStepIds(ProjectTemplate template, ProgressStepSettings stepSettings)
    {
        // The comparison ignores case and the result keeps the template's order and casing. For
        // example, template steps ["base","spec","ui"] with active IDs "BASE" and "ui" give
        // ["base","ui"].
        var active = stepSettings.ActiveSteps.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return template.StepIds.Where(active.Contains).ToList();
    }


    /// <summary>
    /// When IsTemporary is true, Value holds the defaults and does not reflect the file, and
    /// UserMessage explains why.
    /// </summary>
    public sealed record LoadResult(ProjectTemplateSettings Value, bool IsTemporary, string UserMessage);

    public static LoadResult LoadWithStatus(string folder, Func<string, string>? readText = null)
    {
        var path = Path.Combine(folder, FileName);
        // Only the read can be replaced; File.Exists still checks the real path.
        readText ??= File.ReadAllText;
        try
        {
            if (File.Exists(path))
            {
                var x = JsonSerializer.Deserialize<ProjectTemplateSettings>(readText(path));
                // A null result or a null template list, such as an explicit JSON null, is treated
                // like a read failure and falls through to the temporary defaults.
                return x?.Templates is not null ? new LoadResult(x, false, "") : throw new InvalidDataException("組み合わせマスタの内容を確認できませんでした。");
            }
        }
        catch (Exception) { return new(Default(), true, "★組み合わせマスタを読み込めないため、既定値を仮表示しています。保存はできません。原本を管理者が確認してから［再度開く］をお試しください。"); }
        // This point is reached only when the file does not exist, so the defaults are written out
        // as the new file.
        var created = Default();
        try
        {
            // SaveStrict is used so that a failed creation is reported as temporary rather than
            // silently ignored.
            SaveStrict(folder, created);
            return new(created, false, "");
        }
        catch (Exception) { return new(created, true, "★組み合わせマスタを準備できないため、既定値を仮表示しています。保存はできません。保存先を管理者が確認してから［再度開く］をお試しください。"); }
    }

    /// <summary>
    /// The temporary flag and the message are dropped, so callers cannot tell the defaults from
    /// saved data.
    /// </summary>
    public static ProjectTemplateSettings Load(string folder) => LoadWithStatus(folder).Value;
    public static void TrySave(string folder, ProjectTemplateSettings settings)
    {
        try
        {
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // The callback reads back the written path and throws if the content deserializes to
            // null. Any exception is swallowed, so the caller gets no sign of whether the save
            // worked.
            NonDestructiveFile.WriteText(Path.Combine(folder, FileName), json, "プロジェクト雛形更新前", p => { if (JsonSerializer.Deserialize<ProjectTemplateSettings>(File.ReadAllText(p)) is null) throw new InvalidDataException("プロジェクト雛形を確認できませんでした。"); });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// This does the same as TrySave, but exceptions reach the caller, which lets LoadWithStatus
    /// detect that the file could not be created.
    /// </summary>
    public static void SaveStrict(string folder, ProjectTemplateSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        NonDestructiveFile.WriteText(Path.Combine(folder, FileName), json, "プロジェクト雛形更新前", p => { if (JsonSerializer.Deserialize<ProjectTemplateSettings>(File.ReadAllText(p)) is null) throw new InvalidDataException("プロジェクト雛形を確認できませんでした。"); });
    }

    public void Use(string id, string folder)
    {
        // The ID match ignores case, and with duplicate IDs only the first is counted. An unknown
        // ID changes nothing and saves nothing.
        var t = Templates.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (t is null) return;
        // The count rises in memory even if the following save fails.
        t.UsedCount++;
        TrySave(folder, this);
    }
}

public sealed class ProjectTemplate
{
    [JsonPropertyName("ID")] public string Id { get; set; } = "";
    [JsonPropertyName("名前")] public string Name { get; set; } = "";
    [JsonPropertyName("進捗項目ID")] public List<string> StepIds { get; set; } = new();
    [JsonPropertyName("使用回数")] public int UsedCount { get; set; }
    /// <summary>
    /// Breaks ties when use counts are equal; lower values rank first.
    /// </summary>
    [JsonPropertyName("並び順")] public int Order { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}
