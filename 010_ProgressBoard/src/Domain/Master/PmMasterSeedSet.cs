namespace ProgressBoard.Domain.Master;

/// <summary>
/// One bundled neutral master-seed set. Domain-agnostic except for neutral master semantics.
/// </summary>
public sealed record PmMasterSeedSet(
    string SchemaVersion,
    string SeedSetVersion,
    IReadOnlyList<PmMasterSeedRecord> Records,
    string ContentHash);
