/*
 * Looks at one person's unfinished tasks on a board and proposes days to work on them, without
 * changing the board. 調べる splits the tasks into two groups. Tasks that are overdue or named in an
 * urgent or push notice addressed to that person are reported as needing attention now. The rest
 * are scheduled before their due dates, but only once the count of open tasks exceeds the
 * threshold. Each proposal adds to a per-day count that starts from いまの予定を数える, so later tasks see
 * earlier picks. 入れる later writes only the chosen proposals, rechecking due date, proposed day and
 * notices first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ProgressBoard;

/// <summary>
/// 未対応のタスクを見て「声をかけるかどうか」と「いつやるか」を届けるための部品です。
///
/// 期限の切れているもの、相手から【緊急】や【プッシュ】が届いているものは
/// 予定に入れず、いますぐ必要なものとして別に返します。
/// 残りは期限の近いものから順に、期限より前の空いている日を提案します。
///
/// ここで返すものは**見立てと提案**であって、予定表の中身を書き換えることはありません。
/// 書き換えるのは「利用者が画面から選んで押したとき」、つまり <see cref="入れる"/> です。
/// </summary>
public static class PendingSupport
{
    /// <summary>気にしすぎを抑えるための、ならしの回数です。</summary>
    public sealed class 決まり
    {
        /// <summary>止まっているものが何件を越えたら声をかけるか</summary>
        public int 声をかける件数 { get; set; } = 10;
        /// <summary>ひと日に入れてよい数（1 人日がふつうでいられる上限）</summary>
        public int ひと日の上限 { get; set; } = 3;
        /// <summary>今日から何日先まで空いている日を探すか</summary>
        public int 探す日数 { get; set; } = 60;
        /// <summary>土日も入れてよいか</summary>
        public bool 土日も使う { get; set; }
    }

    /// <summary>
    /// 言葉 gives explicit text for 期限切れ and 緊急; any other value gets the push wording.
    /// </summary>
    public enum 動かせないわけ
    {
        期限切れ,
        緊急,
        プッシュ
    }

    /// <summary>声をかけるかどうかと、何が滞っているか</summary>
    public sealed record 見立て(
        int 未対応の数,
        bool 声をかけるか,
        IReadOnlyList<提案> 提案たち,
        IReadOnlyList<動かせない> いますぐ必要なもの);

    /// <summary>このタスクをこの日に入れてはどうか、という提案</summary>
    public sealed record 提案(
        ProjectData 案件,
        TaskData タスク,
        DateTime 入れる日,
        string わけ);

    /// <summary>入れるのを止めたもの——期限切れ、緊急、プッシュ</summary>
    public sealed record 動かせない(
        ProjectData 案件,
        TaskData タスク,
        動かせないわけ わけ,
        int 何日過ぎたか)
    {
        public string 言葉
        {
            get
            {
                return わけ switch
                {
                    動かせないわけ.期限切れ => $"★{何日過ぎたか} 日 過ぎています",
                    動かせないわけ.緊急 => "★相手が【緊急】として知らせてきました",
                    _ => "★相手から【プッシュ】で催促が来ています",
                };
            }
        }
    }

    /// <summary>
    /// 見立てを作ります。予定表には書きません。提案は画面で出し、
    /// 選ばれたものだけを <see cref="入れる"/> で書きます。
    /// </summary>
    public static 見立て 調べる(
        BoardData 板,
        string 人,
        DateTime 今日,
        決まり 決め = null,
        UrgentPushData いま来ているもの = null)
    {
        // With no rules given, the defaults apply: a threshold of 10, 3 per day, a 60-day search,
        // and no weekends.
        var いましめ = 決め ?? new 決まり();
        // Parsed dates are also truncated to midnight, so every comparison below is by whole day.
        今日 = 今日.Date;
        var 通知 = いま来ているもの ?? 読める通知();
        // These hold trimmed task IDs from notices whose recipient equals the person after
        // trimming, compared ordinally.
        var 緊急のもの = 自分あて(通知.Urgent, 人);
        var 催促のもの = 自分あて(通知.Push, 人);

        var タスクたち = new List<(ProjectData 案件, TaskData タスク)>();
        // A null person matches only tasks whose assignee is also null, because both sides trim to
        // null.
        foreach (var 案件 in 板.Projects ?? new List<ProjectData>())
            foreach (var タ in 案件.Tasks ?? new List<TaskData>())
                if (string.Equals(タ.Assignee?.Trim(), 人?.Trim(), StringComparison.Ordinal) && !終わっている(タ))
                    タスクたち.Add((案件, タ));

        var 入れられなかった = new List<動かせない>();
        var 見立てられる = new List<(
            ProjectData 案件, TaskData タスク, DateTime? 期限)>();
        foreach (var (案件, タスク) in タスクたち)
        {
            var 期限 = 日付(タスク.DueDate);
            // Overdue is checked first, so an overdue task that also has an urgent notice is
            // reported as 期限切れ. For example, a task due three days ago gets 何日過ぎたか 3, while a task
            // due today is not overdue.
            if (期限 is { } 期 && 期 < 今日)
            {
                入れられなかった.Add(new 動かせない(案件, タスク,
                    動かせないわけ.期限切れ, (今日 - 期).Days));
                continue;
            }
            if (緊急のもの.Contains(タスク.Id)) { 入れられなかった.Add(new 動かせない(案件, タスク, 動かせないわけ.緊急, 0)); continue; }
            if (催促のもの.Contains(タスク.Id)) { 入れられなかった.Add(new 動かせない(案件, タスク, 動かせないわけ.プッシュ, 0)); continue; }
            // Tasks that already have a handle date leave both lists silently.
            if (対応日がある(タスク)) continue; // すでに段取りがあるものには触らない
            見立てられる.Add((案件, タスク, 期限));
        }

        // The count includes the blocked tasks. With the default threshold, ten open tasks return
        // no proposals but still return the blocked list.
        if (タスクたち.Count <= いましめ.声をかける件数)
            return new 見立て(タスクたち.Count, false, Array.Empty<提案>(), 入れられなかった);

        // 期限の近いものから片づけます。期限のないものはいちばん後です。
        var 順 = 見立てられる
            .OrderBy(x => x.期限 ?? DateTime.MaxValue)
            .ThenBy(x => x.タスク.Subject, StringComparer.Ordinal).ToList();

        var いま入れている = いまの予定を数える(板, 人 ?? "");
        var 提案たち = new List<提案>();
        foreach (var (案件, タスク, 期限) in 順)
        {
            var 空き = 空いている日を探す(いま入れている, 今日, 期限, いましめ);
            // No day fits before the due date or inside the search window, so this task gets no
            // proposal.
            if (空き is null) continue;
            var わけ = 期限 is { } 期
                ? $"期限は {期:M月d日} です。その前の空いている日に入れます"
                : "期限は決まっていません。手のあいた日に入れます";
            提案たち.Add(new 提案(案件, タスク, 空き.Value, わけ));
            // Raising the count makes the next task see this pick. With a limit of 3 and two
            // entries today, the first task takes today and the next moves to the following usable
            // day.
            いま入れている[空き.Value] = いま入れている.GetValueOrDefault(空き.Value) + 1;
        }
        return new 見立て(タスクたち.Count, true, 提案たち, 入れられなかった);
    }

    /// <summary>
    /// 選ばれた提案を、利用者が押した操作としてタスクの対応日に書き入れます。
    /// 書く直前に読み直し、期限が切れたもの、入れる日が過ぎたもの、
    /// そのあいだにプッシュ・緊急が届いたものは飛ばします。
    /// </summary>
    public static int 入れる(
        IEnumerable<提案> 選ばれたもの,
        DateTime 今日,
        UrgentPushData いま来ているもの = null)
    {
        今日 = 今日.Date;
        var 入れた = 0;
        var 通知 = いま来ているもの ?? 読める通知();
        foreach (var 提案 in 選ばれたもの)
        {
            var 期限 = 日付(提案.タスク.DueDate);
            // The due-date, proposed-day and notice checks are repeated because time or new
            // notices may have passed since 調べる.
            if (期限 is { } 期 && 期 < 今日) continue;
            if (提案.入れる日 < 今日) continue;
            var a = 提案.タスク.Assignee ?? "";
            // Notices are matched against the task's current assignee; a null assignee becomes an
            // empty string.
            if (自分あて(通知.Urgent, a).Contains(提案.タスク.Id)) continue;
            if (自分あて(通知.Push,   a).Contains(提案.タスク.Id)) continue;
            var 文字 = 提案.入れる日;
            var 日付文字 = 文字.ToString("yyyy-MM-dd");
            提案.タスク.HandleDates ??= new List<string>();
            // A date that is already present is not added again, yet the proposal still counts
            // toward the returned total.
            if (!提案.タスク.HandleDates.Contains(日付文字, StringComparer.Ordinal))
                提案.タスク.HandleDates.Add(日付文字);
            // The single HandleDate field is filled only when it is blank.
            if (string.IsNullOrWhiteSpace(提案.タスク.HandleDate))
                提案.タスク.HandleDate = 日付文字;
            入れた++;
        }
        return 入れた;
    }

    /// <summary>
    /// その人がすでに入れている予定を、日ごとに数えます。
    /// 対応日と、WorkPlans のうちその人の予定の両方を数えます。
    /// </summary>
    public static Dictionary<DateTime, int> いまの予定を数える(BoardData 板, string 人)
    {
        // A day listed both as a handle date and in one of the person's WorkPlans is counted
        // twice.
        var それぞれの数 = new Dictionary<DateTime, int>();
        foreach (var 案件 in 板.Projects ?? new List<ProjectData>())
            foreach (var タスク in 案件.Tasks ?? new List<TaskData>())
            {
                if (!string.Equals(タスク.Assignee?.Trim(), 人?.Trim(), StringComparison.Ordinal)) continue;
                foreach (var 文字 in タスク.HandleDatesOrLegacy())
                    if (日付(文字) is { } d) それぞれの数[d] = それぞれの数.GetValueOrDefault(d) + 1;
                foreach (var 組 in タスク.WorkPlans ?? new List<WorkPlan>())
                    if (string.Equals(組.Member?.Trim(), 人?.Trim(), StringComparison.Ordinal))
                        foreach (var 文字 in 組.Dates ?? new List<string>())
                            if (日付(文字) is { } d) それぞれの数[d] = それぞれの数.GetValueOrDefault(d) + 1;
            }
        return それぞれの数;
    }

    /// <summary>
    /// 今日から <paramref name="設定"/> の日数先まで、期限を越えない範囲で、
    /// 入れている数がひと日の上限に満たない最初の日を探します。
    /// </summary>
    private static DateTime? 空いている日を探す(
        Dictionary<DateTime, int> その日の数,
        DateTime 今日,
        DateTime? 期限,
        決まり 設定)
    {
        // The loop is inclusive, so a 60-day search covers today plus 60 more days.
        for (var ずれ = 0; ずれ <= 設定.探す日数; ずれ++)
        {
            var 日 = 今日.AddDays(ずれ);
            // The due day itself is allowed. For example, with weekends off, today Friday and a
            // due date on Sunday: if Friday is full, the weekend is skipped and Monday breaks the
            // loop, so the result is null.
            if (期限 is { } 締め切り && 日 > 締め切り) break;
            if (!設定.土日も使う && (日.DayOfWeek == DayOfWeek.Saturday || 日.DayOfWeek == DayOfWeek.Sunday)) continue;
            if (その日の数.GetValueOrDefault(日) < 設定.ひと日の上限) return 日;
        }
        return null;
    }

    private static HashSet<string> 自分あて(IEnumerable<UrgentPushRecord> 記録, string 人)
    {
        var あつめたもの = new HashSet<string>(StringComparer.Ordinal);
        // Records with a blank TaskId are ignored.
        foreach (var 一つ in 記録 ?? Array.Empty<UrgentPushRecord>())
            if (string.Equals(一つ.Recipient?.Trim(), 人?.Trim(), StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(一つ.TaskId))
                あつめたもの.Add(一つ.TaskId.Trim());
        return あつめたもの;
    }

    /// <summary>読めない場合は通知をないものとして扱います。</summary>
    private static UrgentPushData 読める通知()
    {
        // Any exception while loading yields an empty notice set, so nothing is treated as urgent
        // or pushed.
        try { return new UrgentPushStore(null, null).Load(); }
        catch (Exception) { return new UrgentPushData(); }
    }

    /// <summary>
    /// Status must equal one of these strings exactly; surrounding spaces or other wording count as
    /// unfinished.
    /// </summary>
    private static bool 終わっている(TaskData タスク) =>
        タスク.Status is "完了" or "済" or "終了" or "取りやめ";

    /// <summary>
    /// 「対応日」の欄が埋まっているかどうか。<c>HandleDatesOrLegacy</c> の
    /// 対応日がひとつでもあれば入っている、とします。
    /// </summary>
    private static bool 対応日がある(TaskData タスク)
    {
        var 予定 = タスク.HandleDatesOrLegacy();
        // Any entry counts, whether or not it parses as a date.
        if (予定.Count > 0) return true;
        return false;
    }

    /// <summary>
    /// Parsing uses the current culture; null or blank text gives null, and any time of day is
    /// dropped.
    /// </summary>
    private static DateTime? 日付(string 文字) =>
        DateTime.TryParse((文字 ?? "").Trim(), out var d) ? d.Date : null;
}
