/*
 * Holds one numbered note drawn as a circle over a screen image, placed by percentages and read
 * from JSON; undeclared fields are kept.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>札１枚。画像の上に置く注意書き。</summary>
public sealed class HelpTag {
    /// <summary>番号。</summary>
    [JsonPropertyName("番号")]
    public int Number { get; set; }

    /// <summary>札の言葉（短く）。</summary>
    [JsonPropertyName("言葉")]
    public string Word { get; set; } = "";

    /// <summary>丸の位置。左から何％。</summary>
    [JsonPropertyName("左")]
    public double LeftPercent { get; set; }

    /// <summary>丸の位置。上から何％。</summary>
    [JsonPropertyName("上")]
    public double TopPercent { get; set; }

    /// <summary>
    /// A word longer than 20 characters becomes its first 19 plus an ellipsis, so at most 20
    /// characters are shown.
    /// </summary>
    [JsonIgnore]
    public string ShortWord => Word.Length > 20 ? Word[..19] + "…" : Word;

    /// <summary>型に書いていない列は捨てずに残しておく。</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}
