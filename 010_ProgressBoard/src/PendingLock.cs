/*
 * Decides whether a person should be held at a blocking screen because of untouched work.
 * PendingLockSettings is read from and written to a JSON file in a data folder, and answers, per
 * person, whether the check applies and after how many days. PendingLock.調べる walks every project's
 * tasks assigned to that person, skips finished ones, and gives a task a reason if its due date is
 * long past or if an unanswered urgent or push notice for it has waited long enough. The sorted
 * reasons come back in a 見立て whose 止めるか is true when at least one remains.
 */
namespace ProgressBoard;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 「手を付けない仕事の見張り」の設定。
/// データ管理者が、①誰に効かせるか／②何日でとめるか を決めておく。
/// 既定は「使わない」・1日。
/// </summary>
public sealed class PendingLockSettings
{
    public const string FileName = "手を付けない仕事の見張り.json";

    [System.Text.Json.Serialization.JsonPropertyName("みんなに使う")]
    public bool みんなに使う { get; set; }
    /// <summary>
    /// JSON keys that match no property are kept here, so Save writes them back instead of dropping
    /// them.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    /// <summary>
    /// The name is trimmed, and an entry in 人ごと wins over みんなに使う; a null or blank name skips the
    /// lookup. E.g. みんなに使う false with 人ごと {"A": true} gives true for " A " and false for anyone
    /// else.
    /// </summary>
    public bool 効かせる(string 人)
    {
        var 名 = (人 ?? "").Trim();
        if (名.Length > 0 && 人ごと.TryGetValue(名, out var ごと)) return ごと;
        return みんなに使う;
    }

    public string 説明
    {
        get
        {
            var 使う = 人ごと.Count(x => x.Value);
            var 外す = 人ごと.Count(x => !x.Value);
            // The short default text appears only when nobody is switched on in any way, so
            // settings holding only false overrides still read as unused.
            if (!みんなに使う && 使う == 0) return "使いません（★既定）";
            return (みんなに使う ? "みんなに使う" : "決めた人だけ使う")
                + (使う > 0 ? $"／別に使う人 {使う}名" : "")
                + (外す > 0 ? $"／別に外す人 {外す}名" : "")
                + $"／{何日でとめる}日そのままなら止める";
        }
    }

    /// <summary>
    /// 人ごとの上書き。true なら使う、false なら外す。ここに無い人は みんなに使う に従う。
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("人ごと")]
    public System.Collections.Generic.Dictionary<string, bool> 人ごと { get; set; } = new();

    /// <summary>
    /// 調べる raises any value below 1 to 1 before using it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("何日でとめる")]
    public int 何日でとめる { get; set; } = 1;

    /// <summary>
    /// A missing file, unreadable JSON, a literal null or any I/O exception all give a default
    /// instance, so callers never get null or an exception.
    /// </summary>
    public static PendingLockSettings Load(string dataFolder)
    {
        try
        {
            var p = System.IO.Path.Combine(dataFolder, FileName);
            if (!System.IO.File.Exists(p)) return new PendingLockSettings();
            return System.Text.Json.JsonSerializer.Deserialize<PendingLockSettings>(System.IO.File.ReadAllText(p)) ?? new PendingLockSettings();
        }
        catch (System.Exception) { return new PendingLockSettings(); }
    }

    public void Save(string dataFolder)
    {
        System.IO.Directory.CreateDirectory(dataFolder);
        var 式 = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        System.IO.File.WriteAllText(System.IO.Path.Combine(dataFolder, FileName), System.Text.Json.JsonSerializer.Serialize(this, 式));
    }
}

// ─────────────────────────────────────────────

