/*
 * Builds a LegacyProjectSnapshot, an ordered list of LegacySourceEntry records with one entry per
 * key of six legacy dictionaries on a project. Each entry carries the classifier's result, an
 * identity at version 0 and a value hash. One Create takes a ProjectData plus a caller-supplied
 * tenant, fingerprint and manifest hash, and computes each hash locally with CanonicalHash. The
 * other Create takes a ready envelope, rebuilds the project from it and copies each hash from the
 * envelope's token inventory. It then requires the inventory pointers it used to match, exactly,
 * those the inventory holds under the six dictionaries. Both paths share one classification map
 * across all six collections, and every failure is thrown as a coded
 * LegacyMigrationPlanningException.
 */
using ProgressBoard.Domain.Migration;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Output of the classifier for one collection and key; EntityType feeds the identity and the
/// cross-collection conflict check, while Disposition and ReasonCode are copied onto the entry
/// unchanged.
/// </summary>
public sealed record LegacyEntityClassification(LegacyEntityType EntityType, LegacyEntryDisposition Disposition, string ReasonCode);

public sealed class LegacyProjectSnapshotFactory
{
    /// <summary>
    /// Consulted once per dictionary key, in both Create paths.
    /// </summary>
    private readonly ILegacyEntityClassifier _classifier;

    public LegacyProjectSnapshotFactory(ILegacyEntityClassifier classifier)
    {
        _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
    }

    /// <summary>
    /// Progress values are hashed from their invariant-culture text, so Progress 42 hashes the
    /// bytes of "int32:2:42"; string values go through HashString.
    /// </summary>
    public LegacyProjectSnapshot Create(ProjectData source, string tenantId, string sourceProjectFingerprint, string sourceManifestHash, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        Require(tenantId, "MIGRATION_TENANT_REQUIRED", "TenantIDが必要です。");
        Require(sourceProjectFingerprint, "MIGRATION_SOURCE_FINGERPRINT_REQUIRED", "移行元fingerprintが必要です。");
        Require(sourceManifestHash, "MIGRATION_MANIFEST_REQUIRED", "移行元manifest hashが必要です。");
        // Empty dictionaries are allowed and simply contribute no entries; only a null dictionary
        // is rejected.
        if (source.Progress is null || source.ProgressNotes is null || source.StepRanks is null || source.StepOwners is null || source.StepStarts is null || source.StepDues is null)
            throw Failure("MIGRATION_SOURCE_COLLECTION_NULL", "旧Dictionaryがnullです。");

        var entries = new List<LegacySourceEntry>();
        // Keyed by the raw key alone, not by collection, so a key that appears in several
        // dictionaries must get the same EntityType in each.
        var classifications = new Dictionary<string, LegacyEntityClassification>(StringComparer.Ordinal);
        // The call order fixes entry order in the snapshot: collections in this sequence, keys in
        // ordinal order within each.
        Add(entries, classifications, "Progress", LegacyPropertyKind.Progress, source.Progress, value => CanonicalHash("int32", Encoding.UTF8.GetBytes(value.ToString(CultureInfo.InvariantCulture))), tenantId, sourceProjectFingerprint, cancellationToken);
        Add(entries, classifications, "ProgressNotes", LegacyPropertyKind.ProgressNote, source.ProgressNotes, HashString, tenantId, sourceProjectFingerprint, cancellationToken);
        Add(entries, classifications, "StepRanks", LegacyPropertyKind.StepRank, source.StepRanks, HashString, tenantId, sourceProjectFingerprint, cancellationToken);
        Add(entries, classifications, "StepOwners", LegacyPropertyKind.StepOwner, source.StepOwners, HashString, tenantId, sourceProjectFingerprint, cancellationToken);
        Add(entries, classifications, "StepStarts", LegacyPropertyKind.StepStart, source.StepStarts, HashString, tenantId, sourceProjectFingerprint, cancellationToken);
        Add(entries, classifications, "StepDues", LegacyPropertyKind.StepDue, source.StepDues, HashString, tenantId, sourceProjectFingerprint, cancellationToken);
        return new LegacyProjectSnapshot(tenantId, sourceProjectFingerprint, sourceManifestHash, entries);
    }

