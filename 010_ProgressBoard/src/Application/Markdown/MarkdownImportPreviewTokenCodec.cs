/*
 * Turns an import preview payload into one exact byte sequence and back again. Serialize writes
 * compact JSON with fifteen properties in a fixed order, versions as numbers and times as UTC with
 * milliseconds, then adds a trailing newline. TryDeserialize accepts input only when parsing it
 * and serializing the result gives the same bytes, so each payload has a single accepted encoding.
 * The service protects these bytes as the token body.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;

namespace ProgressBoard.Application.Markdown;

public static class MarkdownImportPreviewTokenCodec
{
    public static byte[] Serialize(ImportPreviewTokenPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            writer.WriteString("schema", payload.Schema);
            writer.WriteString("operationId", payload.OperationId.Value);
            writer.WriteString("tenantId", payload.TenantId.Value);
            writer.WriteString("actorUserId", payload.ActorUserId.Value);
            writer.WriteString("sessionId", payload.SessionId.Value);
            writer.WriteString("projectId", payload.ProjectId.Value);
            writer.WriteString("scopeId", payload.ScopeId.Value);
            writer.WriteString("sessionGeneration", payload.SessionGeneration);
            writer.WriteString("draftHash", payload.DraftHash);
            // Versions are JSON numbers, unlike every other field, and are read back with
            // TryGetUInt64.
            writer.WriteNumber("sourceVersion", payload.SourceVersion);
            writer.WriteNumber("targetVersion", payload.TargetVersion);
            writer.WriteString("referenceSnapshotHash", payload.ReferenceSnapshotHash);
            writer.WriteString("aclSnapshotHash", payload.AclSnapshotHash);
            writer.WriteString("issuedAtUtc", Format(payload.IssuedAtUtc));
            writer.WriteString("expiresAtUtc", Format(payload.ExpiresAtUtc));
            writer.WriteEndObject();
        }
        var json = buffer.WrittenSpan;
        // One extra byte holds the closing '\n', which is part of the canonical form and must also
        // end any input to TryDeserialize.
        var canonical = new byte[json.Length + 1];
        json.CopyTo(canonical);
        canonical[^1] = (byte)'\n';
        return canonical;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> canonicalUtf8,
        out ImportPreviewTokenPayload? payload)
    {
        payload = null;
        try
        {
            // JsonDocument.Parse has no span overload, so the bytes are copied; the trailing
            // newline is plain whitespace to the parser.
            using var document = JsonDocument.Parse(canonicalUtf8.ToArray());
            var root = document.RootElement;
            // Requires exactly 15 properties, matching what Serialize writes.
            if (root.ValueKind != JsonValueKind.Object ||
                root.EnumerateObject().Count() != 15)
            {
                return false;
            }
            var schema = GetString(root, "schema");
            var operationId = GetString(root, "operationId");
            var tenantId = GetString(root, "tenantId");
            var actorUserId = GetString(root, "actorUserId");
            var sessionId = GetString(root, "sessionId");
            var projectId = GetString(root, "projectId");
            var scopeId = GetString(root, "scopeId");
            var sessionGeneration = GetString(root, "sessionGeneration");
            var draftHash = GetString(root, "draftHash");
            var referenceSnapshotHash = GetString(root, "referenceSnapshotHash");
            var aclSnapshotHash = GetString(root, "aclSnapshotHash");
            var issuedAt = GetString(root, "issuedAtUtc");
            var expiresAt = GetString(root, "expiresAtUtc");
            // Every string field must be present as a JSON string, both versions must fit in
            // UInt64, and both times must be in canonical form.
            if (!root.TryGetProperty("sourceVersion", out var sourceElement) ||
                !sourceElement.TryGetUInt64(out var sourceVersion) ||
                !root.TryGetProperty("targetVersion", out var targetElement) ||
                !targetElement.TryGetUInt64(out var targetVersion) ||
                !TryTime(issuedAt, out var issued) ||
                !TryTime(expiresAt, out var expires) ||
                new[] { schema, operationId, tenantId, actorUserId, sessionId, projectId,
                    scopeId, sessionGeneration, draftHash, referenceSnapshotHash,
                    aclSnapshotHash }.Any(value => value is null))
            {
                return false;
            }
            payload = new ImportPreviewTokenPayload(
                schema!,
                new MarkdownOperationId(operationId!),
                new MarkdownTenantId(tenantId!),
                new MarkdownActorUserId(actorUserId!),
                new MarkdownSessionId(sessionId!),
                new MarkdownProjectId(projectId!),
                new MarkdownScopeId(scopeId!),
                sessionGeneration!,
                draftHash!,
                sourceVersion,
                targetVersion,
                referenceSnapshotHash!,
                aclSnapshotHash!,
                issued,
                expires);
            // Re-serializing and comparing bytes rejects any other spelling of the same values,
            // such as reordered or duplicated properties, spacing, escapes, number forms or a
            // missing newline.
            return Serialize(payload).AsSpan().SequenceEqual(canonicalUtf8);
        }
        catch (JsonException)
        {
            // Only JSON syntax errors are caught here; other exceptions reach the caller.
            return false;
        }
    }

    /// <summary>
    /// Returns null when the property is absent or not a JSON string, so a number or null in a
    /// string slot fails validation.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// Converts to UTC and keeps only milliseconds, so a fraction of 0.1234567 seconds is written
    /// as .123.
    /// </summary>
    private static string Format(DateTimeOffset value) => value
        .ToUniversalTime()
        .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses the exact millisecond UTC pattern, requires a zero offset, and requires formatting
    /// the result to give back the input text, so only the canonical spelling passes.
    /// </summary>
    private static bool TryTime(string? value, out DateTimeOffset result)
    {
        return DateTimeOffset.TryParseExact(
                   value,
                   "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                   out result) &&
               result.Offset == TimeSpan.Zero &&
               Format(result) == value;
    }
}
