/*
 * Serializes a legacy project snapshot as compact JSON and returns the uppercase hex SHA-256 of
 * those UTF-8 bytes. Before writing, entries are sorted by a nested comparer that checks every
 * field written for an entry. So snapshots holding the same entries in different orders produce
 * the same hash. The schema version is the first property written, so changing it changes every
 * hash this class produces.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public sealed class LegacySourceManifestHasher : ILegacySourceManifestHasher
{
    /// <summary>
    /// This is written into every manifest, so editing it invalidates all previously stored hashes.
    /// </summary>
    public const string SchemaVersion = "nws/legacy-project-manifest/v1";

    public string Compute(LegacyProjectSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = false,
            Encoder = JavaScriptEncoder.Default
        }))
        {
            writer.WriteStartObject();
            writer.WriteString("schemaVersion", SchemaVersion);
            writer.WriteString("tenantId", snapshot.TenantId);
            writer.WriteString("sourceProjectFingerprint", snapshot.SourceProjectFingerprint);
            writer.WriteStartArray("entries");
            // A null Entries collection is treated as empty, so the manifest still contains an
            // empty "entries" array rather than omitting the property.
            foreach (var entry in (snapshot.Entries ?? Array.Empty<LegacySourceEntry>())
                         .OrderBy(x => x, EntryComparer.Instance))
            {
                writer.WriteStartObject();
                writer.WriteString("collectionName", entry.CollectionName);
                writer.WriteString("legacyKey", entry.LegacyKey);
                // Enums are written as their integer values, so renumbering an enum member changes
                // the hash even if its name stays the same.
                writer.WriteNumber("propertyKind", (int)entry.PropertyKind);
                writer.WriteString("canonicalValueHash", entry.CanonicalValueHash);
                writer.WriteStartObject("identity");
                writer.WriteString("tenantId", entry.Identity.TenantId);
                writer.WriteString("sourceProjectFingerprint", entry.Identity.SourceProjectFingerprint);
                writer.WriteNumber("entityType", (int)entry.Identity.EntityType);
                writer.WriteString("legacyEntityKey", entry.Identity.LegacyEntityKey);
                writer.WriteNumber("entityVersion", entry.Identity.EntityVersion.Value);
                writer.WriteEndObject();
                writer.WriteNumber("disposition", (int)entry.Disposition);
                // The key is written in both branches, so a null reason produces "reasonCode":null
                // and an empty string produces "reasonCode":"". These two cases hash differently.
                if (entry.ReasonCode is null)
                    writer.WriteNull("reasonCode");
                else
                    writer.WriteString("reasonCode", entry.ReasonCode);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // This must run after the writer's using block ends, because disposing the writer flushes
        // its buffered output into the stream; hashing earlier could miss bytes.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
    }

    private sealed class EntryComparer : IComparer<LegacySourceEntry>
    {
        public static EntryComparer Instance { get; } = new();

        /// <summary>
        /// Fields are compared in the order they are serialized, so the sort agrees with the
        /// manifest layout. Two entries that tie on every field return 0; both are still written,
        /// so duplicates each contribute to the hash.
        /// </summary>
        public int Compare(LegacySourceEntry? x, LegacySourceEntry? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            int result;
            if ((result = Compare(x.CollectionName, y.CollectionName)) != 0) return result;
            if ((result = Compare(x.LegacyKey, y.LegacyKey)) != 0) return result;
            if ((result = x.PropertyKind.CompareTo(y.PropertyKind)) != 0) return result;
            if ((result = Compare(x.CanonicalValueHash, y.CanonicalValueHash)) != 0) return result;
            if ((result = Compare(x.Identity.TenantId, y.Identity.TenantId)) != 0) return result;
            if ((result = Compare(x.Identity.SourceProjectFingerprint, y.Identity.SourceProjectFingerprint)) != 0) return result;
            if ((result = x.Identity.EntityType.CompareTo(y.Identity.EntityType)) != 0) return result;
            if ((result = Compare(x.Identity.LegacyEntityKey, y.Identity.LegacyEntityKey)) != 0) return result;
            if ((result = x.Identity.EntityVersion.Value.CompareTo(y.Identity.EntityVersion.Value)) != 0) return result;
            if ((result = x.Disposition.CompareTo(y.Disposition)) != 0) return result;
            return Compare(x.ReasonCode, y.ReasonCode);
        }

        /// <summary>
        /// Ordinal comparison keeps the order independent of culture settings, which keeps the hash
        /// stable across machines. A null string sorts before any non-null string.
        /// </summary>
        private static int Compare(string? left, string? right) =>
            StringComparer.Ordinal.Compare(left, right);
    }
}