    public LegacyProjectSnapshot Create(LegacyProjectSourceEnvelopeReady envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        cancellationToken.ThrowIfCancellationRequested();
        // A fresh ProjectData deserialized from the envelope's stored bytes, so nothing done here
        // can alter the envelope.
        var source = envelope.MaterializeDetachedProject();
        if (source.Progress is null || source.ProgressNotes is null || source.StepRanks is null || source.StepOwners is null || source.StepStarts is null || source.StepDues is null)
            throw Failure("MIGRATION_SOURCE_COLLECTION_NULL", "旧Dictionaryがnullです。");
        var entries = new List<LegacySourceEntry>();
        var classifications = new Dictionary<string, LegacyEntityClassification>(StringComparer.Ordinal);
        // Collects the inventory pointer of every key turned into an entry, for the completeness
        // check below.
        var used = new HashSet<string>(StringComparer.Ordinal);
        AddInventory(entries, classifications, used, "Progress", "進捗", LegacyPropertyKind.Progress, source.Progress, envelope, cancellationToken);
        AddInventory(entries, classifications, used, "ProgressNotes", "進捗メモ", LegacyPropertyKind.ProgressNote, source.ProgressNotes, envelope, cancellationToken);
        AddInventory(entries, classifications, used, "StepRanks", "項目の区分", LegacyPropertyKind.StepRank, source.StepRanks, envelope, cancellationToken);
        AddInventory(entries, classifications, used, "StepOwners", "項目の担当", LegacyPropertyKind.StepOwner, source.StepOwners, envelope, cancellationToken);
        AddInventory(entries, classifications, used, "StepStarts", "項目の開始日", LegacyPropertyKind.StepStart, source.StepStarts, envelope, cancellationToken);
        AddInventory(entries, classifications, used, "StepDues", "項目の期限", LegacyPropertyKind.StepDue, source.StepDues, envelope, cancellationToken);
        // These must stay identical to the JSON names passed to AddInventory above, or the set
        // comparison fails.
        string[] prefixes = ["進捗", "進捗メモ", "項目の区分", "項目の担当", "項目の開始日", "項目の期限"];
        // The trailing "/" after each prefix stops "進捗" from also matching pointers under "進捗メモ".
        var projected = envelope.Inventory.Entries.Where(x => x.RootKind == LegacySourceRootKind.BoardData && prefixes.Any(p => x.Pointer.StartsWith(envelope.ProjectPointer + "/" + p + "/", StringComparison.Ordinal))).Select(x => x.Pointer).ToHashSet(StringComparer.Ordinal);
        // Every used pointer was found in the inventory, so a mismatch means the inventory holds a
        // token under these properties that no deserialized dictionary key produced.
        if (!projected.SetEquals(used)) throw Failure("MIGRATION_INVENTORY_DICTIONARY_MISMATCH", "旧Dictionaryと全項目棚卸しが一致しません。");
        return new LegacyProjectSnapshot(envelope.TenantId.ToString(), envelope.SourceProjectFingerprint, envelope.InventoryManifestHash, entries);
    }

