/*
 * Fingerprints a legacy project-color snapshot: the inputs and a fixed schema tag are serialized
 * to a JSON element, canonicalized to bytes and hashed with SHA-256 into an uppercase hex string.
 * The records hold per-resource before and after snapshots, a preview with its hashes and
 * failures, a request echoing preview values, and an apply result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Master;

public static class ProjectColorLegacyInventoryV1
{
    /// <summary>
    /// This string is part of the hashed payload, so changing it changes every computed hash.
    /// </summary>
    public const string Schema = "pm-project-color-snapshot/legacy-v0";

    public static string Compute(
        ProjectColorSource source, string paletteContentHash, string paletteToken, uint paletteVersion,
        string resolvedVisualStyleHash, long sourceMasterVersion)
    {
        // Anonymous member names become the JSON keys, so renaming a parameter changes the hash.
        var value = JsonSerializer.SerializeToElement(new
        {
            source = source.ToString(),
            schema = Schema,
            paletteContentHash,
            paletteToken,
            paletteVersion,
            resolvedVisualStyleHash,
            sourceMasterVersion
        });
        // The canonical bytes are hashed rather than the serializer's raw output.
        var canonical = PmMasterJcsCanonicalizerV2.Canonicalize(value);
        return Convert.ToHexString(SHA256.HashData(canonical));
    }
}

public sealed record ProjectColorMigrationItem(
   ResourceId ResourceId, ResourceType ResourceType,
   string ReservedSeedCode,
   ProjectColorSnapshot Before, ProjectColorSnapshot After);

public sealed record ProjectColorMigrationPreview(
   ResourceKey Project,
   IReadOnlyList<ProjectColorMigrationItem> Items,
   string PaletteVersion, string PaletteHash, string PreviewHash,
   EntityVersion ProjectVersion,
   bool CanApply,
   IReadOnlyList<PmMasterColorFailureCode> Failures);

public sealed record ProjectColorMigrationRequest(
   ResourceKey Project,
   IReadOnlySet<ResourceId>
SelectedResourceIds,
   string ExpectedPreviewHash,
   string ExpectedPaletteVersion,
   string ExpectedPaletteHash,
   EntityVersion ExpectedProjectVersion,
   EntityVersion ExpectedAuthorityVersion,
   OperationId OperationId,
   string Reason);

public sealed record ProjectColorMigrationResult(
   int UpdatedCount,
   EntityVersion ProjectVersion,
   EntityVersion AuthorityVersion,
   OperationId OperationId);
