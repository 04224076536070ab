/*
 * Email format checks. IsValidEmail gives a yes or no answer, RegistrationEmailProblem returns the
 * first problem message or null, and NormalizeEmail trims and lowercases the address.
 */
namespace LandeRia;

/// <summary>
/// メールアドレスのきまり。
/// </summary>
public static class UserIdentityRule
{
    public static bool IsValidEmail(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Length > 254)
        {
            return false;
        }
        return System.Net.Mail.MailAddress.TryCreate(text, out var address)
            && string.Equals(address.Address, text, StringComparison.OrdinalIgnoreCase)
            && text.Contains('@', StringComparison.Ordinal);
    }

    public static string NormalizeEmail(string value) => value.Trim().ToLowerInvariant();

    /// <summary>
    /// 申し込み用の規則。駄目な時だけ、なぜ駄目かの文を返す。
    ///
    /// 調べるのは書式だけ。実在の確認はメールでしかできない。
    /// </summary>
    public static string? RegistrationEmailProblem(string? value)
    {
        var raw = value ?? "";
        var text = raw.Trim();
        if (text.Length == 0)
        {
            return "メールアドレスを入れてください。";
        }
        // Tests the untrimmed input, so leading or trailing spaces are rejected. Any character
        // above '~' is also rejected, which covers all non-ASCII text.
        if (raw.Any(c => c > '~' || char.IsWhiteSpace(c)))
        {
            return "メールアドレスに全角の字や空白は使えません（前・後ろの空白も）。半角で入れてください。";
        }
        var at = text.IndexOf('@');
        if (at < 0 || at != text.LastIndexOf('@'))
        {
            return "メールアドレスには @ を 1 つだけ入れてください。";
        }
        var 名前 = text[..at];
        var 場所 = text[(at + 1)..];
        if (名前.Length == 0)
        {
            return "@ の前（名前の部分）を入れてください。";
        }
        if (場所.Length == 0 || 場所.Split('.').Length < 2 || 場所.Split('.').Any(p => p.Length == 0) || 場所.Split('.')[^1].Length < 2)
        {
            return "メールアドレスの形が正しくありません。@ の後ろを「example.co.jp」のように、点で区切って入れてください。";
        }
        if (!IsValidEmail(text) || text.Length > 254)
        {
            return "メールアドレスの形が正しくありません。";
        }
        return null;
    }
}
