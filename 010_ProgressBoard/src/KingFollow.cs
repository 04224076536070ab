/*
 * Builds the text and row choices for a follow-up board. It finds waiting messages on open tasks
 * that have sat for SlipDays days or more, bundles inbox rows into at most three bulk-handling
 * plans, splits inbox rows into a capped "today" list and a "later" list, and scans a task's text
 * to produce guesses and short questions. Each selector has a matching line builder that turns its
 * result into one status sentence, so Slips feeds SlipLine, Plans feeds PlansLine, SplitToday
 * feeds TodayLine and Read feeds AskText. All members are static, hold no state and return text or
 * rows without sending anything.
 */
using AltaRo;

namespace ProgressBoard;

/// <summary>
/// 最初の画面が ★ ひとつしか出さない道。
///
///   （A）今日返すものを7件までに絞る  → 下の SplitToday
///   （B）同じ相手の未回答が溜まったら、まとめて済ませ方を出す  → 下の Plan
///   （C）質問の読めが悪いなら、よめた部分と不足を人間のことばで返す → 下の Reading
///   （D）返ってこないのに進みが減っていないものは、それだけを返す → 下の Slip
///
///   ・自動では送らない。ここは文言と行の選び方を返すだけ。
///   ・読めの部分が空でも 空の答えを出さない（Reading）。
/// </summary>
public static class KingFollow
{
    /// <summary> 「今日」の行の上限。これ以上は下の行に送る。 </summary>
    public const int TodayMax = 7;

    /// <summary> ★を出し始める件数（たまると手が止まる）。 </summary>
    public const int HelpFrom = 10;

    /// <summary> 期限を何日過ぎたら、みずから返すものに数えるか。 </summary>
    public const int SlipDays = 3;

    /// <summary> 入口の呼び名（3つに絞る）。 </summary>
    public const string PlanTogether = "まとめる";
    /// <summary>
    /// Plans uses only these three values as Plan.Kind: one for the largest unanswered bundle, one
    /// for read-only rows and one for overdue unanswered rows.
    /// </summary>
    public const string PlanReadOnly = "読むだけ";
    public const string PlanGiveDate = "期日を出す";

    /// <summary> みずから返すもの1件。 </summary>
    public sealed record Slip(ProjectData Project, TaskData Task, ChatMessage Message, int Days);

    /// <summary> みずから返すもの … 返事を待っている発言から閾値以上たち、
    /// まだ進みが減っていない（終わっていない・外して置いていない）もの。 </summary>
    public static IReadOnlyList<Slip> Slips(BoardData? data, string person, DateTime today)
    {
        // A null board, Projects list or Tasks list counts as empty, so the result is an empty
        // list rather than an exception.
        var list = new List<Slip>();
        foreach (var p in data?.Projects ?? new List<ProjectData>())
        {
            foreach (var t in p.Tasks ?? new List<TaskData>())
            {
                if (t.IsDone) continue;
                if (TaskLimit.IsParked(t)) continue;   // 外して置いたものは出さない

                // 返事を待っている発言のうち、閾値（SlipDays）以上たったものだけを数える。
                foreach (var m in QuickReply.Waiting(t, person))
                {
                    // Messages whose At does not parse are skipped rather than counted.
                    if (!DateTime.TryParse(m.At, out var since)) continue;
                    // Only calendar dates are compared and times are dropped. A message at 23:59
                    // on the 1st, checked on the 4th, gives 3 and passes; a future date gives a
                    // negative number and is dropped below.
                    var d = (int)(today.Date - since.Date).TotalDays;
                    if (d < SlipDays) continue;
                    // One task can add several entries, one for each waiting message that
                    // qualifies.
                    list.Add(new Slip(p, t, m, d));
                }
            }
        }
        // Oldest comes first, and rows with the same Days keep their scan order because the sort
        // is stable.
        return list.OrderByDescending(x => x.Days).ToList();
    }

    /// <summary> ステータスバーの1行（件数と、いちばん古い日数）。 </summary>
    public static string SlipLine(IReadOnlyList<Slip>? slips)
    {
        // An empty string means there is nothing to show.
        if (slips is null || slips.Count == 0) return "";
        // Max cannot see an empty list here because that case returned above.
        var oldest = slips.Max(x => x.Days);
        return $"★{slips.Count} 件が {SlipDays} 日以上そのままです（いちばん古いもので {oldest} 日）。"
             + "　押すだけで返せます。";
    }

    // ================================================================
    //  （B）まとめて済ませ方
    // ================================================================

    /// <summary> 行からつくる済ませ方の入口。材料は呼び出し側の行（受信箱の行）。 </summary>
    public sealed record Plan(string Kind, string Text, IReadOnlyList<MyInbox.Row> Rows)
    {
        /// <summary>
        /// PlansLine adds these counts together.
        /// </summary>
        public int Count => Rows.Count;
    }

