/*
 * Represents one work-plan entry inside a task: a person, their dates, a role and a note. Unknown
 * JSON keys are kept in AdditionalData so they are written back unchanged on save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

// 残件の中に持つ作業予定です（人・日付・役割）。
public sealed class WorkPlan
{
    [JsonPropertyName("人")]
    public string Member { get; set; } = "";

    [JsonPropertyName("日付")]
    public List<string> Dates { get; set; } = new();

    [JsonPropertyName("役割")]
    public string Role { get; set; } = "";

    [JsonPropertyName("メモ")]
    public string Note { get; set; } = "";

    [JsonPropertyName("入れた日時")]
    public string CreatedAt { get; set; } = "";

    // 新しい欄を消さないため、知らない欄もここに保ちます。
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}
