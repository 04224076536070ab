/*
 * Represents one chat message attached to a task, stored as JSON with Japanese keys. Unknown keys
 * are kept in AdditionalData. Besides the stored fields, it offers a check for whether a given
 * person still owes a reply, and a factory that stamps new messages with the current time.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AltaRo;

namespace ProgressBoard;

public sealed class ChatMessage
{
    [JsonPropertyName("日時")]
    public string At { get; set; } = "";

    [JsonPropertyName("発言者")]
    public string Speaker { get; set; } = "";

    [JsonPropertyName("本文")]
    public string Text { get; set; } = "";

    // 返信を求める場合の宛先
    [JsonPropertyName("返信を求める人")]
    public string ReplyFrom { get; set; } = "";

    // 返信の期限
    [JsonPropertyName("返信の期限")]
    public string ReplyBy { get; set; } = "";

    // 返した人
    [JsonPropertyName("返した人")]
    public List<string> RepliedBy { get; set; } = new();

    [JsonPropertyName("要返信")]
    public bool NeedsReply { get; set; }

    [JsonPropertyName("返事の種類")]
    public string ReplyKind { get; set; } = "";
    [JsonExtensionData]
    public Dictionary<string,JsonElement>? AdditionalData { get; set; }

    // 発言者が AI の名前かどうか
    [JsonIgnore]
    public bool IsAiSpeaker => NwsNames.IsAiName(Speaker, "共通");

    [JsonIgnore]
    public bool IsKing => IsAiSpeaker;

    // この人の返信を待っている発言かどうか
    public bool WaitingFor(string person)
    {
        // A message waits for person only when all four conditions hold. It needs a reply, person
        // is not its speaker, ReplyFrom is empty (anyone may answer) or names person, and person
        // is not yet in RepliedBy. Every name is compared trimmed and case-sensitively, so " Sato"
        // matches "Sato" but "sato" does not. A null RepliedBy counts as nobody having replied.
        return NeedsReply
            && !string.Equals(Speaker?.Trim(), person?.Trim(), StringComparison.Ordinal)
            && (ReplyFrom.Length == 0
                || string.Equals(ReplyFrom.Trim(), person?.Trim(), StringComparison.Ordinal))
            && !(RepliedBy ?? new List<string>()).Any(x =>
                string.Equals(x?.Trim(), person?.Trim(), StringComparison.Ordinal));
    }

    // 現在の日時で新しい発言を作ります。
    public static ChatMessage New(string speaker, string text)
    {
        // The At stamp is local time to the minute, in the same format TaskData.Touch writes. A
        // null text is stored as empty. Reply fields keep their defaults, so a new message never
        // needs a reply.
        return new ChatMessage
        {
            At = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            Speaker = speaker,
            Text = text ?? "",
        };
    }
}
