/*
 * Turns a raw message of 20 bytes to 1 MB into an IncomingMail. The bytes are split into a Latin-1
 * header block and a raw body, and headers are unfolded and decoded from MIME encoded words. The
 * body is searched for the first plain-text part, falling back to HTML converted to text. Transfer
 * encodings are undone before the part's charset is applied. A missing sender raises an error,
 * while a missing subject, body or Message-ID gets a placeholder.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PrineRel;

public static class MimeMail
{
    public const int MaxBytes = 1_000_000;

    /// <summary>
    /// Registers legacy code pages such as Shift_JIS so GetEncoding can find them.
    /// </summary>
    static MimeMail() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static IncomingMail Parse(byte[] raw)
    {
        if (raw.Length is < 20 or > MaxBytes)
            throw new InvalidDataException("1MB を超えるメールは取り込みません。");
        var (headers, body) = Split(raw);
        var from = DecodeHeader(Header(headers, "From"));
        var subject = DecodeHeader(Header(headers, "Subject"));
        var text = ExtractText(headers, body).Trim();
        if (string.IsNullOrWhiteSpace(from) || !from.Contains('@'))
            throw new InvalidDataException("差出人を読み取れません。");
        if (string.IsNullOrWhiteSpace(subject)) subject = "（件名なし）";
        if (string.IsNullOrWhiteSpace(text)) text = "（本文なし）";
        // A Message-ID with characters outside the allowed set, or longer than 200, is replaced by
        // "imap-" plus the first 24 hex digits of the message's SHA-256, so the same raw bytes
        // always give the same id.
        var id = Header(headers, "Message-ID").Trim().Trim('<', '>');
        if (!Regex.IsMatch(id, @"^[A-Za-z0-9._@+%$=-]{1,200}$"))
            id = "imap-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw)).ToLowerInvariant()[..24];
        var inReplyTo = Header(headers, "In-Reply-To").Trim().Trim('<', '>');
        // Without In-Reply-To, the message starts its own thread keyed by its id.
        if (string.IsNullOrWhiteSpace(inReplyTo)) inReplyTo = "conv-" + id;
        return new IncomingMail(id, inReplyTo, from.Trim(), subject.Trim(), text,
            DecodeHeader(Header(headers, "To")), DecodeHeader(Header(headers, "Cc")));
    }

    /// <summary>
    /// Looks for CRLF CRLF first, then LF LF; with neither, the whole message counts as headers and
    /// the body is empty. Headers go through Latin-1 so every byte maps to one char and survives
    /// until decoding.
    /// </summary>
    private static (string Headers, byte[] Body) Split(byte[] raw)
    {
        var separator = IndexOf(raw, "\r\n\r\n"u8.ToArray());
        var length = 4;
        if (separator < 0) { separator = IndexOf(raw, "\n\n"u8.ToArray()); length = 2; }
        if (separator < 0) return (Latin1(raw), []);
        return (Latin1(raw.AsSpan(0, separator).ToArray()), raw.AsSpan(separator + length).ToArray());
    }

    private static string Latin1(byte[] b) => Encoding.Latin1.GetString(b);

    private static string Header(string headers, string name)
    {
        // Continuation lines are joined with a space. The first header of that name wins, matched
        // in any case, and an absent header yields an empty string.
        var unfolded = Regex.Replace(headers.Replace("\r\n", "\n"), @"\n[ \t]+", " ");
        var match = Regex.Match(unfolded, @"(?im)^" + Regex.Escape(name) + @":[ \t]*(.*)$");
        return match.Success ? match.Groups[1].Value.Trim() : "";
    }

    private static string Param(string headerValue, string name)
    {
        // The value may be quoted or a bare token ending at a semicolon or whitespace.
        var match = Regex.Match(headerValue, name + @"\s*=\s*(?:""([^""]*)""|([^;\s]+))", RegexOptions.IgnoreCase);
        return match.Success ? (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value) : "";
    }

    public static string DecodeHeader(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Whitespace between adjacent encoded words is removed so they join, since it is not part
        // of the text.
        value = Regex.Replace(value, @"\?=\s+=\?", "?==?");
        var decoded = Regex.Replace(value, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
        {
            var enc = GetEncoding(m.Groups[1].Value);
            // Q encoding uses underscore for space before the =XX escapes are undone.
            var bytes = m.Groups[2].Value is "B" or "b"
                ? SafeBase64(m.Groups[3].Value)
                : QuotedPrintable(Encoding.ASCII.GetBytes(m.Groups[3].Value.Replace('_', ' ')));
            return enc.GetString(bytes);
        });
        // Headers sent as raw UTF-8 arrive as Latin-1 chars, and re-reading them as UTF-8 turns
        // "Ã©" back into "é". The strict decoder throws on bytes that are not valid UTF-8, and the
        // Latin-1 text is then kept.
        if (decoded.Any(c => c is > (char)127 and <= (char)255))
            try { return new UTF8Encoding(false, true).GetString(Encoding.Latin1.GetBytes(decoded)); }
            catch (DecoderFallbackException) { }
        return decoded;
    }

    private static string ExtractText(string headers, byte[] body)
    {
        var contentType = Header(headers, "Content-Type");
        if (contentType.Length == 0) contentType = "text/plain; charset=us-ascii";
        var mime = contentType.Split(';')[0].Trim().ToLowerInvariant();
        // The first text/plain part wins, even over an earlier HTML part. Nested multiparts are
        // searched recursively, attachments are skipped, and the first HTML part is kept only as a
        // fallback.
        if (mime.StartsWith("multipart/"))
        {
            var boundary = Param(contentType, "boundary");
            if (boundary.Length == 0) return "";
            string? htmlFallback = null;
            foreach (var part in SplitMultipart(body, boundary))
            {
                var (partHeaders, partBody) = Split(part);
                var partType = Header(partHeaders, "Content-Type").ToLowerInvariant();
                var disposition = Header(partHeaders, "Content-Disposition").ToLowerInvariant();
                if (disposition.StartsWith("attachment")) continue;
                if (partType.StartsWith("multipart/"))
                {
                    var nested = ExtractText(partHeaders, partBody);
                    if (nested.Length > 0) return nested;
                }
                else if (partType.Length == 0 || partType.StartsWith("text/plain"))
                    return DecodeBody(partHeaders, partBody);
                else if (partType.StartsWith("text/html") && htmlFallback is null)
                    htmlFallback = HtmlToText(DecodeBody(partHeaders, partBody));
            }
            return htmlFallback ?? "";
        }
        if (mime == "text/html") return HtmlToText(DecodeBody(headers, body));
        return mime.StartsWith("text/") ? DecodeBody(headers, body) : "";
    }

    private static List<byte[]> SplitMultipart(byte[] body, string boundary)
    {
        var text = Latin1(body);
        var parts = new List<byte[]>();
        // Chunk 0 is the preamble, and a chunk starting "--" is the closing delimiter. Each part
        // loses its leading line breaks and the one line break before the next delimiter.
        var chunks = text.Split("--" + boundary);
        for (var index = 1; index < chunks.Length; index++)
        {
            var chunk = chunks[index];
            if (chunk.StartsWith("--")) break;
            chunk = chunk.TrimStart('\r', '\n');
            if (chunk.EndsWith("\r\n")) chunk = chunk[..^2];
            else if (chunk.EndsWith("\n")) chunk = chunk[..^1];
            parts.Add(Encoding.Latin1.GetBytes(chunk));
        }
        return parts;
    }

    private static string DecodeBody(string headers, byte[] body)
    {
        var encoding = Header(headers, "Content-Transfer-Encoding").Trim().ToLowerInvariant();
        var bytes = encoding switch
        {
            "base64" => SafeBase64(Latin1(body)),
            "quoted-printable" => QuotedPrintable(body),
            _ => body
        };
        var charset = Param(Header(headers, "Content-Type"), "charset");
        // A missing charset is read as UTF-8, and CRLF line endings become LF.
        return GetEncoding(charset.Length == 0 ? "utf-8" : charset).GetString(bytes).Replace("\r\n", "\n");
    }

    private static Encoding GetEncoding(string charset)
    {
        var name = charset.Trim().Trim('"').ToLowerInvariant();
        // ASCII maps to UTF-8, which reads the same bytes. Windows Japanese aliases go to
        // shift_jis, and any unknown name falls back to UTF-8.
        if (name is "us-ascii" or "ascii") name = "utf-8";
        if (name is "cp932" or "windows-31j" or "x-sjis") name = "shift_jis";
        try { return Encoding.GetEncoding(name); }
        catch (ArgumentException) { return Encoding.UTF8; }
    }

    private static byte[] SafeBase64(string s)
    {
        // Drops line breaks and stray characters and pads to a multiple of four, so "SGk" becomes
        // "SGk=" and decodes to "Hi". Data that still fails decodes to nothing.
        var clean = Regex.Replace(s, @"[^A-Za-z0-9+/=]", "");
        var remainder = clean.Length % 4;
        if (remainder > 0) clean += new string('=', 4 - remainder);
        try { return Convert.FromBase64String(clean); }
        catch (FormatException) { return []; }
    }

    private static byte[] QuotedPrintable(byte[] input)
    {
        var output = new List<byte>(input.Length);
        for (var i = 0; i < input.Length; i++)
        {
            var b = input[i];
            if (b == '=')
            {
                // Soft line breaks (= before CRLF or LF) are removed and =41 becomes 'A'; an =
                // followed by anything else is kept as is.
                if (i + 2 < input.Length && input[i + 1] == '\r' && input[i + 2] == '\n') { i += 2; continue; }
                if (i + 1 < input.Length && input[i + 1] == '\n') { i++; continue; }
                if (i + 2 < input.Length && IsHex(input[i + 1]) && IsHex(input[i + 2]))
                {
                    output.Add(Convert.ToByte(Encoding.ASCII.GetString(input, i + 1, 2), 16));
                    i += 2;
                    continue;
                }
            }
            output.Add(b);
        }
        return [.. output];
    }

    private static bool IsHex(byte b) => b is >= (byte)'0' and <= (byte)'9' or >= (byte)'A' and <= (byte)'F' or >= (byte)'a' and <= (byte)'f';

    private static string HtmlToText(string html)
    {
        // Script and style content is dropped, block ends become line breaks, remaining tags are
        // stripped, entities are decoded, and runs of three or more line breaks shrink to two.
        var text = Regex.Replace(html, @"(?is)<(script|style)[^>]*>.*?</\1>", "");
        text = Regex.Replace(text, @"(?i)<br\s*/?>|</p>|</div>|</tr>|</li>", "\n");
        text = Regex.Replace(text, @"<[^>]+>", "");
        text = System.Net.WebUtility.HtmlDecode(text);
        text = Regex.Replace(text, @"[ \t]+\n", "\n");
        return Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Byte-wise linear search returning the first match index, or -1 when there is none.
    /// </summary>
    private static int IndexOf(byte[] haystack, byte[] needle)
    {
        for (var i = 0; i <= haystack.Length - needle.Length; i++)
        {
            var ok = true;
            for (var j = 0; j < needle.Length; j++)
                if (haystack[i + j] != needle[j]) { ok = false; break; }
            if (ok) return i;
        }
        return -1;
    }
}
