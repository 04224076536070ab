/*
 * Computes uppercase hex SHA-256 digests of compact JSON objects for a scope target, a committed
 * approval event row and its append-commit receipt, and compares such digests in fixed time. Each
 * hash method passes a writer callback to Hash, which buffers the UTF-8 JSON and digests it. The
 * receipt object embeds the row's stored CommittedEventRowHash, so a receipt hash also covers the
 * row hash.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ProgressBoard.Domain.Markdown;

// Local canonical JSON hashing for host approval evidence.
internal static class MarkdownApprovalEvidenceCanonicalizer
{
    /// <summary>
    /// Millisecond precision with a literal Z; FormatUtc converts to UTC first, so equal instants
    /// given with different offsets hash alike.
    /// </summary>
    const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
    /// <summary>
    /// Relaxed escaping leaves non-ASCII characters unescaped, so the hashed bytes depend on this
    /// encoder choice and changing it changes every hash.
    /// </summary>
    static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
        SkipValidation = false,
    };

    internal static string HashScopeTarget(string tenantId, string targetKind, string targetId)
    {
        // Only the two target kinds shown are accepted. Any other kind, or a blank id, yields the
        // empty string, which callers must treat as a failure rather than a hash.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(targetId)
            || targetKind is not ("Ring" or "Tenant"))
        {
            return string.Empty;
        }
        return Hash(writer =>
        {
            // Keys are written in alphabetical order here and in the other objects; reordering
            // them changes the digest.
            writer.WriteStartObject();
            writer.WriteString("targetId", targetId);
            writer.WriteString("targetKind", targetKind);
            writer.WriteString("tenantId", tenantId);
            writer.WriteEndObject();
        });
    }

    internal static string HashCommittedEventRow(AppendCommittedApprovalEventRow row)
        => Hash(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("approvalEventId", row.ApprovalEventId);
            writer.WriteNumber("approvalEventVersion", row.ApprovalEventVersion);
            writer.WriteString("approvalReceiptHash", row.ApprovalReceiptHash);
            writer.WriteString("approvalRequestHash", row.ApprovalRequestHash);
            writer.WriteString("approvalScopeTargetHash", row.ApprovalScopeTargetHash);
            writer.WriteString("approvedAtUtc", FormatUtc(row.ApprovedAtUtc));
            writer.WriteString("approverUserId", row.ApproverUserId);
            writer.WriteString("operationId", row.OperationId);
            writer.WriteString("receiptExpiresAtUtc", FormatUtc(row.ReceiptExpiresAtUtc));
            writer.WriteString("requesterUserId", row.RequesterUserId);
            writer.WriteString("targetId", row.TargetId);
            writer.WriteString("targetKind", row.TargetKind);
            writer.WriteString("tenantId", row.TenantId);
            writer.WriteEndObject();
        });

    internal static string HashAppendCommitReceipt(AppendCommittedApprovalEventRow row)
        => Hash(writer =>
        {
            writer.WriteStartObject();
            writer.WriteNumber("appendCommitSequence", row.AppendCommitSequence);
            writer.WriteString("committedEventRowHash", row.CommittedEventRowHash);
            writer.WriteString("eventId", row.ApprovalEventId);
            writer.WriteNumber("eventVersion", row.ApprovalEventVersion);
            writer.WriteString("operationId", row.OperationId);
            writer.WriteEndObject();
        });

    internal static bool HashEquals(string? left, string? right)
    {
        // Both sides must be 64 uppercase hex characters. Null or lowercase input returns false
        // before decoding, so FromHexString cannot throw on the line below.
        if (!NwsMarkdownCanonicalizer.IsUpperSha256(left) || !NwsMarkdownCanonicalizer.IsUpperSha256(right))
        {
            return false;
        }
        // FixedTimeEquals compares the 32 decoded bytes without stopping early at the first
        // difference.
        return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(left!), Convert.FromHexString(right!));
    }

    static string Hash(Action<Utf8JsonWriter> write)
    {
        var output = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(output, WriterOptions))
        {
            write(writer);
            // Flushing inside the using block pushes every JSON byte into the buffer before
            // WrittenSpan is hashed.
            writer.Flush();
        }
        return Convert.ToHexString(SHA256.HashData(output.WrittenSpan));
    }

    static string FormatUtc(DateTimeOffset value)
        => value.ToUniversalTime().ToString(UtcFormat, CultureInfo.InvariantCulture);
}
