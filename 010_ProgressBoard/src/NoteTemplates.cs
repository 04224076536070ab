/*
 * Builds Markdown note templates for the spec and ui steps and checks filled-in notes against
 * them. Blank writes a title, a reminder, and each required heading followed by its guide lines
 * from Guides. MissingHeadings reports headings that are absent, or whose section holds only blank
 * lines, ※ notes or untouched guide lines. It compares text with whitespace removed, so spacing
 * differences don't count. Milestones maps percent thresholds of the ui step to descriptions used
 * by MeaningOf and NextOf.
 */
using System.Text;

namespace ProgressBoard;

/// <summary>
/// 進捗メモのひな形。ステップごとに必ず埋める見出しと、見出しの下に出す書き方の案内を持つ。
/// ひな形は Markdown で作る。
/// </summary>
public static class NoteTemplates
{
    /// <summary>ステップごとに必ず埋める見出し</summary>
    public static readonly Dictionary<string, string[]> RequiredHeadings = new()
    {
        ["spec"] =
        [
            "1　システムの概要",
            "2　システムのメリット",
            "3　システムの仕組み",
            "4　システムの機能",
            "5　要件定義",
            "6　何から進めていくべきか",
            "7　ゴール（何をもってゴールとするか）",
        ],
        ["ui"] =
        [
            "1　予想画面数（機能を満たすのに必要な画面）",
            "2　画面の一覧",
            "3　画面ごとの役割",
            "4　画面のつながり（どこから来て、どこへ行くか）",
            "5　実際の画面（画像）",
            "6　承認の記録",
        ],
    };

    /// <summary>空白（全角空白も）を除いて、見出しや案内と比べるための形にする</summary>
    static string Squash(string s) => new string(s.Where(c => !char.IsWhiteSpace(c) && c != '　').ToArray());

    /// <summary>ひな形があるステップか</summary>
    public static bool HasTemplate(string stepId) => RequiredHeadings.ContainsKey(stepId);

    /// <summary>
    /// ％ごとの目印
    /// </summary>
    public static readonly Dictionary<string, (int Percent, string Text)[]> Milestones = new()
    {
        ["ui"] =
        [
            (50, "プログラム実装前に、使われることが予想される画面を作った（★画像を貼ること）"),
            (75, "★ボス、またはそのプロジェクトの責任者が承認した"),
            (90, "プログラム着手から、機能の実装まで進んだ"),
            (100, "画面が完成し、直しが出ていない"),
        ],
    };

    /// <summary>今の数字がどの目印に届いているか</summary>
    public static string MeaningOf(string stepId, int percent)
    {
        // A step without milestones gives an empty string.
        if (!Milestones.TryGetValue(stepId, out var steps)) return "";
        var reached = "";
        // Sorting ascending lets the highest reached threshold win: percent 80 for ui yields the
        // 75% text.
        foreach (var (p, text) in steps.OrderBy(x => x.Percent))
            if (percent >= p) reached = $"{p}%　{text}";
        // Below the lowest threshold, for example 30 for ui, the percent is echoed with a
        // not-yet-reached note.
        return reached.Length > 0 ? reached : $"{percent}%　（まだ最初の段階に届いていません）";
    }

    /// <summary>次に届く目印（もう無ければ空）</summary>
    public static string NextOf(string stepId, int percent)
    {
        if (!Milestones.TryGetValue(stepId, out var steps)) return "";
        // With no higher milestone, FirstOrDefault returns the default tuple, whose Percent is 0,
        // so the check below yields an empty string. At 100 nothing follows.
        var next = steps.OrderBy(x => x.Percent).FirstOrDefault(x => x.Percent > percent);
        return next.Percent > 0 ? $"次は {next.Percent}%　{next.Text}" : "";
    }

    /// <summary>
    /// 新しいメモに出すひな形（見出し＋書き方の案内）
    /// </summary>
    public static string Blank(string stepId, string projectName)
    {
        if (!RequiredHeadings.TryGetValue(stepId, out var headings)) return "";
        // Only spec and ui have names; any other key in RequiredHeadings would get an empty step
        // name.
        var stepName = stepId switch { "spec" => "仕様設計", "ui" => "画面設計", _ => "" };
        var s = new StringBuilder();
        s.AppendLine($"# {projectName}　{stepName}");
        s.AppendLine();
        // The count comes from the heading list: 7 for spec and 6 for ui.
        s.AppendLine($"※ この{headings.Length}つは必ず埋めてください。空のままだと、この画面が赤で知らせます。");
        s.AppendLine();
        foreach (var h in headings)
        {
            s.AppendLine("## " + h);
            s.AppendLine();
            if (Guides.TryGetValue(h, out var guideLines))
                foreach (var gl in guideLines)
                    s.AppendLine(gl.Length == 0 ? "" : gl.StartsWith('-') || gl.StartsWith('*') ? gl : "- " + gl);
            s.AppendLine();
        }
        return s.ToString();
    }

