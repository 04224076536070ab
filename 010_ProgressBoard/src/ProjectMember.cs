/*
 * Represents one project participant in JSON: a shared user ID and display name, with unknown keys
 * kept for rewriting.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

// プロジェクトの参加者です。
public sealed class ProjectMember
{
    [JsonPropertyName("共通利用者ID")]
    public int CommonUserId { get; set; }

    [JsonPropertyName("表示名")]
    public string DisplayName { get; set; } = "";

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}
