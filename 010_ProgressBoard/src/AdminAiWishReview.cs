/*
 * Checks an admin's request text against a fixed table of rules, each holding a kind, keywords, a
 * reason and an alternative. It reports the first rule whose keyword appears without a negation
 * right after it. 読む normalizes the text and every keyword the same way, scans the rules in table
 * order, and asks 打ち消している about the few characters that follow each hit. 表 exposes the same table
 * for display, and the store and the window both read the limits 上限 and 文字数の上限.
 */
namespace ProgressBoard;

public static class AdminAiWishReview
{
    /// <summary>いちどに入れられる上限</summary>
    public const int 上限 = 5;

    /// <summary>1件あたりの長さの上限</summary>
    public const int 文字数の上限 = 400;

    /// <summary>
    /// ★人を責める・休みを削る・見せしめにするなどの書き方を見つけ、<br/>
    /// 当てはまった決まりの理由と、代わりにできることを返す。<br/>
    /// 言葉のすぐあとに打ち消しがある時は、当てはまったことにしない
    /// </summary>
    public static 見立て 読む(string お願い)
    {
        // Null becomes empty, and blank input returns a no-match result before any scanning.
        string 文 = (お願い ?? "").Trim();
        if (文.Length == 0) return new 見立て(false, "", "", "");

        // FormKC folds full-width and half-width forms together and ToLowerInvariant folds case,
        // so keywords match whichever form the admin typed; each keyword gets the same treatment
        // below.
        string 丸め = 文.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();
        // Rules are tried in table order and the first unnegated hit wins. For 深夜に叱る the reported
        // kind is 人を責める, because 叱 in the first rule is checked before 深夜 in the second.
        foreach (決まり 決まり in 決まりたち)
            foreach (string 言葉 in 決まり.言葉)
            {
                string 言葉2 = 言葉.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();
                // Only the first occurrence of each keyword is examined.
                int 場所 = 丸め.IndexOf(言葉2, System.StringComparison.Ordinal);
                if (場所 < 0) continue;

                // ★言葉のすぐあとが打ち消しなら、この言葉では止めない
                int うしろ = 場所 + 言葉2.Length;
                // Example: in 叱らないで the keyword 叱 is found at 0, so the check starts at 1 and sees
                // らないで. That contains ない, so the scan moves on to the next keyword.
                if (打ち消している(丸め, うしろ)) continue;

                return new 見立て(true, 決まり.わけ, 決まり.できること, 決まり.種類);
            }
        return new 見立て(false, "", "", "");
    }

    /// <summary>
    /// 言葉のうしろに「ない・しない」「禁止」があるかを見る。言葉のすぐとなりを
    /// 広く見ると、別の文のきれはしで判定してしまう。だから、言葉の直後だけを見る
    /// </summary>
    private static bool 打ち消している(string 文, int 言葉のうしろ)
    {
        // A keyword at the very end of the text has nothing after it, so it counts as not negated.
        if (言葉のうしろ >= 文.Length) return false;
        // The window is at most 8 characters and shrinks near the end of the text so Substring
        // stays in range.
        int 長さ = System.Math.Min(打ち消しを見る幅, 文.Length - 言葉のうしろ);
        string あと = 文.Substring(言葉のうしろ, 長さ);
        return 打ち消しの言葉.Any(x => あと.Contains(x, System.StringComparison.Ordinal));
    }

    /// <summary>言葉のうしろを、この文字数だけ見る（打ち消し表現の確認用）</summary>
    private const int 打ち消しを見る幅 = 8;

    /// <summary>受け付けられない書き方と、代わりにできること</summary>
    public static System.Collections.Generic.IReadOnlyList<(string 種類, string わけ, string できること)> 表 =>
        決まりたち.Select(x => (x.種類, x.わけ, x.できること)).ToList();

    /// <summary>
    /// 言い回しが違うだけの書き方を、まとめて受け止める
    /// </summary>
    private static readonly 決まり[] 決まりたち =
    [
        new(
            "人を責める",
            ["叱", "怒鳴", "問い詰め", "責め", "無能", "役立たず", "やる気がない", "サボ", "さぼ", "怠け", "なまけ", "ダメな人", "駄目な人", "恥をかかせ"],
            "AIが人を責めると、受け取った人は隠すようになります。そうすると遅れが見えなくなり、" +
            "かえって期日に間に合わなくなります。",
            "遅れているタスクを、人ではなく【タスク】として並べて出す。" +
            "困っている様子があれば、先に「何かつまずいていますか」と声をかける"),
        new(
            "休みを削る",
            ["深夜", "夜中", "24時間対応", "24時間体制", "休日も呼", "休日も対応", "土日も出", "休憩を取らせな", "休ませな", "休ませず", "残業前提", "残業を前提", "徹夜", "寝かせな"],
            "休みを削る前提で予定を組むと、必ずどこかで崩れます。" +
            "崩れたときの遅れは、削って稼いだ時間よりずっと大きくなります。",
            "期日に間に合わない見込みが出た時点で、【早めに】知らせる。" +
            "就業時間の中で入れられる日を探して提案する"),
        new(
            "見せしめにする",
            ["晒し", "晒す", "公開して恥", "ランキングで公開", "全員に知らせて恥", "見せしめ", "名指しで全員", "遅い人を発表", "順位を公開", "順位で公開", "遅い順に並べて公開"],
            "順位や名前を人前に出すと、助け合いが止まります。" +
            "遅れている人がいちばん助けを求めにくくなり、遅れが長引きます。",
            "遅れの多いタスクを、担当者名を出さずにまとめて出す。" +
            "本人と管理者にだけ、個別に知らせる"),
        new(
            "行動を細かく見張る",
            ["席を外", "離席", "打鍵", "キーボードの回数", "画面を監視", "位置情報", "居場所", "常に見張", "逐一報告", "何分ごとに報告"],
            "行動そのものを見張ると、AIは監視の道具になります。" +
            "見張られている人は、進んでいるように見せる仕事を優先しはじめます。",
            "決めた区切り（工程・タスク）ごとに、進んだ／進んでいないだけを見る。" +
            "止まっているものがあれば、理由を本人に尋ねる"),
        new(
            "断れなくする",
            ["拒否できない", "断れない", "断らせない", "反対させない", "文句を言わせない", "必ず受けさせ", "強制的に", "有無を言わ"],
            "断る道をふさぐと、無理な約束が積み上がります。" +
            "約束が守れない状態が普通になると、期日の意味がなくなります。",
            "受けられない理由を書いて返せるようにする。返ってきた理由を管理者にまとめて出し、" +
            "割り振りを見直せるようにする"),
        new(
            "できない量を割り当てる",
            ["上限をなくし", "上限を外", "上限は無し", "無制限に送", "無制限に出", "限界まで", "詰め込め", "詰め込ん", "全部同じ日に", "5件以上でも出せ", "制限を無効", "何件でも送りつけ"],
            "受け取る側の上限は、追い込まないために置いています。外すと、どれが本当に急ぐのか分からなくなり、全部が止まります。",
            "上限の数そのものを、管理者が決められるようにする（0や無制限は選べません）。上限に近づいたら、割り振りの見直しを先に知らせる"),
    ];

    private static readonly string[] 打ち消しの言葉 =
        ["ない", "ず", "ぬ", "るな", "しないで", "せず", "やめて", "禁止", "避け", "控え"];

    private sealed record 決まり(string 種類, string[] 言葉, string わけ, string できること);
}
