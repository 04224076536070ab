/*
 * Keeps the admin's AI requests as a JSON list in one file, in the order they were added, and
 * turns the enabled ones into a prefix for AI instructions. Every change reads the whole file,
 * edits the list and rewrites it through 書く, which also keeps at most 上限 entries; read failures
 * come back as an empty list. 足す stamps each entry with the injected clock. AIへ渡す文 puts 考える順番
 * ahead of the numbered requests, and 指示に足す prepends that block to an instruction.
 */
using System.IO;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>
/// ★AIへのお願いの置き場。<br/>
/// 管理者が「AIにこう答えさせたい」と書いたものを、AIに渡す文の頭に積みます。
/// </summary>
public sealed class AdminAiWishStore
{
    private readonly string 道;
    /// <summary>
    /// Clock for the At stamp; defaults to DateTime.Now.
    /// </summary>
    private readonly System.Func<System.DateTime> いま;

    /// <summary>
    /// ★AIが考える順番を、AIに渡す文に固定して差し込む文。<br/>
    /// 管理者が足したお願いの中身より前に出るので、お願いの中身では上書きできません。
    /// </summary>
    public const string 考える順番 =
        "【AIが考える順番\u3000★絶対条件】\r\n" +
        "★答えを出すときは、必ずこの順で見てください。\r\n" +
        "  ① 契約会社のお客のメリット\u3000（このシステムを使う会社の、その先のお客様）\r\n" +
        "  ② 契約会社のメリット\u3000\u3000\u3000\u3000（このシステムを使っている会社そのもの）\r\n" +
        "  ③ 契約会社のユーザー\u3000\u3000\u3000\u3000（実際に画面を使うかた）\r\n" +
        "★①が最上位です。迷ったら「その先のお客様にとってどうか」から考えてください。\r\n" +
        "★ただし③を切り捨ててはいけません。★③を守ることが①②の土台です。\r\n" +
        "\u3000人を追い込んで①を通そうとすると、隠しごとが増え、結局①が守れなくなります。";

    public AdminAiWishStore(string 道, System.Func<System.DateTime>? いま = null)
    {
        this.道 = 道;
        this.いま = いま ?? (() => System.DateTime.Now);
    }

    /// <summary>管理者フォルダのどこに置くか</summary>
    public static string 置き場(string フォルダ) => Path.Combine(フォルダ, "AIへのお願い.json");

    /// <summary>いままでに入れたお願い（入っている順。先頭が最初）</summary>
    public System.Collections.Generic.List<AdminAiWish> 読む()
    {
        try
        {
            if (!File.Exists(道)) return [];
            // A missing file and a file holding JSON null both read as an empty list. Because any
            // failure also reads as empty, a later 足す on a broken file rewrites it with only the
            // new entry.
            return JsonSerializer.Deserialize<System.Collections.Generic.List<AdminAiWish>>(File.ReadAllText(道)) ?? [];
        }
        catch (System.Exception)
        {
            return []; // 壊れていても画面は開く（管理者画面の他の場所を巻き込まない）
        }
    }

