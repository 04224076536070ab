/*
 * Root of data.json; its Japanese JSON names map onto these properties, and both version strings
 * read as empty when absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>
/// data.json の中身。知らない欄（階層・AI などの拡張）は AdditionalData に保ち、そのまま書き戻す。
/// </summary>
public sealed class BoardData
{
    [JsonPropertyName("版")]
    public string DataVersion { get; set; } = "";

    /// <summary>これより古いアプリでは開かない（空なら制限なし）。</summary>
    [JsonPropertyName("これより古いアプリは使えない")]
    public string MinimumApp { get; set; } = "";

    /// <summary>
    /// Projects is an empty list, not null, when the key is missing.
    /// </summary>
    [JsonPropertyName("プロジェクト")]
    public List<ProjectData> Projects { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}
