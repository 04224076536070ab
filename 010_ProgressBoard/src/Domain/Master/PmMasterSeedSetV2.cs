/*
 * Immutable result of CreateCanonical: sorted records, palette, three hashes, with ContentHash
 * exposing the bundle hash.
 */
namespace ProgressBoard.Domain.Master;

public sealed record PmMasterSeedSetV2(
    string SchemaVersion,
    string SeedSetVersion,
    IReadOnlyList<PmMasterSeedRecordV2> Records,
    PmColorPalette Palette,
    string SeedManifestHash,
    string PaletteContentHash,
    string SeedBundleHash)
{
    public string ContentHash => SeedBundleHash;
}
