/*
 * Builds and checks canonical JSON bytes and uppercase SHA-256 hex hashes for two trust-floor
 * records: the persisted floor receipt row and the acceptance evidence. The writers emit a fixed,
 * ordinally sorted key list with no whitespace. The IsExact methods first check supplied bytes
 * against a declared hash, then parse them strictly, rebuild the record and re-serialize it. They
 * accept the input only if it matches the rebuilt bytes exactly. All shared state is static
 * readonly options and key lists, so the methods need no call order.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// Field rules shared by the evidence check: identifiers must be well formed and targets must use a
/// defined kind.
/// </summary>
internal static class TrustFloorValidation
{
    /// <summary>
    /// The limit is in UTF-8 bytes, not chars: an identifier of the two-byte char "é" may hold at
    /// most 64 of them.
    /// </summary>
    private const int MaxIdentifierUtf8Bytes = 128;

    /// <summary>
    /// Rejects null, blank, padded (leading or trailing whitespace), oversized or control-char
    /// values; the null test comes first, so Trim and the later checks never see null.
    /// </summary>
    internal static bool IsIdentifier(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value == value.Trim() &&
               Encoding.UTF8.GetByteCount(value) <= MaxIdentifierUtf8Bytes &&
               !value.Any(char.IsControl);
    }

    /// <summary>
    /// Enum.IsDefined rejects casts such as (PackageTargetKind)99 that the type system would allow.
    /// </summary>
    internal static bool IsTarget(PackageTarget? target)
    {
        return target is not null &&
               Enum.IsDefined(target.TargetKind) &&
               IsIdentifier(target.TargetId);
    }
}

/// <summary>
/// The writer and checker pairs must agree on key names and order, or every IsExact call fails.
/// </summary>
internal static class TrustFloorCanonicalizer
{
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
        SkipValidation = false,
    };

    /// <summary>
    /// Order matters: HasExactKeys compares the parsed key sequence to this list position by
    /// position, and the list matches the order GetPersistentFloorJcsUtf8 writes.
    /// </summary>
    private static readonly string[] PersistentKeys =
    [
        "acceptedKeysetContentHash",
        "acceptedKeysetVersion",
        "acceptedRevocationContentHash",
        "acceptedRevocationVersion",
        "advanceOperationId",
        "floorEntityVersion",
        "floorEventHash",
        "targetId",
        "targetKind",
        "tenantId",
    ];

    /// <summary>
    /// Same ordinal order that WriteEvidence uses; a missing, extra, duplicated or reordered key
    /// fails the check.
    /// </summary>
    private static readonly string[] EvidenceKeys =
    [
        "acceptanceContextHash",
        "acceptedKeysetContentHash",
        "acceptedKeysetVersion",
        "acceptedRevocationContentHash",
        "acceptedRevocationVersion",
        "activationOperationId",
        "expectedTargetId",
        "expectedTargetKind",
        "expectedTenantId",
        "floorEntityVersion",
        "floorEventHash",
        "persistentFloorReceiptHash",
    ];

    /// <summary>
    /// The root object with scalar values uses one level, so nesting deeper than four throws
    /// JsonException, which the callers turn into false.
    /// </summary>
    private static JsonDocumentOptions StrictJsonOptions => new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 4,
    };

    /// <summary>
    /// Hashes the canonical bytes, so two rows that serialize alike share a hash.
    /// </summary>
    internal static string ComputePersistentFloorReceiptHash(
        PersistedTrustSnapshotFloorReceiptRow row)
    {
        return Hash(GetPersistentFloorJcsUtf8(row));
    }

    internal static string ComputeAcceptanceEvidenceHash(
        VerifiedTrustSnapshotAcceptanceEvidence evidence)
    {
        return Hash(GetAcceptanceEvidenceJcsUtf8(evidence));
    }

    /// <summary>
    /// Unlike the evidence path, this writer runs no field validation of its own.
    /// </summary>
    internal static byte[] GetPersistentFloorJcsUtf8(
        PersistedTrustSnapshotFloorReceiptRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return Write(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("acceptedKeysetContentHash", row.AcceptedKeysetContentHash);
            writer.WriteNumber("acceptedKeysetVersion", row.AcceptedKeysetVersion);
            writer.WriteString("acceptedRevocationContentHash", row.AcceptedRevocationContentHash);
            writer.WriteNumber("acceptedRevocationVersion", row.AcceptedRevocationVersion);
            writer.WriteString("advanceOperationId", row.AdvanceOperationId);
            writer.WriteNumber("floorEntityVersion", row.FloorEntityVersion);
            writer.WriteString("floorEventHash", row.FloorEventHash);
            writer.WriteString("targetId", row.TargetId);
            // Enum names, not numbers, are written; parsing "1" would yield a defined kind, but
            // the rewrite emits its name, so the byte comparison rejects the numeric form.
            writer.WriteString("targetKind", row.TargetKind.ToString());
            writer.WriteString("tenantId", row.TenantId);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// WriteEvidence throws ArgumentException if any field fails EvidenceFields.IsValid.
    /// </summary>
    internal static byte[] GetAcceptanceEvidenceJcsUtf8(
        VerifiedTrustSnapshotAcceptanceEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        return WriteEvidence(new EvidenceFields(
            evidence.AcceptanceContextHash,
            evidence.AcceptedKeysetContentHash,
            evidence.AcceptedKeysetVersion,
            evidence.AcceptedRevocationContentHash,
            evidence.AcceptedRevocationVersion,
            evidence.ActivationOperationId,
            evidence.ExpectedTargetId,
            evidence.ExpectedTargetKind,
            evidence.ExpectedTenantId,
            evidence.FloorEntityVersion,
            evidence.FloorEventHash,
            evidence.PersistentFloorReceiptHash));
    }

    /// <summary>
    /// Returns true only if the bytes hash to declaredHash and are exactly what this class would
    /// write for the row they describe.
    /// </summary>
    internal static bool IsExactPersistentPayload(
        ReadOnlyMemory<byte> canonicalJcsUtf8,
        string declaredHash)
    {
        try
        {
            // The array is copied once so hashing, parsing and the final comparison all read the
            // same bytes.
            var bytes = canonicalJcsUtf8.ToArray();
            if (!ValidInput(bytes, declaredHash)) return false;
            using var document = JsonDocument.Parse(bytes, StrictJsonOptions);
            var root = document.RootElement;
            // Checked before any GetProperty, so each property read below exists.
            if (!HasExactKeys(root, PersistentKeys)) return false;
            // Enum.TryParse returns false on a null string, so a JSON null here is rejected rather
            // than thrown.
            if (!Enum.TryParse(root.GetProperty("targetKind").GetString(),
                    out PackageTargetKind targetKind) ||
                !Enum.IsDefined(targetKind))
            {
                return false;
            }
            // GetUInt64 throws FormatException for values such as 1.0 or 1e0, and
            // OverflowException for negatives or values above ulong's range; both become false.
            var row = PersistedTrustSnapshotFloorReceiptRow.RestoreVerified(
                root.GetProperty("tenantId").GetString()!,
                targetKind,
                root.GetProperty("targetId").GetString()!,
                root.GetProperty("acceptedKeysetVersion").GetUInt64(),
                root.GetProperty("acceptedKeysetContentHash").GetString()!,
                root.GetProperty("acceptedRevocationVersion").GetUInt64(),
                root.GetProperty("acceptedRevocationContentHash").GetString()!,
                root.GetProperty("floorEntityVersion").GetUInt64(),
                root.GetProperty("floorEventHash").GetString()!,
                root.GetProperty("advanceOperationId").GetString()!,
                declaredHash);
            // Re-serializing catches every non-canonical spelling the parser tolerates, such as
            // spaces between tokens or escaped characters the writer would leave plain.
            return FixedBytesEqual(bytes, GetPersistentFloorJcsUtf8(row));
        }
        catch (JsonException)
        {
            // Only these five exception types are mapped to false; any other exception propagates
            // to the caller.
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same pipeline as IsExactPersistentPayload, but builds an EvidenceFields value, so field
    /// validation runs here.
    /// </summary>
    internal static bool IsExactAcceptanceEvidencePayload(
        ReadOnlyMemory<byte> canonicalJcsUtf8,
        string declaredHash)
    {
        try
        {
            var bytes = canonicalJcsUtf8.ToArray();
            if (!ValidInput(bytes, declaredHash)) return false;
            using var document = JsonDocument.Parse(bytes, StrictJsonOptions);
            var root = document.RootElement;
            if (!HasExactKeys(root, EvidenceKeys)) return false;
            if (!Enum.TryParse(root.GetProperty("expectedTargetKind").GetString(),
                    out PackageTargetKind targetKind) ||
                !Enum.IsDefined(targetKind))
            {
                return false;
            }
            var fields = new EvidenceFields(
                root.GetProperty("acceptanceContextHash").GetString()!,
                root.GetProperty("acceptedKeysetContentHash").GetString()!,
                root.GetProperty("acceptedKeysetVersion").GetUInt64(),
                root.GetProperty("acceptedRevocationContentHash").GetString()!,
                root.GetProperty("acceptedRevocationVersion").GetUInt64(),
                root.GetProperty("activationOperationId").GetString()!,
                root.GetProperty("expectedTargetId").GetString()!,
                targetKind,
                root.GetProperty("expectedTenantId").GetString()!,
                root.GetProperty("floorEntityVersion").GetUInt64(),
                root.GetProperty("floorEventHash").GetString()!,
                root.GetProperty("persistentFloorReceiptHash").GetString()!);
            // Checked here so invalid content returns false directly instead of relying on
            // WriteEvidence throwing.
            if (!fields.IsValid()) return false;
            return FixedBytesEqual(bytes, WriteEvidence(fields));
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both values must pass IsUpperSha256 before hex decoding, so lowercase or malformed hashes
    /// yield false rather than a FormatException.
    /// </summary>
    internal static bool HashEquals(string? left, string? right)
    {
        if (!NwsMarkdownCanonicalizer.IsUpperSha256(left) ||
            !NwsMarkdownCanonicalizer.IsUpperSha256(right))
        {
            return false;
        }
        // Compares decoded bytes in time that depends only on their length.
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(left!), Convert.FromHexString(right!));
    }

    /// <summary>
    /// Cheap structural rejects run before the SHA-256 hash is computed.
    /// </summary>
    private static bool ValidInput(byte[] bytes, string? declaredHash)
    {
        const byte One = 1;
        const int Utf8BomLength = 3;
        const byte Utf8Bom1 = 0xEF;
        const byte Utf8Bom2 = 0xBB;
        const byte Utf8Bom3 = 0xBF;
        // The smallest JSON object, "{}", is two bytes, so empty or one-byte input can never be
        // valid.
        if (bytes.Length <= One) return false;
        // The writer never emits a byte order mark, so input starting with one can never match the
        // canonical bytes and is rejected before parsing.
        if (bytes.Length >= Utf8BomLength &&
            bytes[0] == Utf8Bom1 && bytes[1] == Utf8Bom2 && bytes[2] == Utf8Bom3)
        {
            return false;
        }
        // Hash returns uppercase hex, so a lowercase declared hash fails here even if its value
        // matches.
        return HashEquals(Hash(bytes), declaredHash);
    }

    /// <summary>
    /// Duplicate keys, which JsonDocument keeps, appear twice in the enumeration and break the
    /// sequence match.
    /// </summary>
    private static bool HasExactKeys(JsonElement root, IReadOnlyList<string> expected)
    {
        return root.ValueKind == JsonValueKind.Object &&
               root.EnumerateObject().Select(static x => x.Name)
                   .ToArray()
                   .SequenceEqual(expected, StringComparer.Ordinal);
    }

    /// <summary>
    /// Shared by the writer and the checker, so both produce identical bytes for identical fields.
    /// </summary>
    private static byte[] WriteEvidence(EvidenceFields fields)
    {
        if (!fields.IsValid()) throw new ArgumentException("Acceptance evidence fields are invalid.");
        return Write(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("acceptanceContextHash", fields.AcceptanceContextHash);
            writer.WriteString("acceptedKeysetContentHash", fields.AcceptedKeysetContentHash);
            writer.WriteNumber("acceptedKeysetVersion", fields.AcceptedKeysetVersion);
            writer.WriteString("acceptedRevocationContentHash", fields.AcceptedRevocationContentHash);
            writer.WriteNumber("acceptedRevocationVersion", fields.AcceptedRevocationVersion);
            writer.WriteString("activationOperationId", fields.ActivationOperationId);
            writer.WriteString("expectedTargetId", fields.ExpectedTargetId);
            writer.WriteString("expectedTargetKind", fields.ExpectedTargetKind.ToString());
            writer.WriteString("expectedTenantId", fields.ExpectedTenantId);
            writer.WriteNumber("floorEntityVersion", fields.FloorEntityVersion);
            writer.WriteString("floorEventHash", fields.FloorEventHash);
            writer.WriteString("persistentFloorReceiptHash", fields.PersistentFloorReceiptHash);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Value copy of the evidence fields, letting parsed JSON and a
    /// VerifiedTrustSnapshotAcceptanceEvidence go through one validation and writer.
    /// </summary>
    private readonly record struct EvidenceFields(
        string AcceptanceContextHash,
        string AcceptedKeysetContentHash,
        ulong AcceptedKeysetVersion,
        string AcceptedRevocationContentHash,
        ulong AcceptedRevocationVersion,
        string ActivationOperationId,
        string ExpectedTargetId,
        PackageTargetKind ExpectedTargetKind,
        string ExpectedTenantId,
        ulong FloorEntityVersion,
        string FloorEventHash,
        string PersistentFloorReceiptHash)
    {
        /// <summary>
        /// Every version must be at least 1, so a zero from JSON fails here; the target check
        /// builds a PackageTarget only to reuse IsTarget.
        /// </summary>
        internal bool IsValid()
        {
            return NwsMarkdownCanonicalizer.IsUpperSha256(AcceptanceContextHash) &&
                   NwsMarkdownCanonicalizer.IsUpperSha256(AcceptedKeysetContentHash) &&
                   AcceptedKeysetVersion > 0 &&
                   NwsMarkdownCanonicalizer.IsUpperSha256(AcceptedRevocationContentHash) &&
                   AcceptedRevocationVersion > 0 &&
                   TrustFloorValidation.IsIdentifier(ActivationOperationId) &&
                   TrustFloorValidation.IsTarget(new PackageTarget(
                       ExpectedTargetId,
                       ExpectedTargetKind)) &&
                   TrustFloorValidation.IsIdentifier(ExpectedTenantId) &&
                   FloorEntityVersion > 0 &&
                   NwsMarkdownCanonicalizer.IsUpperSha256(FloorEventHash) &&
                   NwsMarkdownCanonicalizer.IsUpperSha256(PersistentFloorReceiptHash);
        }
    }

    /// <summary>
    /// Flush runs before the writer is disposed so all bytes reach the buffer before WrittenSpan is
    /// copied.
    /// </summary>
    private static byte[] Write(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            write(writer);
            writer.Flush();
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// SHA-256 output of 32 bytes becomes 64 uppercase hex chars.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// FixedTimeEquals alone returns false on differing lengths; the explicit length check makes
    /// that case return before any byte is compared.
    /// </summary>
    private static bool FixedBytesEqual(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        return left.Length == right.Length &&
               CryptographicOperations.FixedTimeEquals(left, right);
    }
}
