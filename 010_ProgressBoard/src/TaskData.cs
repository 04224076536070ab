/*
 * Represents one remaining task of a project, stored as JSON with Japanese keys. It holds its work
 * plans and chat, and keeps unknown keys in AdditionalData. Handle dates exist in two forms: a
 * single legacy HandleDate and a HandleDates list. The helpers read the list first and move the
 * legacy value into it before changing anything.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

public sealed class TaskData
{
    [JsonPropertyName("ID")]
    public string Id { get; set; } = "";

    [JsonPropertyName("件名")]
    public string Subject { get; set; } = "";

    [JsonPropertyName("状態")]
    public string Status { get; set; } = "";

    [JsonPropertyName("内容")]
    public string Detail { get; set; } = "";

    [JsonPropertyName("担当")]
    public string Assignee { get; set; } = "";

    [JsonPropertyName("頼んだ人")]
    public string RequestedBy { get; set; } = "";

    [JsonPropertyName("見る人")]
    public List<string> Watchers { get; set; } = new();

    [JsonPropertyName("区分")]
    public string Rank { get; set; } = "";

    [JsonPropertyName("期限")]
    public string DueDate { get; set; } = "";

    // 対応日（旧形式の1件）
    [JsonPropertyName("対応日")]
    public string HandleDate { get; set; } = "";

    // 対応日の一覧
    [JsonPropertyName("対応日の一覧")]
    public List<string> HandleDates { get; set; } = new();

    /// <summary>
    /// Uses the list after dropping blanks, trimming, and removing exact duplicates. Only when
    /// nothing is left does it fall back to the trimmed legacy HandleDate, or to an empty list.
    /// </summary>
    public IReadOnlyList<string> HandleDatesOrLegacy() =>
        (HandleDates ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.Ordinal).ToList() is var dates && dates.Count > 0
        ? dates
        : (string.IsNullOrWhiteSpace(HandleDate) ? new List<string>() : new List<string> { HandleDate.Trim() });

    /// <summary>
    /// Rejects blank values and dates already present. Before the first add, the legacy date is
    /// copied into the list, because once the list has entries the legacy value is no longer read
    /// and would otherwise vanish.
    /// </summary>
    public bool AddHandleDate(string value)
    {
        value = value?.Trim() ?? "";
        if (value.Length == 0 || HandleDatesOrLegacy().Contains(value, StringComparer.Ordinal)) return false;
        HandleDates ??= new();
        if (HandleDates.Count == 0 && !string.IsNullOrWhiteSpace(HandleDate)) HandleDates.Add(HandleDate.Trim());
        HandleDates.Add(value);
        return true;
    }
    /// <summary>
    /// Applies the same legacy copy first, then removes every entry equal to value after trimming.
    /// It returns true if the list or the legacy field changed.
    /// </summary>
    public bool RemoveHandleDate(string value)
    {
        HandleDates ??= new();
        if (HandleDates.Count == 0 && !string.IsNullOrWhiteSpace(HandleDate)) HandleDates.Add(HandleDate.Trim());
        bool changed = HandleDates.RemoveAll(x => string.Equals(x?.Trim(), value?.Trim(), StringComparison.Ordinal)) > 0;
        // 古い1つの欄だけに残っている日も同じ日なら一覧と一緒に消えます。
        if (string.Equals(HandleDate?.Trim(), value?.Trim(), StringComparison.Ordinal)) { HandleDate = ""; changed = true; }
        return changed;
    }
    // 知らない欄はここに保ち、保存するときにそのまま書き戻します。
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }

    [JsonIgnore]
    public bool IsDone => Status.Contains("完了", StringComparison.Ordinal);

    [JsonPropertyName("上限超えの緊急")]
    public bool OverLimitUrgent { get; set; }

    // 区分が緊急か、期限まで7日以内なら緊急とします。
    public bool IsUrgentAt(DateTime now) =>
        ProgressBoard.Rank.IsUrgent(Rank) || ProgressBoard.Rank.DaysLeft(DueDate, now) is int d && d <= 7;

    [JsonIgnore]
    public int ChatCount => Chat.Count;

    [JsonPropertyName("開始日")]
    public string StartDate { get; set; } = "";

    // 作業予定（人・日付・役割）
    [JsonPropertyName("作業予定")]
    public List<WorkPlan> WorkPlans { get; set; } = new();

    // どの項目に付いている残件か その項目のID
    [JsonPropertyName("項目")]
    public string StepId { get; set; } = "";

    [JsonPropertyName("作成日時")]
    public string CreatedAt { get; set; } = "";

    [JsonPropertyName("更新日時")]
    public string UpdatedAt { get; set; } = "";

    [JsonPropertyName("チャット")]
    public List<ChatMessage> Chat { get; set; } = new();

    /// <summary>
    /// Only fills an empty ID, using "T", today's date as yyyyMMdd, and the index padded to three
    /// digits; for example, index 7 ends in "-007".
    /// </summary>
    public void EnsureId(int index)
    {
        if (string.IsNullOrWhiteSpace(Id))
        {
            Id = $"T{DateTime.Now:yyyyMMdd}-{index:D3}";
        }
    }

    /// <summary>
    /// Uses the same minute-precision local format as ChatMessage.New.
    /// </summary>
    public void Touch()
    {
        UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
    }
}
