/*
 * Defines the outcome of a legacy token inventory: a Ready result carrying entries and a manifest
 * hash, or a Rejected result carrying a code and a message. It also provides a helper that hashes
 * a canonical text form of a JSON value.
 */
using System.Text.Json;

namespace ProgressBoard.Application.Migration;

public sealed record LegacySourceTokenEntry(
    LegacySourceRootKind RootKind,
    string Pointer,
    JsonValueKind ValueKind,
    string CanonicalValueHash,
    LegacyTokenClassification Classification,
    string RegistryVersion);

/// <summary>
/// Callers tell the two outcomes apart by matching on the Ready or Rejected subtype.
/// </summary>
public abstract record LegacySourceTokenInventoryResult;

public sealed record LegacySourceTokenInventoryReady(
    IReadOnlyList<LegacySourceTokenEntry> Entries,
    string ManifestHash,
    bool IsCompleteInventory,
    int UnknownTokenCount) : LegacySourceTokenInventoryResult;

public sealed record LegacySourceTokenInventoryRejected(
    string Code,
    string SafeMessage) : LegacySourceTokenInventoryResult;

internal static class LegacyJsonCanonicalValue
{
    internal static byte[] Utf8(System.Text.Json.JsonElement value)
    {
        // Numbers keep their raw text, so 1 and 1.0 hash differently. Strings are re-serialized,
        // which normalizes how escapes appear in the source. Objects and arrays collapse to "{}"
        // and "[]", so their contents never affect the hash.
        var text = value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number => value.GetRawText(),
            System.Text.Json.JsonValueKind.String => JsonSerializer.Serialize(value.GetString()),
            System.Text.Json.JsonValueKind.True => "true",
            System.Text.Json.JsonValueKind.False => "false",
            System.Text.Json.JsonValueKind.Null => "null",
            System.Text.Json.JsonValueKind.Object => "{}",
            System.Text.Json.JsonValueKind.Array => "[]",
            _ => value.GetRawText()
        };
        return System.Text.Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the canonical UTF-8 bytes; for example, every JSON
    /// array hashes the same as "[]".
    /// </summary>
    internal static string Hash(System.Text.Json.JsonElement value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Utf8(value)));
}
