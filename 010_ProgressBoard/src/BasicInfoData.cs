/*
 * Maps a project's basic info record to and from JSON under Japanese keys, keeping unknown keys in
 * AdditionalData so they survive a save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

public sealed class BasicInfoData
{
    [JsonPropertyName("基本情報ID")]
    public Guid BasicInfoId { get; set; }

    [JsonPropertyName("プロジェクトID")]
    public Guid ProjectId { get; set; }

    [JsonPropertyName("作成者利用者ID")]
    public int CreatorUserId { get; set; }

    [JsonPropertyName("概要")]
    public string Summary { get; set; } = "";

    [JsonPropertyName("公開利用者ID")]
    public List<int> PublishedMemberUserIds { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }

    /// <summary>
    /// Zero or negative IDs are always refused, so a default CreatorUserId of 0 never grants
    /// access. Any other ID may read if it is the creator or appears in the published list.
    /// </summary>
    public bool CanRead(int actorUserId) =>
        actorUserId > 0 && (actorUserId == CreatorUserId || PublishedMemberUserIds.Contains(actorUserId));
}