    /// <summary> 行から返し方を出す。
    /// 未回答の束（いちばん多い送り主）と、読むだけの束と、期限を過ぎた束の3つまで。</summary>
    public static IReadOnlyList<Plan> Plans(IReadOnlyList<MyInbox.Row>? rows)
    {
        var plans = new List<Plan>();
        if (rows is null || rows.Count == 0) return plans;

        // 未回答のいちばん多い送り主の束。同じプロジェクト・同じ依頼者で2件以上の束だけを採る。
        var biggest = rows.Where(r => r.Kind == "未回答")
                          .GroupBy(r => (r.Project.Name, (r.Task.RequestedBy ?? "").Trim()),
                                   StringTupleComparer.Instance)
                          .Where(g => g.Count() >= 2)
                          .OrderByDescending(g => g.Count())
                          .FirstOrDefault();
        // Groups key on project name plus the trimmed requester (null becomes blank), compared
        // ordinally. On a tie in size, the group met first wins; null means no group had two or
        // more rows.
        if (biggest is not null)
        {
            // A blank requester still bundles, but under a generic label.
            var who = biggest.Key.Item2.Length > 0 ? biggest.Key.Item2 : "同じ相手";
            plans.Add(new Plan(PlanTogether,
                $"{who} からの {biggest.Count()} 件を、まとめて返す",
                biggest.ToList()));
        }

        var reads = rows.Where(r => r.Kind == "未既読").ToList();
        if (reads.Count > 0)
            plans.Add(new Plan(PlanReadOnly,
                $"読むだけの {reads.Count} 件を、既読にする", reads));

        // Rows with a null Days never count as late. A row can sit in both this bundle and the
        // requester bundle.
        var late = rows.Where(r => r.Kind == "未回答" && r.Days < 0).ToList();
        if (late.Count > 0)
            plans.Add(new Plan(PlanGiveDate,
                 $"期限を過ぎた {late.Count} 件に、いつまでかを出す", late));

        return plans;
    }

    /// <summary> 見出しの1行。行が少ないうちは何もいわない。 </summary>
    public static string PlansLine(IReadOnlyList<MyInbox.Row> rows,
        IReadOnlyList<Plan> plans, string aiName)
    {
        // Stays silent below HelpFrom rows, so 9 rows give "" even when plans exist.
        if (rows.Count < HelpFrom || plans.Count == 0) return "";
        // A row that appears in two plans is counted twice in this sum.
        var promptable = plans.Sum(p => p.Count);
        return $"{rows.Count} 件たまっています。★{promptable} 件はすぐ減らせます。";
    }

    // ================================================================
    //  （A）今日返す7件
    // ================================================================

    /// <summary>
    /// 「今日返すもの」は7件までに絞る。
    /// 先にえらぶのは、期限まで1日以内のもの（過ぎたものを含む）と、急ぎ。
    /// ここで返すのは、今日の分と、あとに回す分。 </summary>
    public static (IReadOnlyList<MyInbox.Row> Today, IReadOnlyList<MyInbox.Row> Later)
        SplitToday(IReadOnlyList<MyInbox.Row>? rows)
    {
        if (rows is null || rows.Count == 0)
            return (Array.Empty<MyInbox.Row>(), Array.Empty<MyInbox.Row>());

        // 期限の近い順に並べて、7件。ここでは選ぶだけ。
        var must = rows.Where(r => r.Days is <= 1 || Rank.IsUrgent(r.Task.Rank))
                       .OrderBy(r => r.Days ?? int.MaxValue).ToList();
        // Must rows have Days of 1 or less or an urgent rank; a null Days fails the first test and
        // sorts last, after every dated row.
        var today = must.Take(TodayMax).ToList();
        // Free slots fill from the remaining rows in input order. For example, 3 must rows among
        // 10 give today = those 3 plus the first 4 other rows.
        foreach (var r in rows)
        {
            if (today.Count >= TodayMax) break;
            if (!today.Contains(r)) today.Add(r);
        }
        // Later lists leftover must rows first, then the rest in input order, which is why
        // TodayLine can point to the head of the list.
        var later = must.Where(r => !today.Contains(r))
                        .Concat(rows.Where(r => !today.Contains(r) && !must.Contains(r)))
                        .ToList();
        return (today, later);
    }

    /// <summary> 組の上の行。 </summary>
    public static string TodayLine(IReadOnlyList<MyInbox.Row> today,
                                   IReadOnlyList<MyInbox.Row> later)
    {
        // Today is empty only when there were no rows at all.
        if (today.Count == 0) return "★今日返すものはありません。";
        var overdue = today.Count(r => r.Days is < 0);
        // mustLater uses the same test as SplitToday's must list, so it is above zero only when
        // more than TodayMax rows qualified.
        return $"★今日はこの {today.Count} 件だけで構いません。"
             + (overdue > 0 ? $"（うち {overdue} 件は期限を過ぎています）" : "")
             + (later.Count > 0 ? $"　ほか {later.Count} 件は、あとに回しました。" : "")
             + ( later.Count(r => r.Days is <= 1 || Rank.IsUrgent(r.Task.Rank)) is var mustLater && mustLater > 0
                ? $"　★うち {mustLater} 件は急ぎです（下の先頭にあります）。" : "");
    }

