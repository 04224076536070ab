/*
 * Checks that source text and its parts are in one canonical form, and derives hashes and
 * normalized text from them. TryDecodeCanonical accepts raw UTF-8 only when it has no byte-order
 * mark and no invalid sequences, is in Unicode NFC, uses LF line ends and has no trailing spaces
 * or tabs. The other predicates check slugs, uppercase SHA-256 hex and millisecond UTC timestamps.
 * The manifest hash and NormalizeAst turn attachment lists and syntax trees into stable bytes or
 * text.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ProgressBoard.Domain.Markdown;

// Narrow source-snapshot canonicalization and structural hashing.
public static partial class NwsMarkdownCanonicalizer
{
    /// <summary>
    /// Emits no BOM and throws on invalid bytes, so a malformed sequence raises
    /// DecoderFallbackException instead of becoming U+FFFD.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?$")] private static partial Regex SlugRegex();
    [GeneratedRegex(@"\s+")] private static partial Regex WhitespaceRegex();

    public static bool TryDecodeCanonical(ReadOnlySpan<byte> utf8, out string text, out ParseFailureCode failure)
    {
        text = string.Empty;
        // Default failure for text that decodes but is not canonical; only the BOM and decode
        // errors report EncodingInvalid.
        failure = ParseFailureCode.CanonicalizationMismatch;
        if (utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF)
        {
            failure = ParseFailureCode.EncodingInvalid;
            return false;
        }
        try { text = StrictUtf8.GetString(utf8); }
        catch (DecoderFallbackException) { failure = ParseFailureCode.EncodingInvalid; return false; }
        if (!text.IsNormalized(NormalizationForm.FormC) || text.Contains('\r'))
        {
            return false;
        }
        // Splitting on LF checks every line, including the empty piece after a final LF, for a
        // trailing space or tab.
        foreach (var line in text.Split('\n'))
        {
            if (line.EndsWith(' ') || line.EndsWith('\t'))
            {
                return false;
            }
        }
        return true;
    }

    public static bool HasExactlyOneTerminalLf(string body)
        => body.EndsWith('\n') && (body.Length == 1 || body[^2] != '\n');

    public static bool IsCanonicalSlug(string value)
        => value.Length is >= 1 and <= 64 && SlugRegex().IsMatch(value);

    public static bool IsUpperSha256(string? value)
        => value?.Length == 64 && value.All(c => char.IsDigit(c) || c is >= 'A' and <= 'F');

    public static bool IsCanonicalTimestamp(string value)
        => DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
               CultureInfo.InvariantCulture,
               DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
               out var parsed)
           && parsed.Offset == TimeSpan.Zero
           && parsed.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) == value;

    public static string Sha256Upper(ReadOnlySpan<byte> bytes)
        => Convert.ToHexString(SHA256.HashData(bytes));

    public static string ComputeAttachmentManifestHash(IEnumerable<UnresolvedAttachmentReference> attachments)
    {
        // Sorting by id, then version, makes the hash independent of input order; duplicates are
        // kept.
        var sorted = attachments
            .OrderBy(x => x.AttachmentId)
            .ThenBy(x => x.Version)
            .ToArray();
        // Structural bytes: [{"attachmentId":"<GUID>","version":<u64>}, ...] LF
        var sb = new StringBuilder("[");
        for (var i = 0; i < sorted.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append("{\"attachmentId\":\"").Append(sorted[i].AttachmentId.ToString("D"))
                .Append("\",\"version\":").Append(sorted[i].Version.ToString(CultureInfo.InvariantCulture))
                .Append('}');
        }
        sb.Append("]\n");
        var stream = Encoding.UTF8.GetBytes(sb.ToString());
        return Sha256Upper(stream);
    }

    public static string NormalizeAst(MarkdownAstNode root)
    {
        var builder = new StringBuilder();
        AppendNormalized(root, builder);
        // Runs of whitespace, including the separators added below, collapse to one space after
        // NFC normalization, then both ends are trimmed.
        return WhitespaceRegex().Replace(builder.ToString().Normalize(NormalizationForm.FormC), " ").Trim();
    }

    static void AppendNormalized(MarkdownAstNode node, StringBuilder output)
    {
        switch (node.Kind)
        {
            // HTML nodes add no text of their own, but their children are still visited below.
            case MarkdownAstKind.HtmlBlock:
            case MarkdownAstKind.HtmlInline:
                break;
            case MarkdownAstKind.BrilevioInternalLink:
                // A null target adds nothing after the prefix.
                output.Append("node:").Append(node.TargetId?.ToString("D"));
                break;
            case MarkdownAstKind.BrilevioAttachmentEmbed:
                output.Append("attachment:").Append(node.TargetId?.ToString("D")).Append('@').Append(node.TargetVersion);
                break;
            default:
                if (!string.IsNullOrEmpty(node.Text))
                {
                    output.Append(node.Text);
                }
                break;
        }
        foreach (var child in node.ChildNodes)
        {
            output.Append(' ');
            AppendNormalized(child, output);
        }
    }

}
