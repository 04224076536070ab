using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>AIエージェントの呼び名（1～9人）。マスター画面で直し、空の名前は「AIエージェントn」にする。</summary>
public sealed class AiAgentNames
{
    public const string FileName = "AIエージェント名.json";
    public const int Max = 9;

    /// <summary>
    /// Properties this class does not know are kept here, so Save writes them back unchanged.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalData { get; set; }
    [JsonPropertyName("エージェント")] public List<AiAgentName> Agents { get; set; } = new();

    [JsonIgnore] public int Count => Agents.Count;

    public static string DefaultName(int number) => "AIエージェント" + number;

    /// <summary>無い・読めない・空の時は1人（既定の名前）。</summary>
    public static AiAgentNames Load(string folder)
    {
        AiAgentNames? loaded = null;
        try
        {
            var path = Path.Combine(folder, FileName);
            // A missing file, a file that fails to parse, and a file holding JSON null all end
            // with loaded null. Every exception is swallowed.
            if (File.Exists(path)) loaded = JsonSerializer.Deserialize<AiAgentNames>(File.ReadAllText(path));
        }
        catch (Exception) { }
        loaded ??= new AiAgentNames();
        // This guarantees at least one agent. Load does not cap the count at Max; only Add does.
        if (loaded.Agents.Count == 0) loaded.Add();
        return loaded;
    }

    public void Add()
    {
        // The default name follows position: with 3 agents the new one is "AIエージェント4". At Max (9),
        // nothing is added.
        if (Agents.Count < Max) Agents.Add(new AiAgentName { Name = DefaultName(Agents.Count + 1) });
    }

    /// <summary>最後の一人を外す。一人は必ず残す。</summary>
    public void RemoveLast()
    {
        if (Agents.Count > 1) Agents.RemoveAt(Agents.Count - 1);
    }

    public void Save(string folder)
    {
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        NonDestructiveFile.WriteText(Path.Combine(folder, FileName), json, "AIエージェント名更新前", p =>
        {
            // The written file is read back, and one that deserializes to null throws.
            if (JsonSerializer.Deserialize<AiAgentNames>(File.ReadAllText(p)) is null)
                throw new InvalidDataException("AIエージェント名を確認できませんでした。");
        });
    }
}

public sealed class AiAgentName
{
    [JsonPropertyName("名前")] public string Name { get; set; } = "";
}

/// <summary>いま使うAIエージェントの呼び名。マスターを保存したら読み直す。</summary>
public static class AiAgent
{
    /// <summary>
    /// Until Reload runs, there is a single default name.
    /// </summary>
    public static IReadOnlyList<string> Names { get; private set; } = new[] { AiAgentNames.DefaultName(1) };

    /// <summary>
    /// The list is replaced whole. Load never returns it empty.
    /// </summary>
    public static void Reload(string folder) => Names = AiAgentNames.Load(folder).Agents.Select(x => x.Name).ToList();
}
