/*
 * Defines immutable positional records that carry legacy migration preparation evidence and the
 * outcome of storing it; neither record validates its values.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Nothing here checks the five inventory counts against InventoryEntries or Dispositions. Record
/// equality compares each list member with that list's own Equals, which for arrays and
/// List&lt;T&gt; is reference equality, not element by element.
/// </summary>
public sealed record LegacyMigrationPreparationEvidence(
    ResourceId EvidenceId,
    EntityVersion EntityVersion,
    string SchemaVersion,
    TenantId TenantId,
    ResourceId ProjectId,
    UserId ActorUserId,
    string MigrationRunId,
    OperationId PlanOperationId,
    OperationId InvocationOperationId,
    string SourceProjectFingerprint,
    string InventoryManifestHash,
    string BindingFingerprint,
    string AuditFingerprint,
    string MappingPolicyVersion,
    int InventoryTotalCount,
    int InventoryMappedCount,
    int InventoryExplicitlyExcludedCount,
    int InventoryQuarantinedCount,
    int InventoryUnknownCount,
    bool IsCompleteMigration,
    IReadOnlyList<LegacyEntityIdentity> Identities,
    IReadOnlyList<LegacySourceEntry> PlanEntries,
    IReadOnlyList<LegacyIdMapping> IdMappings,
    IReadOnlyList<LegacySourceTokenEntry> InventoryEntries,
    IReadOnlyList<LegacySourceTokenDisposition> Dispositions,
    LegacyMigrationInventoryBoundReceipt BindingReceipt,
    string EvidenceFingerprint);

/// <summary>
/// Carries an Outcome together with a StoredEvidence instance.
/// </summary>
public sealed record LegacyMigrationPreparationEvidenceStoreResult(
    LegacyMigrationPreparationEvidenceStoreOutcome Outcome,
    LegacyMigrationPreparationEvidence StoredEvidence);