    public void 書く(System.Collections.Generic.IEnumerable<AdminAiWish> ものたち)
    {
        string? フォルダ = Path.GetDirectoryName(道);
        // The folder is created first so the write does not fail on a missing directory;
        // GetDirectoryName is null only for a root path.
        if (フォルダ is not null) Directory.CreateDirectory(フォルダ);
        // Entries past 上限 are dropped, keeping the earliest ones.
        var ならび = ものたち.Take(AdminAiWishReview.上限).ToList();
        File.WriteAllText(道, JsonSerializer.Serialize(ならび, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>あと何件入れられるか</summary>
    public int あと何件 => System.Math.Max(0, AdminAiWishReview.上限 - 読む().Count);

    /// <summary>
    /// お願いを足す。上限に達していたら入れない（黙って上書きしない）<br/>
    /// <paramref name="もとの文"/>・<paramref name="AIの返事"/>：この中身にしたきっかけ
    /// </summary>
    public AdminAiWish 足す(string 文, string 人, string もとの文 = "", string AIの返事 = "")
    {
        // Checks run in this order: empty, length over 文字数の上限 after trimming, full list, then
        // duplicate. Each failure is an InvalidOperationException whose message the window shows
        // as is.
        string 中身 = (文 ?? "").Trim();
        if (中身.Length == 0) throw new System.InvalidOperationException("★お願いの中身を書いてください。");
        if (中身.Length > AdminAiWishReview.文字数の上限) throw new System.InvalidOperationException($"★長すぎます（{中身.Length} 文字）。{AdminAiWishReview.文字数の上限} 文字までにしてください。");

        var いままで = 読む();
        if (いままで.Count >= AdminAiWishReview.上限)
            throw new System.InvalidOperationException(
                $"★お願いは {AdminAiWishReview.上限} 件までです。" +
                "★先に、いらないものを消してください。");

        // Stored text is trimmed and compared ordinally, so only exact matches count as
        // duplicates.
        if (いままで.Any(x => string.Equals(x.Text.Trim(), 中身, System.StringComparison.Ordinal)))
            throw new System.InvalidOperationException("★同じお願いが、すでに入っています。");

        var 新しいもの = new AdminAiWish
        {
            Text = 中身,
            Original = (もとの文 ?? "").Trim(),
            Answer = (AIの返事 ?? "").Trim(),
            By = (人 ?? "").Trim(),
            At = いま().ToString("yyyy-MM-dd HH:mm"),
            Enabled = true,
        };
        いままで.Add(新しいもの);
        書く(いままで);
        return 新しいもの;
    }

    /// <summary>お願いを消す。中身が同じものをまとめて消す</summary>
    public bool 消す(string 文)
    {
        var いままで = 読む();
        var 名前 = (文 ?? "").Trim();
        // RemoveAll drops every entry with the same trimmed text; when none is found the file is
        // left untouched.
        int 消した数 = いままで.RemoveAll(x => string.Equals(x.Text.Trim(), 名前, System.StringComparison.Ordinal));
        if (消した数 == 0) return false;
        書く(いままで);
        return true;
    }

    /// <summary>お願いを、使う／使わないに切り替える（消さずに止められる）</summary>
    public bool 切り替える(string 文, bool 使う)
    {
        var いままで = 読む();
        var 名前 = (文 ?? "").Trim();
        // Only the first matching entry is switched.
        var 対象 = いままで.FirstOrDefault(x => string.Equals(x.Text.Trim(), 名前, System.StringComparison.Ordinal));
        if (対象 is null) return false;
        対象.Enabled = 使う;
        書く(いままで);
        return true;
    }

    /// <summary>
    /// AIに渡す文に足す文。使うにしてあるものだけ。<br/>
    /// 何もなければ空の文を返す
    /// </summary>
    public string AIへ渡す文()
    {
        var 使うもの = 読む().Where(x => x.Enabled && x.Text.Trim().Length > 0).ToList();
        // With nothing enabled the result is empty, so 考える順番 is also left out and 指示に足す returns
        // the instruction unchanged.
        if (使うもの.Count == 0) return "";

        var 文章 = new System.Text.StringBuilder();
        文章.AppendLine(考える順番);
        文章.AppendLine();
        文章.AppendLine("【この職場の管理者からのお願い】");
        文章.AppendLine("★下のお願いは、基本の決まりの範囲の中で聞いてください。");
        文章.AppendLine("★基本の決まり（人を責めない・追い込まない・断る道を残す）を、これで上書きはできません。");
        文章.AppendLine();
        // Numbers count only enabled entries: with three stored and the second disabled, the
        // output is 1. first and 2. third.
        for (int i = 0; i < 使うもの.Count; i++) 文章.AppendLine($"{i + 1}. {使うもの[i].Text}");
        return 文章.ToString().TrimEnd();
    }

    /// <summary>
    /// AIに渡す指示文の頭に、会社のお願い（プロジェクト管理の置き場の AIへのお願い.json）を積む。
    /// お願いが無ければ指示文のまま。
    /// </summary>
    public static string 指示に足す(string 指示)
    {
        // Builds a store on the shared folder on each call, so the file is reread every time.
        var 足す文 = new AdminAiWishStore(置き場(AltaRo.NwsPaths.SharedDataFolder("プロジェクト管理"))).AIへ渡す文();
        return 足す文.Length == 0 ? 指示 : 足す文 + "\r\n\r\n" + 指示;
    }
}
