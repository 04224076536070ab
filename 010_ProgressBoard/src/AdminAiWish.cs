/*
 * Holds one admin wish in JSON with Japanese property names. A record without 使う loads as enabled,
 * because Enabled defaults to true. Unknown properties are kept in Extra and written back, so
 * saving does not drop them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>管理者がAIの動き方に加えるお願い。読み込んだときの未知の項目は Extra に残し、書くときにそのまま戻す。</summary>
public sealed class AdminAiWish
{
    /// <summary>もとの文があれば、言い換えたお願いである。</summary>
    [JsonIgnore]
    public bool 言い換えた => Original.Trim().Length > 0;

    /// <summary>未知の項目。捨てずに書き戻す。</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonPropertyName("お願い")]
    public string Text { get; set; } = "";

    [JsonPropertyName("もとの文")]
    public string Original { get; set; } = "";

    [JsonPropertyName("AIの返事")]
    public string Answer { get; set; } = "";

    [JsonPropertyName("入れた人")]
    public string By { get; set; } = "";

    [JsonPropertyName("入れた日時")]
    public string At { get; set; } = "";

    [JsonPropertyName("使う")]
    public bool Enabled { get; set; } = true;
}