    /// <summary>
    /// Like Add, but the value hash comes from the matching inventory token; the dictionary value
    /// itself is never read.
    /// </summary>
    private void AddInventory<T>(List<LegacySourceEntry> output, Dictionary<string, LegacyEntityClassification> classifications, HashSet<string> used, string collection, string jsonName, LegacyPropertyKind kind, IReadOnlyDictionary<string, T> values, LegacyProjectSourceEnvelopeReady envelope, CancellationToken cancellationToken)
    {
        foreach (var (key, value) in values.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(key)) throw Failure("MIGRATION_LEGACY_KEY_REQUIRED", "空の旧keyは移行できません。");
            // JSON Pointer to the key's token; with ProjectPointer "/プロジェクト/0", name "進捗" and key
            // "a/b" it is "/プロジェクト/0/進捗/a~1b".
            var pointer = $"{envelope.ProjectPointer}/{jsonName}/{Escape(key)}";
            var tokens = envelope.Inventory.Entries.Where(x => x.RootKind == LegacySourceRootKind.BoardData && x.Pointer == pointer).ToArray();
            // Zero tokens and duplicate tokens both fail here.
            if (tokens.Length != 1) throw Failure("MIGRATION_INVENTORY_TOKEN_MISSING", "Dictionary tokenが一意ではありません。");
            var token = tokens[0];
            // Progress tokens must be JSON numbers; every other kind must be a string or JSON
            // null.
            if ((kind == LegacyPropertyKind.Progress && token.ValueKind != System.Text.Json.JsonValueKind.Number) || (kind != LegacyPropertyKind.Progress && token.ValueKind is not System.Text.Json.JsonValueKind.String and not System.Text.Json.JsonValueKind.Null)) throw Failure("MIGRATION_INVENTORY_TOKEN_TYPE", "Dictionary tokenの型が一致しません。");
            LegacyEntityClassification classification = _classifier.Classify(collection, key) ?? throw Failure("MIGRATION_CLASSIFICATION_REQUIRED", "旧entityの分類結果がありません。");
            if (classification.EntityType == LegacyEntityType.Unknown && classification.Disposition == LegacyEntryDisposition.Mapped) throw Failure("MIGRATION_UNKNOWN_ENTITY_MAPPED", "不明な旧entityをMappedにできません。");
            // Only EntityType has to agree; Disposition and ReasonCode from a later collection
            // overwrite the stored ones.
            if (classifications.TryGetValue(key, out var existing) && existing.EntityType != classification.EntityType) throw Failure("MIGRATION_CLASSIFICATION_CONFLICT", "同じ旧entity keyの分類が一致しません。");
            classifications[key] = classification;
            var identity = new LegacyEntityIdentity(envelope.TenantId.ToString(), envelope.SourceProjectFingerprint, classification.EntityType, key, new ProgressBoard.Domain.Common.EntityVersion(0));
            output.Add(new LegacySourceEntry(collection, key, kind, token.CanonicalValueHash, identity, classification.Disposition, classification.ReasonCode));
            used.Add(pointer);
        }
    }
    /// <summary>
    /// JSON Pointer escaping; "~" is replaced first so the "~1" made for "/" is not re-escaped,
    /// e.g. "a~/b" becomes "a~0~1b".
    /// </summary>
    private static string Escape(string value) => value.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

    private void Add<T>(List<LegacySourceEntry> output, Dictionary<string, LegacyEntityClassification> classifications, string collection, LegacyPropertyKind propertyKind, IReadOnlyDictionary<string, T> values, Func<T, string> hash, string tenantId, string fingerprint, CancellationToken cancellationToken)
    {
        // Ordinal ordering keeps entry order independent of dictionary insertion order and
        // culture.
        foreach (var (key, value) in values.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(key)) throw Failure("MIGRATION_LEGACY_KEY_REQUIRED", "空の旧keyは移行できません。");
            var classification = _classifier.Classify(collection, key) ?? throw Failure("MIGRATION_CLASSIFICATION_REQUIRED", "旧entityの分類結果がありません。");
            if (classification.EntityType == LegacyEntityType.Unknown && classification.Disposition == LegacyEntryDisposition.Mapped) throw Failure("MIGRATION_UNKNOWN_ENTITY_MAPPED", "不明な旧entityをMappedにできません。");
            if (classifications.TryGetValue(key, out var existing) && existing.EntityType != classification.EntityType) throw Failure("MIGRATION_CLASSIFICATION_CONFLICT", "同じ旧entity keyの分類が一致しません。");
            classifications[key] = classification;
            var identity = new LegacyEntityIdentity(tenantId, fingerprint, classification.EntityType, key, new ProgressBoard.Domain.Common.EntityVersion(0));
            output.Add(new LegacySourceEntry(collection, key, propertyKind, hash(value), identity, classification.Disposition, classification.ReasonCode));
        }
    }

    /// <summary>
    /// Null and empty strings hash differently because of their type tags: "null-string:0:" versus
    /// "utf8-string:0:".
    /// </summary>
    private static string HashString(string? value)
        => value is null ? CanonicalHash("null-string", []) : CanonicalHash("utf8-string", Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Hashes "type:length:" followed by the raw bytes, so "abc" becomes "utf8-string:3:abc"; the
    /// result is 64 uppercase hex characters.
    /// </summary>
    private static string CanonicalHash(string type, byte[] value)
    {
        byte[] prefix = Encoding.ASCII.GetBytes(type + ":" + value.Length.ToString(CultureInfo.InvariantCulture) + ":");
        byte[] canonical = new byte[prefix.Length + value.Length];
        Buffer.BlockCopy(prefix, 0, canonical, 0, prefix.Length);
        Buffer.BlockCopy(value, 0, canonical, prefix.Length, value.Length);
        return Convert.ToHexString(SHA256.HashData(canonical));
    }

    private static void Require(string value, string code, string message)
    {
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(value)) throw Failure(code, message);
    }

    private static LegacyMigrationPlanningException Failure(string code, string message)
        => new(code, message);
}
