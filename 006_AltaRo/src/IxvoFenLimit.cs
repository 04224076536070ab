/*
 * Defines AI token limits per period, both overall and per person, with individual overrides, and
 * checks a usage log against them. 使えますか gets the period start from 数え始め and sums the log records
 * inside the period. It refuses at the overall limit before the personal one, and warns from 80%
 * of either.
 */
using System.Text.Json;

namespace AltaRo;

/// <summary>
/// AIの利用上限（AI利用上限.json）。週ごと・月ごとに、全体とひとりの使えるトークンを決める。
/// 決めるまでは数えない。
/// </summary>
public sealed class IxvoFenLimit
{
    public const string FileName = "AI利用上限.json";

    /// <summary>どの期間で数えるか。</summary>
    public enum 区切り { 数えない, 週ごと, 月ごと, 暦月 }

    /// <summary>上限に近いと知らせる割合。</summary>
    public const double 気をつける割合 = 0.8;

    /// <summary>
    /// The default 数えない turns off all counting, so 使えますか allows everything until a period is
    /// chosen.
    /// </summary>
    public 区切り どう数える { get; set; } = 区切り.数えない;

    /// <summary>全体で使えるトークン。0 は決めない。</summary>
    public int 全体の上限 { get; set; }

    /// <summary>ひとりが使えるトークン。0 は決めない。</summary>
    public int ひとりの上限 { get; set; }

    /// <summary>この人だけ別に決めた上限（0 は上限なし）。</summary>
    public Dictionary<string, int> 人ごとの上限 { get; set; } = new();

    /// <summary>判定の結果と、そのまま見せる文。</summary>
    public sealed record 判定(bool 使えます, string 中身, bool 気をつける = false);

    /// <summary>その人の上限。別に決めていなければ、ひとりの上限。</summary>
    public int その人の上限(string 名前)
        => 人ごとの上限.TryGetValue((名前 ?? "").Trim(), out var n) ? n : ひとりの上限;

    /// <summary>いまの期間の数え始め。週ごとは月曜の0時、それ以外は月の1日の0時。</summary>
    public DateTime 数え始め(DateTime いま)
    {
        // A week period starts on Monday at 0:00. 月ごと and 暦月 both start on the 1st of the current
        // month.
        if (どう数える == 区切り.週ごと)
        {
            // Shifts DayOfWeek so Monday is 0. Wednesday (3) gives (3+6)%7 = 2 days back, and
            // Sunday (0) gives 6.
            var 戻す = ((int)いま.DayOfWeek + 6) % 7;
            return いま.Date.AddDays(-戻す);
        }
        return new DateTime(いま.Year, いま.Month, 1);
    }

    /// <summary>いまの決まりの説明。</summary>
    public string 説明 => どう数える == 区切り.数えない
        ? "上限なし（数えません）"
        : $"{(どう数える == 区切り.週ごと ? "週ごと" : "月ごと")}に、全体 {上限の文(全体の上限)}・ひとり {上限の文(ひとりの上限)}";

    /// <summary>
    /// Zero or a negative value means no limit, matching the &gt; 0 tests in 使えますか.
    /// </summary>
    private static string 上限の文(int n) => n > 0 ? $"{n:N0} トークンまで" : "上限なし";

    /// <summary>その人がいま使えるか。期間の使用量を全体とその人の上限に比べる。</summary>
    public 判定 使えますか(NwsUsage usage, string user, DateTime いま)
    {
        if (どう数える == 区切り.数えない) return new 判定(true, "上限は決めていません。");
        var 始め = 数え始め(いま);
        // Records whose At does not parse are left out, and so are any stamped after いま.
        var 期間 = usage.Records.Where(r => DateTime.TryParse(r.At, out var t) && t >= 始め && t <= いま).ToList();
        // Sums as long so that many int records cannot overflow the total.
        long 全体 = 期間.Sum(r => (long)r.EffectiveTokens);
        var 名前 = (user ?? "").Trim();
        // Names are trimmed and then compared ordinally, so letter case must match.
        long その人 = 期間.Where(r => (r.User ?? "").Trim() == 名前).Sum(r => (long)r.EffectiveTokens);
        var 人の上限 = その人の上限(名前);
        // The overall limit is tested first, so when both limits are reached the overall message
        // is the one shown.
        if (全体の上限 > 0 && 全体 >= 全体の上限)
            return new 判定(false, $"★全体のAI利用が上限（{全体の上限:N0} トークン）に達しました。管理者にご相談ください。");
        if (人の上限 > 0 && その人 >= 人の上限)
            return new 判定(false, $"★あなたのAI利用が上限（{人の上限:N0} トークン）に達しました。管理者にご相談ください。");
        // The warning starts at 80%: with 全体の上限 of 1000, a total of 800 already sets 近い.
        var 近い = (全体の上限 > 0 && 全体 >= 全体の上限 * 気をつける割合) || (人の上限 > 0 && その人 >= 人の上限 * 気をつける割合);
        return new 判定(true, 近い ? "上限が近づいています。" : "使えます。", 近い);
    }

    public static IxvoFenLimit Load(string appName)
    {
        var path = NwsPaths.SharedFile(appName, FileName);
        if (!File.Exists(path)) return new IxvoFenLimit();
        var l = JsonSerializer.Deserialize<IxvoFenLimit>(File.ReadAllText(path)) ?? new IxvoFenLimit();
        // Restores the dictionary if the JSON held null for it.
        l.人ごとの上限 ??= new();
        return l;
    }

    /// <summary>読めたら真。読めなければ偽（そのときは使わせない）。</summary>
    public static bool TryLoad(string appName, out IxvoFenLimit limit)
    {
        // A missing file still gives defaults and true. Only read, access or parse errors give
        // false.
        try { limit = Load(appName); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            limit = new IxvoFenLimit();
            return false;
        }
    }

    public void Save(string appName)
        => File.WriteAllText(NwsPaths.SharedFile(appName, FileName), JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }));
}
