/*
 * Holds the request and history shapes for changing or cancelling a personal schedule entry,
 * together with helpers that check who may modify an entry and build its one-line summary.
 * ScheduleAdvice counts a person's entries per day through PendingSupport, compares the chosen day
 * with the daily cap, and when the day is full scans forward for the first day still under the
 * cap. ScheduleRequest maps Japanese JSON keys onto English properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ProgressBoard.Resources;

namespace ProgressBoard;

/// <summary>
/// 個人スケジュールの「変更」と「取消」の依頼。
/// </summary>
public sealed record ProjectScheduleChangeRequest(
    Guid ProjectId,
    Guid ScheduleId,
    bool Cancel,
    string Title,
    DateTimeOffset Start,
    DateTimeOffset End,
    bool EndImplied,
    string Note,
    IReadOnlyList<ScheduleResource> Resources,
    int ActorId,
    string ActorName,
    bool IsAdmin,
    string Reason = "");

/// <summary>
/// この予定の履歴の一件。
/// </summary>
public sealed class ProjectScheduleHistory
{
    public string At { get; set; } = "";
    public int ByUserId { get; set; }
    public string ByName { get; set; } = "";
    public string Action { get; set; } = "";
    public string Detail { get; set; } = "";
}

public static class ProjectScheduleChange
{
    public const string NotAllowedText = "この予定を変更・取消できるのは、予定を登録した人と管理者だけです。";
    public const string CancelledText = "この予定はもう取り消されています。";
    public const string GoneText = "その予定が見つかりません。読み直してください。";
    public const string ChangeAction = "変更";
    public const string CancelAction = "取消";

    /// <summary>
    /// 管理者はだれの予定でも直せる・取り消せる。登録した人が 0 の予定は管理者だけが触れる。
    /// </summary>
    public static bool CanModify(ProjectScheduleEntry entry, int actorId, bool isAdmin)
    {
        // Admins pass whatever the creator is. Other users pass only when both ids are positive
        // and equal, so an actor id of 0 never matches and an entry whose creator is 0 stays
        // admin-only.
        if (isAdmin) return true;
        return actorId > 0 && entry.CreatedByUserId > 0 && entry.CreatedByUserId == actorId;
    }

    /// <summary>お知らせのいきさつに書く 1 行の見出し (「打合せ｜7/9 09:00〜09:30｜設計チーム」のかたち)。</summary>
    public static string Summary(ProjectScheduleEntry e)
        => $"{e.Title}｜{e.Start:M/d HH:mm}〜{(e.EndImplied ? $"{e.End.AddDays(-1):M/d} 24:00" : $"{e.End:M/d HH:mm}")}｜{string.Join("、", (e.Resources ?? new List<ScheduleResource>()).Select(r => r.Name))}";
}

/// <summary>
/// 相手のその日の件数を ひと日の上限 (PendingSupport.決まり) と比べ、混んでいれば `★` 付きの言葉とつぎの空きを返す。
/// </summary>
public static class ScheduleAdvice
{
    public sealed record 見立て(
        string 相手,
        DateTime 日,
        int その日の件数,
        int ひと日の上限,
        DateTime? つぎの空き)
    {
        /// <summary>
        /// Crowded once the count reaches the cap, not only when it passes it; with a cap of 3,
        /// exactly 3 entries already count as crowded.
        /// </summary>
        public bool 過密 => その日の件数 >= ひと日の上限;

        public string 言葉
        {
            get
            {
                // Not crowded gives an empty string; otherwise the warning is followed, after a
                // full-width space, by either the next free day or a request to talk directly.
                if (!過密) return "";
                var 軽く = $"★{日:M月d日}は {相手} さんは厳しいと判断します（その日 {その日の件数} 件）。";
                if (つぎの空き is { } a) return 軽く + $"\u3000★{a:M月d日}なら空いています。";
                return 軽く + "\u3000★しばらく空きがありません。★直接ご相談ください。";
            }
        }
    }

    public static 見立て 調べる(BoardData 板, string 相手, DateTime 日, PendingSupport.決まり? 決め = null)
    {
        // A null rule set falls back to a freshly constructed default.
        var 数え = 決め ?? new PendingSupport.決まり();
        var 名 = (相手 ?? "").Trim();
        // A null board or blank name gives a count of 0 and no free-day search.
        if (板 == null || 名.Length == 0) return new 見立て(名, 日.Date, 0, 数え.ひと日の上限, null);
        var その日の数 = PendingSupport.いまの予定を数える(板, 名);
        // Looks up by the date part, so a time of day on the chosen day does not miss that day's
        // count.
        var 件数 = その日の数.GetValueOrDefault(日.Date, 0);
        // The forward search runs only when the day is already full.
        DateTime? 空き = 件数 >= 数え.ひと日の上限 ? つぎの空きを探す(その日の数, 日.Date, 数え) : null;
        return new 見立て(名, 日.Date, 件数, 数え.ひと日の上限, 空き);
    }

    private static DateTime? つぎの空きを探す(Dictionary<DateTime, int> その日の数, DateTime 日, PendingSupport.決まり 設定)
    {
        // Starts the day after and checks 探す日数 days; with 7 from a Friday it checks Saturday
        // through the next Friday, skipping weekends unless 土日も使う is set. Days missing from the
        // dictionary count as 0, so they are free whenever the cap is above 0.
        for (var 動いた = 1; 動いた <= 設定.探す日数; 動いた++)
        {
            var いま = 日.AddDays(動いた);
            if (!設定.土日も使う && (いま.DayOfWeek == DayOfWeek.Saturday || いま.DayOfWeek == DayOfWeek.Sunday)) continue;
            if (その日の数.GetValueOrDefault(いま, 0) < 設定.ひと日の上限) return いま;
        }
        return null;
    }
}

/// <summary>1 件分のおねがい。</summary>
public sealed class ScheduleRequest
{
    [JsonPropertyName("ID")] public string Id { get; set; } = "";
    [JsonPropertyName("種類")] public string Kind { get; set; } = "";
    [JsonPropertyName("出した人")] public string From { get; set; } = "";
    [JsonPropertyName("相手")] public string To { get; set; } = "";
    [JsonPropertyName("対象")] public string TargetId { get; set; } = "";
    [JsonPropertyName("いまの日")] public string CurrentDate { get; set; } = "";
    [JsonPropertyName("希望する日")] public string WishDate { get; set; } = "";
    [JsonPropertyName("理由")] public string Reason { get; set; } = "";
    [JsonPropertyName("状態")] public string Status { get; set; } = "";
    [JsonPropertyName("返事")] public string Answer { get; set; } = "";
    [JsonPropertyName("出した日時")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("決めた日時")] public string DecidedAt { get; set; } = "";
    [JsonPropertyName("決めた人")] public string DecidedBy { get; set; } = "";
    /// <summary>
    /// JSON keys not mapped above are kept here, so they are written back out when the object is
    /// serialized again.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}
