/*
 * Turns the text of a simple .eml file into an IncomingMail and rejects what it cannot read
 * plainly. After line endings are normalized, headers and body are split at the first blank line,
 * and multipart, base64 or quoted-printable mails are refused. When the Message-ID is missing or
 * unusual, an ID is derived from a hash of the whole text, so importing the same file twice gives
 * the same ID.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PrineRel;

public static class EmlImport
{
    public static IncomingMail Parse(string text)
    {
        // The limit counts characters, not bytes.
        if (text.Length is < 20 or > 1_000_000)
            throw new InvalidDataException("メールファイルは1MB以下の .eml を選んでください。");
        string normalized = text.Replace("\r\n", "\n");
        int split = normalized.IndexOf("\n\n", StringComparison.Ordinal);
        if (split < 0) throw new InvalidDataException(".eml のヘッダーを読み取れません。");
        string headers = normalized[..split];
        string body = normalized[(split + 2)..].Trim();
        if (Regex.IsMatch(headers, "(?im)^Content-Type:\\s*multipart/|^Content-Transfer-Encoding:\\s*(base64|quoted-printable)"))
            throw new InvalidDataException("添付・特殊形式の .eml はまだ読み取れません。Outlook取り込みを使ってください。");
        string from = Header(headers, "From");
        string subject = Header(headers, "Subject");
        if (string.IsNullOrWhiteSpace(from) || !from.Contains('@') || string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(body))
            throw new InvalidDataException("送信者、件名、本文を確認できません。メールは登録していません。");
        string messageId = Header(headers, "Message-ID").Trim('<', '>');
        // IDs longer than 200 characters or with other characters are replaced as well; the
        // fallback is the first 24 hex digits of SHA-256 over the normalized text.
        if (!Regex.IsMatch(messageId, "^[A-Za-z0-9._@+%-]{1,200}$"))
            messageId = "eml-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant()[..24];
        string conversation = Header(headers, "In-Reply-To").Trim('<', '>');
        // Without In-Reply-To, the mail starts its own conversation keyed by its message ID.
        if (string.IsNullOrWhiteSpace(conversation)) conversation = "conv-" + messageId;
        return new IncomingMail(messageId, conversation, from.Trim(), subject.Trim(), body,
            Header(headers, "To"), Header(headers, "Cc"));
    }
    private static string Header(string headers, string name)
    {
        // Matches the name case-insensitively and takes the first matching header only, with its
        // value read up to the end of that line.
        var match = Regex.Match(headers, "(?im)^" + Regex.Escape(name) + ":\\s*(.+)$");
        return match.Success ? match.Groups[1].Value.Trim() : "";
    }
}
