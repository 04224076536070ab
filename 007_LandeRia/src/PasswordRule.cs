/*
 * 調べる checks a candidate password and returns every problem it finds, not just the first one. It
 * applies length, letter, digit and upper-case rules, rejects whitespace-only input, input
 * containing the login name, common words and single repeated characters. 短さの下限 chooses the length
 * by role, and 案内 builds the matching guidance text.
 */
namespace LandeRia;

/// <summary>
/// 合言葉（パスワード）のきまり。
///
/// 長さ・英字・数字・大文字を求め、ログイン名や定番の言葉、
/// 同じ字のくり返しは止めます。
/// </summary>
public static class PasswordRule
{
    /// <summary>
    /// Both this and 管理者の長さ are 10, so 短さの下限 currently returns 10 for either role.
    /// </summary>
    public const int 利用者の長さ = 10;

    public const int 管理者の長さ = 10;

    public static int 短さの下限(UserRole role)
        => role == UserRole.Admin ? 管理者の長さ : 利用者の長さ;

    /// <summary>きまりに合わない点。何も無ければ空。</summary>
    public static IReadOnlyList<string> 調べる(string? password, string userName, UserRole role)
    {
        var 困り = new List<string>();
        // Null is treated as empty, which yields the length, letter, digit and upper-case problems
        // while the whitespace and repetition checks are skipped.
        var p = password ?? "";

        var 長さの下限 = 短さの下限(role);
        if (p.Length < 長さの下限)
        {
            困り.Add($"{長さの下限}文字以上にしてください（いまは {p.Length} 文字です）。");
        }

        if (!p.Any(char.IsAsciiLetter))
        {
            困り.Add("英字を1文字以上入れてください。");
        }
        if (!p.Any(char.IsAsciiDigit))
        {
            困り.Add("数字を1文字以上入れてください。");
        }
        if (!p.Any(char.IsAsciiLetterUpper))
        {
            困り.Add("大文字を1文字以上入れてください。");
        }

        // 空白だけのものには意味が無く、合言葉としては扱いづらい。
        if (p.Trim().Length == 0 && p.Length > 0)
        {
            困り.Add("空白だけにはできません。");
        }

        // ログイン名そっくりのものは、当てられやすい。大文字の違いでは避けられない。
        var 小文字のパスワード = p.ToLowerInvariant();
        var 小文字の名前 = (userName ?? "").Trim().ToLowerInvariant();
        // Names shorter than 3 characters after trimming are not checked. For example, user "kit"
        // with "MyKit77xyz" is rejected because "mykit77xyz" contains "kit".
        if (小文字の名前.Length >= 3 && 小文字のパスワード.Contains(小文字の名前, StringComparison.Ordinal))
        {
            困り.Add("ログイン名と同じ言葉は使えません。");
        }

        // 定番のくり返しは、いくら長くても名簿を集めると必ず当たる。
        var 数字のとなりが消えた言葉 = 小文字のパスワード.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '!', '?', '.');
        foreach (var 言葉 in よくある言葉)
        {
            if (小文字のパスワード == 言葉 || 数字のとなりが消えた言葉 == 言葉)
            {
                困り.Add($"よく使われる言葉（{言葉}）は使えません。すぐ破られます。");
                break;
            }
        }

        // 同じ字のくり返しだけのものは、長さだけの信号を欺いてしまう。
        if (p.Length > 0 && p.Distinct().Count() == 1)
        {
            困り.Add("同じ文字のくり返しだけにはできません。");
        }

        return 困り;
    }

    public static string 案内(UserRole role)
        => $"{短さの下限(role)}文字以上にしてください。"
         + "英字と数字を入れ、大文字を1文字以上入れてください。";

    /// <summary>ここで引いた言葉が、そのまま合言葉だったら通さない定番。</summary>
    public static IReadOnlyList<string> よくある言葉 { get; } = new[]
    {
        "password", "passw0rd", "qwerty", "abc123", "123456", "12345678",
        "123456789", "111111", "000000", "iloveyou", "admin", "administrator",
        "welcome", "letmein", "monkey", "dragon", "sunshine", "princess",
        "football", "baseball", "networks", "network", "brilevio", "ixvofen",
        "ネットワークス",
    };
}
