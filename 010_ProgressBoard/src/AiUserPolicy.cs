/*
 * Per-user AI policy serialized with System.Text.Json. Its defaults turn on six supports, a daily
 * limit of 30 and an hours string. JsonExtensionData keeps any JSON properties the class doesn't
 * declare, so they survive a read-then-write round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

public sealed class AiUserPolicy
{
    public string Schema { get; set; } = "brilevio/pm-ai-user-policy/v1";
    public int Version { get; set; }
    public int UserId { get; set; }
    public bool Enabled { get; set; } = true;
    public HashSet<string> Supports { get; set; } = ["説明", "次操作", "エラー説明", "検索支援", "入力下書き", "要約"];
    public string Scope { get; set; } = "担当・参加プロジェクトのみ";
    public bool AllowAuthorizedAttachments { get; set; } = true;
    public bool AllowExternalProvider { get; set; }
    public int DailyLimit { get; set; } = 30;
    public string AvailableHours { get; set; } = "06:00～22:00";
    public DateTimeOffset UpdatedAt { get; set; }
    public string UpdatedBy { get; set; } = "";
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