    /// <summary>足りない見出し（見出しが無いか、その下に案内以外の行が無いもの）</summary>
    public static List<string> MissingHeadings(string stepId, string text)
    {
        var missing = new List<string>();
        if (!RequiredHeadings.TryGetValue(stepId, out var headings)) return missing;

        // CRLF is normalized so the text splits cleanly on '\n'.
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        foreach (var h in headings)
        {
            // Only the first line matching the heading is checked.
            int at = Array.FindIndex(lines, l => IsHeadingOf(l, h));
            if (at < 0) { missing.Add(h); continue; }

            bool hasBody = false;
            for (int i = at + 1; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                // A section ends at the next line starting with '#', which includes subheadings.
                if (line.StartsWith('#')) break;
                // Blank lines, ※ notes and unchanged guide lines are skipped. The first other line
                // counts as content.
                if (line.Length == 0 || line.StartsWith("※") || IsGuideLine(h, line)) continue;
                hasBody = true; break;
            }
            if (!hasBody) missing.Add(h);
        }
        return missing;
    }

    /// <summary>見出しの行が、このひな形の見出しかどうか</summary>
    private static bool IsHeadingOf(string line, string heading)
    {
        var l = line.Trim().TrimStart('#').Trim();
        var h = heading.Trim();
        if (l.Equals(h, StringComparison.Ordinal)) return true;

        // 空白の違いだけなら同じ見出しとみなす（先頭の字は同じであること）
        return h.Length > 0 && l.StartsWith(h.Substring(0, 1), StringComparison.Ordinal) && l.Length > 1
               && Squash(l) == Squash(h);
    }

    /// <summary>案内の字をそのまま残した行を、その人が埋めた行と数えない</summary>
    private static bool IsGuideLine(string heading, string line)
    {
        if (!Guides.TryGetValue(heading, out var guideLines)) return false;
        // Bullet markers and spaces are trimmed from both the line and the guides before
        // squashing, so "承認した人：" matches the guide "- 承認した人：" with or without its dash.
        var core = Squash(line.TrimStart('-', '*', ' '));
        return guideLines.Any(g => Squash(g.TrimStart('-', '*', ' ')) == core);
    }

    // 見出しごとの書き方の案内
    private static readonly Dictionary<string, string[]> Guides = new()
    {
        ["1　システムの概要"] =
        [
            "何をするシステムか、3行で。",
            "★誰が使うか（社内／顧客／現場）も書く。",
        ],
        ["2　システムのメリット"] =
        [
            "使う人にとって何が良くなるか。",
            "弊社にとって何が良くなるか（収益・コスト・手間）。",
            "★「今どう困っているか」も書くと伝わる。",
        ],
        ["3　システムの仕組み"] =
        [
            "どう動くかを、順番に。",
            "",
            "**★外部システムとの連動**",
            "- 連動するもの：（無ければ「なし」と書く）",
            "- そこが止まったらどうなるか：",
            "- **対策は検討済みか**：（済／未）　内容：",
        ],
        ["4　システムの機能"] =
        [
            "できることを箇条書きで。",
            "★「これはやらない」も書く（取り違え防止）。",
        ],
        ["5　要件定義"] =
        [
            "守らなければいけない条件。",
            "- 動く環境（OS・機器・回線）：",
            "- 速さ・容量の目安：",
            "- 安全のきまり（外に出さない情報など）：",
            "- 法律・社内規程で決まっていること：",
        ],
        ["6　何から進めていくべきか"] =
        [
            "順番と理由。",
            "★後から直すと高くつくものを先にする。",
        ],
        ["1　予想画面数（機能を満たすのに必要な画面）"] =
        [
            "★この機能を満たすのに、だいたい何画面が要るか。",
            "- 必要と見込む画面数：　　画面",
            "- いま作れている画面数：　　画面",
            "- ★数が変わったら、そのつど直す（見込み違いが早く分かるため）",
        ],
        ["2　画面の一覧"] =
        [
            "この仕組みで使う画面を、すべて並べる。",
            "★まだ作っていない画面も書く（抜けを防ぐため）。",
        ],
        ["3　画面ごとの役割"] =
        [
            "その画面で、誰が何をするか。",
            "★見るだけの画面か、入力する画面かを分けて書く。",
        ],
        ["4　画面のつながり（どこから来て、どこへ行くか）"] =
        [
            "どの画面から来て、どこへ進むか。",
            "★行き止まりが無いか確かめる。",
        ],
        ["5　実際の画面（画像）"] =
        [
            "★下の「画像を貼る」ボタンから、実際の画面を貼ってください。",
            "文字の説明だけでは、承認の判断ができません。",
        ],
        ["6　承認の記録"] =
        [
            "★75%にするには、ここに承認の記録が要ります。",
            "- 承認した人：",
            "- 承認した日：",
            "- 承認したときの画面（画像や場所）：",
        ],
        ["7　ゴール（何をもってゴールとするか）"] =
        [
            "★「これができたら終わり」と言い切れる形で書く。",
            "- 数で言えるもの（例：検査◯項目が全部通る）：",
            "- 人が見て確かめるもの（例：ボスが実機で1回確認）：",
        ],
    };
}
