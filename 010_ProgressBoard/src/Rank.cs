using System.Globalization;

namespace ProgressBoard;

/// <summary>
/// 区分（重要度の記号 + 優先度の数字、例「A2」）を読む・作る・色と名前を引く。名前と色は区分マスタの既定から引く。
/// 重要度 S は緊急対応。優先度は 1 一両日中・2 一週間以内・3 今月中・4 急がない。
/// </summary>
public static class Rank
{
    private static readonly RankMaster Master = RankMaster.Default();

    public static (string Importance, int Priority) Parse(string? code)
    {
        var text = (code ?? "").Trim().ToUpperInvariant();
        if (text.Length == 0) return ("", 0);
        var importance = Normalize(text[..1]);
        // NumberStyles.None rejects signs and spaces, as in "A-1". A number missing from the
        // master gives priority 0, but the importance is kept.
        var priority = text.Length > 1 && int.TryParse(text[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var p)
            && Master.FindPriority(p) is not null ? p : 0;
        return (importance, priority);
    }

    public static string Code(string? importance, int priority)
    {
        var imp = Normalize(importance);
        // An unknown importance gives "" whatever the priority. An unknown priority gives the
        // symbol alone, so ("a", 9) gives "A" when 9 is not in the master.
        return imp.Length == 0 ? "" : Master.FindPriority(priority) is null ? imp : imp + priority.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>区分マスタにある重要度の記号（大文字）。無い記号は空。</summary>
    public static string Normalize(string? importance)
    {
        var symbol = (importance ?? "").Trim().ToUpperInvariant();
        return Master.FindImportance(symbol) is null ? "" : symbol;
    }

    public static bool IsValidImportance(string? importance) => Normalize(importance).Length > 0;

    public static bool IsUrgent(string? code) => Parse(code).Importance == "S";

    /// <summary>期限までの日数（今日が期限なら 0、過ぎていれば負）。期限が読めなければ null。</summary>
    public static int? DaysLeft(string? dueDate, DateTime now) =>
        DateTime.TryParse(dueDate, out var due) ? (due.Date - now.Date).Days : null;

    public static bool IsOverdue(string? dueDate, DateTime now) => DaysLeft(dueDate, now) is < 0;

    public static (string bg, string fg) CodeColor(string? code) =>
        Master.FindImportance(Parse(code).Importance) is { } item ? (item.Color, item.TextColor) : ("#EFF1F4", "#69727E");

    public static string ImportanceLabel(string? importance) => Master.FindImportance(Normalize(importance))?.Name ?? "未設定";

    public static string ImportanceDetail(string? importance) => Master.FindImportance(Normalize(importance))?.Description ?? "未設定";

    public static string PriorityLabel(int priority) => Master.FindPriority(priority)?.Name ?? "未設定";

    public static string PriorityDetail(int priority) => Master.FindPriority(priority)?.Description ?? "未設定";

    /// <summary>並べる重み（大きいほど先）。重要度が先、同じなら優先度の数字が小さいほど重い。</summary>
    public static int SortWeight(string? importance, int priority)
    {
        var index = Master.Importances.FindIndex(x => x.Symbol == Normalize(importance));
        var imp = index < 0 ? 0 : Master.Importances.Count - index;
        var pri = Master.FindPriority(priority) is null ? 0 : Master.Priorities.Count + 1 - priority;
        // With 4 priorities, priority 1 weighs 4 and priority 4 weighs 1. The first of n
        // importances weighs n×10, so importance always outranks priority while there are fewer
        // than 10 priorities.
        return imp * 10 + pri;
    }

    /// <summary>終了日が近づいたら優先度を上げる：2 日以内は 1、7 日以内は 2 まで、今月中は 3 まで。</summary>
    public static int EffectivePriority(string? endDate, int priority, DateTime now)
    {
        if (DaysLeft(endDate, now) is not { } days || !DateTime.TryParse(endDate, out var end)) return priority;
        // For example, with 5 days left the limit is 2: priority 4 becomes 2, 1 stays 1, and 0
        // (unset) becomes 2. A past end date has negative days, so the limit is 1.
        var limit = days <= 2 ? 1 : days <= 7 ? 2 : end.Year == now.Year && end.Month == now.Month ? 3 : 0;
        return limit == 0 ? priority : priority <= 0 ? limit : Math.Min(priority, limit);
    }

    public static string ProjectCode(string? importance, string? endDate, int priority, DateTime now) =>
        Code(importance, EffectivePriority(endDate, priority, now));
}
