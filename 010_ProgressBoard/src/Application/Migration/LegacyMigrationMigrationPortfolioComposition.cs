/*
 * Carries migration data between the plan, envelope and commit steps. It defines a snapshot of a
 * target project's authority (its versions and any active run) and a receipt recording which
 * evidence, authorization, versions and operation IDs an envelope was bound to. It also defines an
 * immutable plan-authorised materialized value.
 */
using System.Text.Json;
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

/// <summary>Plan-only target authority snapshot.</summary>
public sealed record LegacyMigrationTargetAuthoritySnapshot(
    TenantId TenantId, ResourceId ProjectId, EntityVersion ProjectVersion, EntityVersion HierarchyVersion,
    EntityVersion MigrationLedgerVersion, string? ActiveMigrationRunId);

/// <summary>Proof of the exact execution binding of a migration commit envelope.</summary>
public sealed record LegacyMigrationCommitEnvelopeReceipt(
    string MigrationRunId, string EvidenceId, long EvidenceVersion, Guid AuthorizationEventId,
    long AuthorizationEventVersion, string AuthorizationFingerprint, long ProjectVersion, long HierarchyVersion,
    long MigrationLedgerVersion, OperationId PreparationOperationId, OperationId ExecutionOperationId);

/// <summary>Plan-authorised materialized value with a defensive copy of its canonical UTF-8 bytes.</summary>
internal sealed class LegacyMigrationMaterializedPlanValue
{
    /// <summary>
    /// Private copy owned by this instance and never handed out directly.
    /// </summary>
    private readonly byte[] _canonical;
    internal LegacyMigrationMaterializedPlanValue(LegacySourceRootKind root, string pointer, JsonValueKind valueKind,
        string hash, LegacyTokenClassification classification, string registry, LegacyPlanEntryReference reference, string witness, byte[] canonical)
    {
        RootKind = root; Pointer = pointer; ValueKind = valueKind; CanonicalValueHash = hash;
        Classification = classification; RegistryVersion = registry; PlanReference = reference;
        // Copying here means later changes to the caller's array do not alter the stored bytes,
        // and a null array throws; the other arguments are stored unchecked.
        ConversionWitnessVersion = witness; _canonical = canonical.ToArray();
    }
    internal LegacySourceRootKind RootKind { get; }
    internal string Pointer { get; }
    internal JsonValueKind ValueKind { get; }
    internal string CanonicalValueHash { get; }
    internal LegacyTokenClassification Classification { get; }
    internal string RegistryVersion { get; }
    internal LegacyPlanEntryReference PlanReference { get; }
    internal string ConversionWitnessVersion { get; }
    /// <summary>
    /// Returns a fresh copy on each read, so callers cannot mutate the stored bytes, and every
    /// access allocates a new array.
    /// </summary>
    internal byte[] CanonicalUtf8 => _canonical.ToArray();
}