    // ================================================================
    //  （C）読めが悪いときの問い方
    // ================================================================

    /// <summary> 読みの結果。 </summary>
    public sealed record Reading(IReadOnlyList<string> Guess, IReadOnlyList<string> Ask);

    /// <summary>
    /// いちばん新しい一通を読んで、よめた部分と、返事に要る不足を返す。
    /// 読めない部分は「はい/いいえ」で済むように作る。自由記述にはしない。
    /// </summary>
    public static Reading Read(TaskData task)
    {
        // Subject, detail and the newest chat message together form the text every check below
        // scans.
        var text = (task.Subject + " " + task.Detail).Trim();
        // Only the last chat entry is read; an empty or null chat adds nothing.
        var last = task.Chat is { Count: > 0 } ? task.Chat[^1].Text ?? "" : "";
        var whole = (text + " " + last).Trim();

        var guess = new List<string>();
        var ask = new List<string>();

        // 〔何をするか〕 本文に、することを表す語があるかを小さな用語リストで確かめる。
        if (!ContainsAny(whole, "作", "直", "調べ", "確認", "見", "送", "出", "決め", "выбор"))
        {
            // Each failed check adds to ask, and most checks also add a guess to go with it.
            ask.Add("何をすればよいか（作る・直す・調べる・確認する など）");
            guess.Add($"「{Short(task.Subject)}」について、まず状況を調べればよいですか。");
        }
        // 〔期限〕
        if (task.DueDate.Length == 0 && !ContainsAny(whole, "まで", "日", "月", "週"))
        {
            ask.Add("いつまでに必要か");
            guess.Add("いつまでかが書かれていません。今週中でよいですか。");
        }
        // 〔対象が特定できるか〕
        if (whole.Length < 12)
        {
            // Trimmed text shorter than 12 characters is taken to mean the target is unclear.
            ask.Add("どれについての話か（どの機器・どの図面・どのお客様か）");
            guess.Add("対象が書かれていません。前回と同じ件の続きですか。");
        }

        // 〔終わりの形〕
        if (!ContainsAny(whole, "まで", "完了", "終わ", "提出", "返"))
            ask.Add("どうなったら終わりか");

        // The end-state check adds only to ask; these fallbacks keep Guess and Ask non-empty.
        if (guess.Count == 0)
            guess.Add("書かれていることは読み取れます。分からないのは、下の点だけです。");
        if (ask.Count == 0)
            ask.Add("どこが分からないかを、ひとことで教えてください");

        // Each list is capped at 3, so if all four checks fail, the end-state question is dropped.
        return new Reading(guess.Take(3).ToList(), ask.Take(3).ToList());
    }

    /// <summary> 不足している点を、番号つきで訊き返す文。 </summary>
    public static string AskText(Reading reading, string appName = "プロジェクト管理")
    {
        var n = NwsNames.Current(appName);
        // The opening sentence switches wording when exactly one point is asked.
        var lead = reading.Ask.Count == 1
            ? "内容が読み取れませんでした。この1点だけ、教えていただけますか。"
            : $"内容が読み取れませんでした。この {reading.Ask.Count} 点だけ、教えていただけますか。";
        // Points are numbered from 1, each on its own line, and end with a line naming
        // PrimaryProfile from NwsNames.Current.
        return lead + "\n" + string.Join("\n", reading.Ask.Select((x, i) => $"　{i + 1}. {x}"))
                     + $"\n（{n.PrimaryProfile.Name}が、聞くことを絞りました）";
    }

    /// <summary>
    /// This is a plain ordinal substring match, so a one-character term matches inside any longer
    /// word.
    /// </summary>
    private static bool ContainsAny(string text, params string[] words)
        => words.Any(w => text.Contains(w, StringComparison.Ordinal));

    /// <summary>
    /// Text over 20 characters is cut to 20 plus an ellipsis, and null becomes "".
    /// </summary>
    private static string Short(string text)
        => (text ?? "").Length <= 20 ? (text ?? "") : text[..20] + "…";
}

/// <summary> 2つの文字列（グループの束）を比較する。</summary>
internal sealed class StringTupleComparer : IEqualityComparer<(string, string)>
{
    /// <summary>
    /// The comparer holds no state, so one shared instance is enough.
    /// </summary>
    public static readonly StringTupleComparer Instance = new();
    public bool Equals((string, string) a, (string, string) b)
        => string.Equals(a.Item1, b.Item1, StringComparison.Ordinal)
        && string.Equals(a.Item2, b.Item2, StringComparison.Ordinal);
    /// <summary>
    /// The default string hash is ordinal, which keeps it consistent with the ordinal Equals above.
    /// </summary>
    public int GetHashCode((string, string) value)
        => HashCode.Combine(value.Item1, value.Item2);
}
