/*
 * Immutable positional records that carry legacy migration data: source entries,
 * identity-to-resource mappings, project snapshots, migration plans and per-collection counts.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Migration;

public sealed record LegacySourceEntry(
    string CollectionName,
    string LegacyKey,
    LegacyPropertyKind PropertyKind,
    string CanonicalValueHash,
    LegacyEntityIdentity Identity,
    LegacyEntryDisposition Disposition,
    string ReasonCode);

public sealed record LegacyIdMapping(LegacyEntityIdentity Identity, Guid TargetResourceId, EntityVersion EntityVersion);

/// <summary>
/// Record equality compares Entries with the list's own Equals, so two snapshots holding equal
/// entries in separate List instances are not equal.
/// </summary>
public sealed record LegacyProjectSnapshot(string TenantId, string SourceProjectFingerprint, string SourceManifestHash, IReadOnlyList<LegacySourceEntry> Entries);

/// <summary>
/// Identities, Entries and IdMappings follow the same reference-based list equality as the
/// snapshot.
/// </summary>
public sealed record LegacyMigrationPlan(
    string MigrationRunId,
    OperationId OperationId,
    string SourceManifestHash,
    IReadOnlyList<LegacyEntityIdentity> Identities,
    IReadOnlyList<LegacySourceEntry> Entries,
    IReadOnlyList<LegacyIdMapping> IdMappings,
    MigrationPlanState State);

public sealed record CollectionInvariantCount(
    string CollectionName,
    int SourceCount,
    int MappedCount,
    int ExplicitlyExcludedCount,
    int QuarantinedCount);
