/*
 * Builds a read-only snapshot of one atomic legacy hierarchy commit from a commit bundle, a list
 * of rows and two fingerprints the caller supplies. The payload copies flat identity, version and
 * fingerprint values from the bundle's base envelope, takes the hierarchy preparation operation,
 * combined fingerprint and graph policy values from the bundle, and rebuilds nested plan, report
 * and row records. Rows give each migrated entity a target resource id, an optional parent target
 * and a version. The commit key pairs tenant and project with a command code and execution
 * operation id.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public sealed class LegacyHierarchyAtomicCommitPayload
{
    internal LegacyHierarchyAtomicCommitPayload(
        LegacyHierarchyCommitBundle bundle,
        IReadOnlyList<LegacyHierarchyAtomicRow> rows,
        string baseAuthorityFingerprint,
        string fingerprint)
    {
        // Most scalar properties come from the base envelope; only the hierarchy preparation
        // operation id, combined binding fingerprint and the three graph policy values are read
        // from the bundle itself.
        LegacyMigrationCommitEnvelope x = bundle.BaseEnvelope;
        TenantId = x.TenantId; ProjectId = x.ProjectId; PreparedByUserId = x.PreparedByUserId;
        ExecutorUserId = x.ExecutorUserId; EvidenceId = x.EvidenceId; EvidenceVersion = x.EvidenceVersion;
        EvidenceFingerprint = x.EvidenceFingerprint; SourceProjectFingerprint = x.SourceProjectFingerprint;
        // The manifest hash and run id are read from the envelope's plan, not from the snapshot
        // built below, but both are plain strings so the values are the same.
        InventoryManifestHash = x.VerifiedPlan.SourceManifestHash; MigrationRunId = x.VerifiedPlan.MigrationRunId;
        BasePlanOperationId = x.VerifiedPlan.OperationId; BasePreparationOperationId = x.PreparationOperationId;
        HierarchyPreparationOperationId = bundle.HierarchyPreparationOperationId;
        ExecutionOperationId = x.ExecutionOperationId;
        CombinedBindingFingerprint = bundle.CombinedFingerprint;
        PolicyVersion = bundle.HierarchyGraph.PolicyVersion; PolicyHash = bundle.HierarchyGraph.PolicyHash;
        GraphFingerprint = bundle.HierarchyGraph.GraphFingerprint;
        ExpectedProjectVersion = x.TargetProjectVersion; ExpectedHierarchyVersion = x.TargetHierarchyVersion;
        ExpectedMigrationLedgerVersion = x.TargetMigrationLedgerVersion;
        AuthorizationEventId = x.AuthorizationEventId; AuthorizationEventVersion = x.AuthorizationEventVersion;
        AuthorizationFingerprint = x.AuthorizationFingerprint;
        // Snapshot mutable/nested arguments. A received commit payload is a stable authority artifact,
        // not an object whose arrays or record collections can be edited after its fingerprint is checked.
        VerifiedPlan = x.VerifiedPlan with {
            Identities = Array.AsReadOnly(x.VerifiedPlan.Identities.Select(static x => x with { }).ToArray()),
            Entries = Array.AsReadOnly(x.VerifiedPlan.Entries.Select(static x =>
                x with { Identity = x.Identity with { } }).ToArray()),
            IdMappings = Array.AsReadOnly(x.VerifiedPlan.IdMappings.Select(static x =>
                x with { Identity = x.Identity with { } }).ToArray()) };
        // Only the Collections list is copied element by element. Other members of the report are
        // carried over by the record copy.
        VerifiedReport = x.VerifiedReport with {
            Collections = Array.AsReadOnly(x.VerifiedReport.Collections.Select(static x => x with { }).ToArray()) };
        BindingReceipt = x.BindingReceipt with { };
        // Materialized values are rebuilt through their constructor instead of a "with" copy, and
        // only PlanReference gets its own record copy.
        MaterializedValues = Array.AsReadOnly(x.MaterializedValues.Select(static x =>
            new LegacyMigrationMaterializedPlanValue(x.RootKind, x.Pointer, x.ValueKind,
                x.CanonicalValueHash, x.Classification, x.RegistryVersion, x.PlanReference with { },
                x.ConversionWitnessVersion, x.CanonicalUtf8)).ToArray());
        ValueSetFingerprint = x.ValueSetFingerprint;
        // Both fingerprints are stored as passed. Nothing here computes them or compares them with
        // the copied content.
        BaseAuthorityFingerprint = baseAuthorityFingerprint;
        // Every row becomes a new record, so later changes to the caller's list do not change this
        // payload.
        Rows = Array.AsReadOnly(rows.Select(static x => x with { }).ToArray());
        CommitFingerprint = fingerprint;
    }

    public TenantId TenantId { get; }
    public ResourceId ProjectId { get; }
    public UserId PreparedByUserId { get; }
    public UserId ExecutorUserId { get; }
    public ResourceId EvidenceId { get; }
    public EntityVersion EvidenceVersion { get; }
    public string EvidenceFingerprint { get; }
    public string SourceProjectFingerprint { get; }
    public string InventoryManifestHash { get; }
    public string MigrationRunId { get; }
    public OperationId BasePlanOperationId { get; }
    public OperationId BasePreparationOperationId { get; }
    public OperationId HierarchyPreparationOperationId { get; }
    public OperationId ExecutionOperationId { get; }
    public string CombinedBindingFingerprint { get; }
    public string PolicyVersion { get; }
    public string PolicyHash { get; }
    public string GraphFingerprint { get; }
    public EntityVersion ExpectedProjectVersion { get; }
    public EntityVersion ExpectedHierarchyVersion { get; }
    public EntityVersion ExpectedMigrationLedgerVersion { get; }
    public Guid AuthorizationEventId { get; }
    public EntityVersion AuthorizationEventVersion { get; }
    public string AuthorizationFingerprint { get; }
    public LegacyMigrationPlan VerifiedPlan { get; }
    public MigrationInvariantReport VerifiedReport { get; }
    public LegacyMigrationInventoryBoundReceipt BindingReceipt { get; }
    /// <summary>
    /// Unlike the other members, the materialized values are visible only inside this assembly.
    /// </summary>
    internal IReadOnlyList<LegacyMigrationMaterializedPlanValue> MaterializedValues { get; }
    public string ValueSetFingerprint { get; }
    public string BaseAuthorityFingerprint { get; }
    public IReadOnlyList<LegacyHierarchyAtomicRow> Rows { get; }
    public string CommitFingerprint { get; }
}

/// <summary>
/// ParentTargetResourceId is null for a row that has no parent target resource.
/// </summary>
public sealed record LegacyHierarchyAtomicRow(LegacyEntityType EntityType, string LegacyEntityKey,
    Guid TargetResourceId, Guid? ParentTargetResourceId, EntityVersion EntityVersion);

public sealed record LegacyHierarchyAtomicCommitKey(TenantId TenantId, ResourceId ProjectId,
    string CommandCode, OperationId ExecutionOperationId);
