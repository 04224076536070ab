/*
 * Reads every leaf value of the board data and progress-step settings JSON, but only after the
 * caller's token inventory exactly matches one rebuilt from the same bytes. Each root is parsed
 * and walked recursively, building JSON Pointer paths. Each scalar and each empty object or array
 * is checked against its inventory entry by value kind and by the SHA-256 of its canonical UTF-8.
 * The values are then sorted, checked for count and uniqueness, and summarized into a fingerprint.
 * Cancellation and bad input are returned as result objects; JsonException is thrown only inside
 * the walk, to abort it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Carries the inventory manifest hash, the fingerprint and the values in root-then-pointer order.
/// </summary>
internal sealed record LegacySourceValueEnvelope(string InventoryManifestHash, string ValueSetFingerprint, IReadOnlyList<LegacySourceMaterializedValue> Values);

public sealed class LegacySourceValueMaterializationService
{
    public LegacySourceValueMaterializationResult Materialize(LegacySourceValueMaterializationRequest request, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Cancel();
        }

        if (request is null || request.BoardDataJson is null || request.ProgressStepSettingsJson is null || request.Inventory is null)
        {
            return Reject("MIGRATION_VALUES_INPUT_REQUIRED");
        }

        // The inventory rebuild and both parses all read these two arrays, so they all see the
        // same bytes.
        var board = request.BoardDataJson.ToArray();
        var settings = request.ProgressStepSettingsJson.ToArray();
        if (cancellationToken.IsCancellationRequested)
        {
            return Cancel();
        }

        // The `as` cast turns any other result type from Create into null, which is rejected with
        // the same code as an incomplete inventory.
        var actual = new LegacySourceTokenInventory().Create(board, settings) as LegacySourceTokenInventoryReady;
        if (actual is null || !actual.IsCompleteInventory)
        {
            return Reject("MIGRATION_VALUES_INVENTORY_INVALID");
        }

        if (!InventoryExact(request.Inventory, actual))
        {
            return Reject("MIGRATION_VALUES_INVENTORY_MISMATCH");
        }

        try
        {
            var values = new List<LegacySourceMaterializedValue>();
            Read(board, LegacySourceRootKind.BoardData, actual, values, cancellationToken);
            Read(settings, LegacySourceRootKind.ProgressStepSettings, actual, values, cancellationToken);
            // Root order follows the enum's numeric values, and pointers compare by ordinal, so
            // "/10" sorts before "/2".
            var ordered = values.OrderBy(x => x.RootKind).ThenBy(x => x.Pointer, StringComparer.Ordinal).ToArray();
            // Add accepts only pointers that are in the inventory, so equal counts with no
            // repeated key mean every inventory entry was met exactly once.
            if (ordered.Length != actual.Entries.Count || ordered.GroupBy(x => (x.RootKind, x.Pointer)).Any(x => x.Count() != 1))
            {
                return Reject("MIGRATION_VALUES_TOKEN_SET_MISMATCH");
            }
            // Each value becomes one line of six fields separated by U+001F, with enums written as
            // integers, and the lines are joined with "\n" before hashing.
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", ordered.Select(x => $"{(int)x.RootKind}\u001F{x.Pointer}\u001F{(int)x.ValueKind}\u001F{x.CanonicalValueHash}\u001F{(int)x.Classification}\u001F{x.RegistryVersion}")))));
            return new LegacySourceValueMaterializationReady(new LegacySourceValueEnvelope(actual.ManifestHash, fingerprint, Array.AsReadOnly(ordered)));
        }
        catch (OperationCanceledException) { return Cancel(); }
        catch (DecoderFallbackException) { return Reject("MIGRATION_VALUES_INVALID_UTF8"); }
        catch (JsonException) { return Reject("MIGRATION_VALUES_INVALID_JSON"); }
    }

    /// <summary>
    /// SequenceEqual compares entry by entry in order, so the same entries in a different order do
    /// not match.
    /// </summary>
    private static bool InventoryExact(LegacySourceTokenInventoryReady supplied, LegacySourceTokenInventoryReady actual) =>
        supplied.IsCompleteInventory && supplied.ManifestHash == actual.ManifestHash && supplied.UnknownTokenCount == actual.UnknownTokenCount && supplied.Entries.Count == actual.Entries.Count && supplied.Entries.SequenceEqual(actual.Entries);

    private static void Read(byte[] raw, LegacySourceRootKind root, LegacySourceTokenInventoryReady inventory, List<LegacySourceMaterializedValue> output, CancellationToken cancellationToken)
    {
        using var document = JsonDocument.Parse(raw);
        // The lookup holds the entries of both roots, keyed by root and pointer, so a pointer only
        // matches within its own root.
        var expected = inventory.Entries.ToDictionary(x => (x.RootKind, x.Pointer));
        Walk(document.RootElement, root, string.Empty, expected, output, cancellationToken);
    }

    private static void Walk(JsonElement value, LegacySourceRootKind root, string pointer, IReadOnlyDictionary<(LegacySourceRootKind Root, string Pointer), LegacySourceTokenEntry> expected, List<LegacySourceMaterializedValue> output, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (value.ValueKind == JsonValueKind.Object)
        {
            var properties = value.EnumerateObject().ToArray();
            // An empty object has no children to visit, so it is stored as a value at its own
            // pointer; a whole-document `{}` is stored at "".
            if (properties.Length == 0) { Add(value, root, pointer, expected, output); return; }
            var byEscaped = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in properties)
            {
                // JsonDocument accepts repeated property names, so they are rejected here and
                // reported as invalid JSON.
                if (!byEscaped.Add(property.Name)) throw new JsonException("duplicate property");
                Walk(property.Value, root, pointer + "/" + Escape(property.Name), expected, output, cancellationToken);
            }
            return;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            var items = value.EnumerateArray().ToArray();
            if (items.Length == 0) { Add(value, root, pointer, expected, output); return; }
            // Array items are addressed by index, for example "/steps/0".
            for (var i = 0; i < items.Length; i++) Walk(items[i], root, pointer + "/" + i, expected, output, cancellationToken);
            return;
        }
        Add(value, root, pointer, expected, output);
    }

    private static void Add(JsonElement value, LegacySourceRootKind root, string pointer, IReadOnlyDictionary<(LegacySourceRootKind Root, string Pointer), LegacySourceTokenEntry> expected, List<LegacySourceMaterializedValue> output)
    {
        // A value whose pointer is missing from the inventory aborts the whole materialization.
        if (!expected.TryGetValue((root, pointer), out var token)) throw new JsonException("unexpected token");
        var raw = LegacyJsonCanonicalValue.Utf8(value);
        var hash = Convert.ToHexString(SHA256.HashData(raw));
        // Both the value kind and the canonical hash must match the entry, so a changed value at a
        // known pointer is still rejected.
        if (token.ValueKind != value.ValueKind || token.CanonicalValueHash != hash) throw new JsonException("token mismatch");
        output.Add(new LegacySourceMaterializedValue(root, pointer, value.ValueKind, hash, token.Classification, token.RegistryVersion, raw));
    }

    /// <summary>
    /// "~" is escaped before "/" so that "a/b" becomes "a~1b" while a literal "~1" becomes "~01"
    /// and is not escaped twice.
    /// </summary>
    private static string Escape(string value) => value.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
    private static LegacySourceValueMaterializationRejected Reject(string code) => new(code, "旧データ値を安全に準備できません。");
    private static LegacySourceValueMaterializationCancelled Cancel() => new("MIGRATION_VALUES_CANCELLED", "旧データ値の準備を取り消しました。");
}
