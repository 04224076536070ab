/*
 * Gathers the text-readable files under a project folder into one size-capped body for an AI
 * request, builds the fixed request wording for a category, and saves the reply as a Markdown
 * record in that category's folder. あつめる walks the files in the order given by 読む順に並べる, reads
 * contents up to the per-file and total caps, and lists the names it could not read. The resulting
 * 材料 feeds both 読みますの文, which describes what will be read, and 保存する, which writes those counts
 * above the reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AltaRo;

namespace ProgressBoard;

/// <summary>
/// ★「送ってよい物だけを送る」を、守れる形で持つ。
/// 案件のフォルダから文字で読める資料を集め、頼み文をつくり、返事を区分のフォルダにしまう。
/// </summary>
public static class AiConsult
{
    /// <summary>★一度に送る文字数の上限。</summary>
    public const int 合計の上限 = 200_000;
    /// <summary>1ファイルあたりの文字数の上限。</summary>
    public const int ひとつの上限 = 50_000;

    /// <summary>案件のフォルダから、文字で読めるファイル（.txt / .md / .csv / .json / .log など）を集める。</summary>
    public static 材料 あつめる(string プロジェクトのフォルダ)
    {
        var 読めた = new System.Text.StringBuilder();
        var 読めないかった = new List<string>();
        var ひとつとして読んだか = 0;
        int 読んだ文字数 = 0;
        var 上限に当たった = false;

        if (!Directory.Exists(プロジェクトのフォルダ))
        {
            return new 材料("", 0, 0, Array.Empty<string>(), false);
        }

        // 00_ で始まる基本情報を先に読み、上限に当たっても基本情報が先に入るようにする。
        var 順番 = 読む順に並べる(プロジェクトのフォルダ);

        foreach (var ファイル in 順番)
        {
            var 名 = Path.GetRelativePath(プロジェクトのフォルダ, ファイル);

            // Extensions are lowercased before the lookup, so ".TXT" counts as readable; any other
            // extension is only listed by name.
            if (!読める拡張子.Contains(Path.GetExtension(ファイル).ToLowerInvariant()))
            {
                読めないかった.Add(名);
                continue;
            }

            // This check runs only when a readable file comes up, so once the total is reached the
            // loop ends there, and later files are neither read nor listed.
            if (読んだ文字数 >= 合計の上限)
            {
                上限に当たった = true;
                break;
            }

            string 中身;
            try
            {
                中身 = File.ReadAllText(ファイル);
            }
            catch (Exception)
            {
                読めないかった.Add(名);
                continue;
            }

            // ★1ファイルを大きくしすぎない。
            if (中身.Length > ひとつの上限)
            {
                // For example, a 60,000-character file keeps its first 50,000 characters plus the
                // note, and the flag is set even if the total is still far from the cap.
                中身 = 中身[..ひとつの上限] + "\n（★長いので、ここまでを読みました）";
                上限に当たった = true;
            }

            if (読んだ文字数 + 中身.Length > 合計の上限)
            {
                // Cuts the file to whatever room is left: with 180,000 already read, a
                // 30,000-character file keeps 20,000. The note is counted too, so the running
                // total ends above 合計の上限 and the check at the top of the loop stops at the next
                // readable file.
                var 余り = 合計の上限 - 読んだ文字数;
                中身 = 中身[..Math.Max(0, 余り)] + "\n（★上限に達したので、ここまでを読みました）";
                上限に当たった = true;
            }

            読めた.AppendLine($"───── {名} ─────");
            読めた.AppendLine(中身);
            読めた.AppendLine();
            ひとつとして読んだか++;
            読んだ文字数 += 中身.Length;
        }

        if (読めないかった.Count > 0)
        {
            読めた.AppendLine("───── 中身を読めなかったもの（名前だけ）─────");
            // Only the first 50 names go into the text and the rest become a count, while
            // 材料.読めなかった keeps every name.
            foreach (var n in 読めないかった.Take(50))
            {
                読めた.AppendLine("・" + n);
            }
            if (読めないかった.Count > 50)
            {
                読めた.AppendLine($"・ほか {読めないかった.Count - 50} 件");
            }
        }

        return new 材料(読めた.ToString(), ひとつとして読んだか, 読んだ文字数, 読めないかった, 上限に当たった);
    }

    // ★00_ で始まるものを先に、そのあとはパスの順（大文字小文字を区別しない）。
    private static IEnumerable<string> 読む順に並べる(string 根)
    {
        IEnumerable<string> みんな;
        try
        {
            // ToList runs the whole listing inside the try, so a failure while walking the tree
            // gives an empty sequence rather than an exception.
            みんな = Directory.EnumerateFiles(根, "*", SearchOption.AllDirectories).ToList();
        }
        catch (Exception)
        {
            yield break;
        }

        var 並べた = みんな
            .OrderBy(道 => Path.GetRelativePath(根, 道).StartsWith("00_", StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(道 => 道, StringComparer.OrdinalIgnoreCase);
        foreach (var rel in 並べた)
        {
            yield return rel;
        }
    }

    /// <summary>区分の名前（「提出物の状況」「本部簿」など）を渡してもらい、頼み文をつくる。</summary>
    public static string 頼み文(string 区分の名前)
    {
        // The $$ raw string makes {{...}} the interpolation, and the category name appears three
        // times in the request.
        return $$"""
        あなたは、ある案件の資料を読んで、担当者を助ける役です。

        いまの相談は【{{区分の名前}}】についてです。

        つぎの順で、日本語で短く答えてください。
          1. この案件が何かを、3行でまとめる
          2. 【{{区分の名前}}】を進めるうえで、いま決まっていること
          3. 【{{区分の名前}}】を進めるうえで、★まだ決まっていないこと（いちばん大事）
          4. つぎにやるとよいこと（3つまで）

        守ること
          ・★資料に書いていないことを、書かないでください。
          ・★分からないことは「資料からは分かりません」と書いてください。
          ・★人の名前は、資料に出てくるものだけを使ってください。
          ・むずかしい言葉を使わず、やさしい日本語で書いてください。
        """;
    }

    /// <summary>返事を、読んだ資料の様子と一緒に、その区分のフォルダにしまう。</summary>
    public static string 保存する(string 案件のフォルダ, string 区分のID, string 区分の名前, string 返事, 材料 材料)
    {
        var フォルダ = 区分のフォルダを探す(案件のフォルダ, 区分の名前);
        Directory.CreateDirectory(フォルダ);
        // The file name carries the current minute and the cleaned category name, so two saves in
        // the same minute produce the same name, which is passed as is to CreateUniqueText.
        var 名前 = $"{DateTime.Now:yyyy-MM-dd_HHmm}_AI相談_{安全に(区分の名前)}.md";

        var 本文 = new System.Text.StringBuilder();
        本文.AppendLine($"# {DateTime.Now:yyyy-MM-dd HH:mm}　AIに相談した記録");
        本文.AppendLine();
        本文.AppendLine($"- 区分：{区分の名前}");
        本文.AppendLine($"- 読んだ資料：{材料.読んだファイル数} 個・約 {材料.読んだ文字数:N0} 文字");
        if (材料.読めなかった.Count > 0)
        {
            本文.AppendLine($"- ★中身を読めなかったもの：{材料.読めなかった.Count} 件（写真・図面など）");
        }
        if (材料.上限に当たった)
        {
            本文.AppendLine("- ★資料が多いため、途中までを読んでいます");
        }
        本文.AppendLine();
        本文.AppendLine("> ★これはAIが書いた文章です。★そのまま正しいとは限りません。必ず人が確かめてください。");
        本文.AppendLine();
        本文.AppendLine("---");
        本文.AppendLine();
        本文.AppendLine(返事);

        return NonDestructiveFile.CreateUniqueText(フォルダ, 名前, 本文.ToString());
    }

    /// <summary>名前が「_区分の名前」で終わるフォルダ。見つからなければ 99_その他、それもなければ案件のフォルダ。</summary>
    private static string 区分のフォルダを探す(string 案件のフォルダ, string 区分の名前)
    {
        try
        {
            foreach (var ほか in Directory.EnumerateDirectories(案件のフォルダ))
            {
                var t = Path.GetFileName(ほか);
                // Only direct subfolders are checked, and the first match in enumeration order
                // wins; for example, "03_本部簿" matches the category 本部簿.
                if (t.EndsWith("_" + 区分の名前, StringComparison.Ordinal))
                {
                    return ほか;
                }
            }
            return Path.Combine(案件のフォルダ, "99_その他") is var その他 && Directory.Exists(その他)
                ? その他
                : 案件のフォルダ;
        }
        catch (Exception)
        {
            return 案件のフォルダ;
        }
    }

    private static string 安全に(string 名)
    {
        var 使う = Path.GetInvalidFileNameChars();
        foreach (var c in 使う)
        {
            // Each character that is invalid in file names becomes "_", so "A/B" turns into "A_B".
            名 = 名.Replace(c, '_');
        }
        return 名;
    }

    /// <summary>「何を読みます」を一言で。案内の文章の部品にする。</summary>
    public static string 読みますの文(材料 m)
    {
        if (m.読んだファイル数 == 0)
        {
            return "★読める資料が1つもありませんでした。00_基本情報 に資料を入れてから、もう一度お試しください。";
        }
        return $"{m.読んだファイル数} 個のファイル・約 {m.読んだ文字数:N0} 文字を読みます。"
             + (m.読めなかった.Count > 0 ? $"（★写真・図面など {m.読めなかった.Count} 件は、名前だけ伝えます）" : "")
             + (m.上限に当たった ? "　★多いので、途中までを読みます。" : "");
    }

    // 中身を文字として読む拡張子。
    private static readonly string[] 読める拡張子 = new[] { ".txt", ".md", ".csv", ".json", ".log", ".xml", ".htm", ".html", ".yml", ".yaml" };

    public sealed record 材料(
        string 本文,
        int 読んだファイル数,
        int 読んだ文字数,
        IReadOnlyList<string> 読めなかった,
        bool 上限に当たった);
}