/// <summary>
/// 板にある担当タスクと通知の控えから、止めるかどうかの見立てを出す。
/// 期限を 何日でとめる＋1 日以上過ぎた未完了タスク、または返事のない緊急・プッシュが 何日でとめる 日以上たったものを数える。
/// </summary>
public static class PendingLock
{
    /// <summary>
    /// A person not covered by 決め gets the shared 止めない at once, and no notices are read. Without
    /// いま来ているもの the notices come from the store.
    /// </summary>
    public static 見立て 調べる(BoardData 板, string 人, System.DateTime 今日, PendingLockSettings 決め,
        UrgentPushData? いま来ているもの = null)
    {
        // Only the date part counts, so every difference below is in whole calendar days.
        今日 = 今日.Date;
        if (!決め.効かせる(人)) return 見立て.止めない;

        var 何日でとめる = System.Math.Max(1, 決め.何日でとめる);
        var 通知 = いま来ているもの ?? 読める通知();
        var 残ったもの = new List<止める理由>();

        foreach (var 案件 in 板.Projects ?? new List<ProjectData>())
        foreach (var タスク in 案件.Tasks ?? new List<TaskData>())
        {
            if (!同じ人(タスク.Assignee, 人)) continue;
            if (終わっている(タスク)) continue;

            var 期限 = 日付(タスク.DueDate);
            // Overdue needs one day more than the threshold: with 何日でとめる 1 and a due date of the
            // 10th, a check on the 12th gives 2 ≥ 2 and stops, while the 11th gives 1 and does
            // not.
            if (期限 is not null && (今日 - 期限.Value).Days >= 何日でとめる + 1)
            {
                残ったもの.Add(new 止める理由(案件, タスク, PendingSupport.動かせないわけ.期限切れ,
                    (今日 - 期限.Value).Days));
                // Each task gives at most one reason; these continues make overdue win over
                // urgent, and urgent over push.
                continue;
            }

            var 緊急から = 何日前(通知.Urgent, 人, タスク.Id, 今日);
            if (緊急から is not null && 緊急から.Value >= 何日でとめる)
            {
                残ったもの.Add(new 止める理由(案件, タスク, PendingSupport.動かせないわけ.緊急, 緊急から.Value));
                continue;
            }

            var プッシュから = 何日前(通知.Push, 人, タスク.Id, 今日);
            if (プッシュから is not null && プッシュから.Value >= 何日でとめる)
                残ったもの.Add(new 止める理由(案件, タスク, PendingSupport.動かせないわけ.プッシュ, プッシュから.Value));
        }

        // Urgent first, then push, then overdue; within each kind the longest wait comes first.
        var 並び = 残ったもの.OrderBy(x => x.わけ switch
            {
                PendingSupport.動かせないわけ.緊急 => 0,
                PendingSupport.動かせないわけ.プッシュ => 1,
                _ => 2,
            })
            .ThenByDescending(x => x.何日そのまま)
            .ToList();

        return new 見立て(並び.Count > 0, 並び);
    }

    // ── 送った通知のうち、返事がまだ返っていないものを時刻でたどる ──

    static int? 何日前(IEnumerable<UrgentPushRecord> 記録, string 人, string タスクId, System.DateTime 今日)
    {
        // Keeps the largest day count among matching notices, i.e. the oldest unanswered one; null
        // when none qualify.
        int? 一番昔 = null;
        foreach (var 一つ in 記録 ?? System.Array.Empty<UrgentPushRecord>())
        {
            if (!同じ人(一つ.Recipient, 人)) continue;
            // Task ids are compared trimmed and ordinally, so a null id matches only another null
            // id.
            if (!string.Equals(一つ.TaskId?.Trim(), タスクId?.Trim(), System.StringComparison.Ordinal)) continue;
            if (!string.IsNullOrWhiteSpace(一つ.Reply)) continue;            // 返事が入っていたら止める理由ではない

            // DateTimeText is tried only when Date does not parse.
            var 日 = 日付(一つ.Date) ?? 日付(一つ.DateTimeText);
            if (日 is null) continue;                                        // 日付不明は調べない
            var 何日 = (今日 - 日.Value).Days;
            // Notices dated after 今日 are ignored.
            if (何日 < 0) continue;

            if (一番昔 is null || 何日 > 一番昔.Value) 一番昔 = 何日;
        }
        return 一番昔;
    }

    static UrgentPushData 読める通知()
    {
        // Any exception while loading gives an empty UrgentPushData, so a broken store only
        // removes the notice-based reasons.
        try { return new UrgentPushStore(null, null).Load(); }
        catch (System.Exception) { return new UrgentPushData(); }
    }

    // ── 小道具 ──

    static bool 同じ人(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), System.StringComparison.Ordinal);

    static bool 終わっている(TaskData タスク)
    {
        var 状態 = タスク.Status;
        // Only these four exact Status strings count as finished; anything else, including null or
        // text with extra spaces, is still open.
        return 状態 is "完了" or "済" or "終了" or "取りやめ";
    }

    static System.DateTime? 日付(string? 文字)
    {
        // Parsing uses the current culture; blank or unparsable text gives null, and the time of
        // day is dropped.
        return System.DateTime.TryParse((文字 ?? "").Trim(), out var 値) ? 値.Date : null;
    }

    public sealed record 止める理由(
        ProjectData 案件,
        TaskData タスク,
        PendingSupport.動かせないわけ わけ,
        int 何日そのまま)
    {
        public string 言葉 => わけ switch
        {
            PendingSupport.動かせないわけ.期限切れ => $"★期限を {何日そのまま} 日 過ぎています",
            PendingSupport.動かせないわけ.緊急 => $"★【緊急】が来てから {何日そのまま} 日 たっています",
            _ => $"★【プッシュ】が来てから {何日そのまま} 日 たっています",
        };
    }

    public sealed record 見立て(bool 止めるか, IReadOnlyList<止める理由> 理由たち)
    {
        /// <summary>
        /// One shared empty result, returned whenever the check does not apply.
        /// </summary>
        public static 見立て 止めない { get; } = new(false, System.Array.Empty<止める理由>());
    }
}
