/*
 * Holds one question-and-answer card on a help page, placed by percentages and read from JSON
 * under Japanese keys. JSON fields the type does not declare are kept in AdditionalData and
 * written back on save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>質問と答え１枚。</summary>
public sealed class HelpAnswer {
    /// <summary>位置。左から何％。</summary>
    [JsonPropertyName("左")]
    public double LeftPercent { get; set; }

    /// <summary>位置。上から何％。</summary>
    [JsonPropertyName("上")]
    public double TopPercent { get; set; }

    /// <summary>日付。</summary>
    [JsonPropertyName("日付")]
    public string Date { get; set; } = "";

    [JsonPropertyName("聞かれたこと")]
    public string Question { get; set; } = "";

    [JsonPropertyName("答え")]
    public string Answer { get; set; } = "";

    /// <summary>型に書いていない列は、ここでは捌かずにそのまま持つ。</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}
