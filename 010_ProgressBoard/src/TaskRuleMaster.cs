using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>
/// タスクを頼む時の決まり（タスクの決まり.json、data.json と同じ共有フォルダ）。無ければ既定の決まり。
/// </summary>
public sealed class TaskRuleMaster
{
    public const string FileName = "タスクの決まり.json";

    private static TaskRuleMaster? current;

    /// <summary>いまの決まり。初めて使う時に読む。</summary>
    public static TaskRuleMaster Current
    {
        get => current ??= Load(null);
        set => current = value;
    }

    /// <summary>片付いていないタスクの件数に上限を設けるか。</summary>
    [JsonPropertyName("上限を設ける")] public bool HasLimit { get; set; } = true;
    /// <summary>一人（頼む人と頼まれる人の組）あたりの上限。</summary>
    [JsonPropertyName("一人あたりの上限")] public int PerPersonLimit { get; set; } = 10;
    /// <summary>緊急タスクの上限（0 以下なら上限なし）。</summary>
    [JsonPropertyName("緊急の上限")] public int UrgentLimit { get; set; } = 3;
    /// <summary>上限をプロジェクトごとに数えるか。</summary>
    [JsonPropertyName("プロジェクトごとに数える")] public bool CountPerProject { get; set; }
    /// <summary>上限に当たった時、管理者の判断を求められるか。</summary>
    [JsonPropertyName("管理者に頼める")] public bool CanAskAdmin { get; set; } = true;
    [JsonPropertyName("区分は必ず")] public bool RankRequired { get; set; } = true;
    [JsonPropertyName("期限は必ず")] public bool DueRequired { get; set; } = true;

    [JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalData { get; set; }

    /// <summary>決まりを読む。無い・読めない時は既定。</summary>
    public static TaskRuleMaster Load(string? path)
    {
        try
        {
            var file = path ?? AltaRo.NwsPaths.SharedFile("プロジェクト管理", FileName);
            if (File.Exists(file)) return JsonSerializer.Deserialize<TaskRuleMaster>(File.ReadAllText(file)) ?? new TaskRuleMaster();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new TaskRuleMaster();
    }
}
