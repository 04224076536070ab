/*
 * Builds a frozen snapshot of a legacy-migration commit envelope for an atomic commit, and defines
 * the receipt that a commit store returns. The payload constructor copies the envelope's
 * identifiers, versions and fingerprints. It takes each collection as a fresh read-only array and
 * each nested record as a `with` copy, so later edits to the envelope's lists do not reach the
 * payload. The commit fingerprint is passed in by the caller, not computed here. The receipt
 * record has a second constructor that fills in the materialized value count from the source
 * count.
 */
using System.Security.Cryptography;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public sealed class LegacyMigrationAtomicCommitPayload
{
    /// <summary>
    /// Internal, so only code in the same assembly can build a payload. The `fingerprint` argument
    /// is stored as given in CommitFingerprint, while every other value comes from the envelope
    /// `e`.
    /// </summary>
    internal LegacyMigrationAtomicCommitPayload(
        LegacyMigrationCommitEnvelope e,
        string fingerprint)
    {
        TenantId = e.TenantId;
        ProjectId = e.ProjectId;
        PreparedByUserId = e.PreparedByUserId;
        ExecutorUserId = e.ExecutorUserId;
        EvidenceId = e.EvidenceId;
        EvidenceVersion = e.EvidenceVersion;
        EvidenceFingerprint = e.EvidenceFingerprint;
        SourceProjectFingerprint = e.SourceProjectFingerprint;
        MappingPolicyVersion = e.MappingPolicyVersion;
        AuthorizationEventId = e.AuthorizationEventId;
        AuthorizationEventVersion = e.AuthorizationEventVersion;
        AuthorizationFingerprint = e.AuthorizationFingerprint;
        TargetProjectVersion = e.TargetProjectVersion;
        TargetHierarchyVersion = e.TargetHierarchyVersion;
        TargetMigrationLedgerVersion =
            e.TargetMigrationLedgerVersion;
        ExecutionOperationId = e.ExecutionOperationId;
        // The run id, plan operation id and manifest hash come from the verified plan, not from
        // top-level envelope fields.
        MigrationRunId = e.VerifiedPlan.MigrationRunId;
        PlanOperationId = e.VerifiedPlan.OperationId;
        PreparationOperationId = e.PreparationOperationId;
        InventoryManifestHash =
            e.VerifiedPlan.SourceManifestHash;
        // The Expected versions are filled from the same envelope values as the Target versions,
        // so for any payload built here each Expected/Target pair is equal.
        ExpectedProjectVersion = e.TargetProjectVersion;
        ExpectedHierarchyVersion = e.TargetHierarchyVersion;
        ExpectedMigrationLedgerVersion =
            e.TargetMigrationLedgerVersion;
        // `with` makes a shallow copy of the plan. Each list is copied with ToArray and wrapped
        // with Array.AsReadOnly, so adding to or removing from the envelope's lists later leaves
        // this plan unchanged. The elements themselves are not cloned.
        VerifiedPlan = e.VerifiedPlan with
        {
            Identities =
                Array.AsReadOnly(
                    e.VerifiedPlan.Identities.ToArray()),
            Entries = Array.AsReadOnly(
                e.VerifiedPlan.Entries.ToArray()),
            IdMappings = Array.AsReadOnly(
                e.VerifiedPlan.IdMappings.ToArray())
        };
        // The report gets the same treatment: a shallow record copy with its Collections list
        // re-copied into a read-only array.
        VerifiedReport = e.VerifiedReport with
        {
            Collections =
                Array.AsReadOnly(
                    e.VerifiedReport.Collections.ToArray())
        };
        // An empty `with` yields a separate shallow copy of the binding receipt.
        BindingReceipt = e.BindingReceipt with { };
        // Each materialized value is rebuilt field by field, with its PlanReference copied by
        // `with`. The outer list is materialized once with ToArray, so the Select runs a single
        // time and does not re-read the envelope.
        MaterializedValues = Array.AsReadOnly(
            e.MaterializedValues.Select(
                x => new LegacyMigrationMaterializedPlanValue(
                    x.RootKind,
                    x.Pointer,
                    x.ValueKind,
                    x.CanonicalValueHash,
                    x.Classification,
                    x.RegistryVersion,
                    x.PlanReference with { },
                    x.ConversionWitnessVersion,
                    x.CanonicalUtf8)).ToArray());
        ValueSetFingerprint =
            e.ValueSetFingerprint;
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
    public string MappingPolicyVersion { get; }
    public Guid AuthorizationEventId { get; }
    public EntityVersion AuthorizationEventVersion { get; }
    public string AuthorizationFingerprint { get; }
    public EntityVersion TargetProjectVersion { get; }
    public EntityVersion TargetHierarchyVersion { get; }
    public EntityVersion TargetMigrationLedgerVersion { get; }
    public string MigrationRunId { get; }
    public OperationId PlanOperationId { get; }
    public OperationId PreparationOperationId { get; }
    public string InventoryManifestHash { get; }
    public EntityVersion ExpectedProjectVersion { get; }
    public EntityVersion ExpectedHierarchyVersion { get; }
    public EntityVersion ExpectedMigrationLedgerVersion { get; }
    public OperationId ExecutionOperationId { get; }
    public LegacyMigrationPlan VerifiedPlan { get; }
    public MigrationInvariantReport VerifiedReport { get; }
    public LegacyMigrationInventoryBoundReceipt BindingReceipt { get; }
    /// <summary>
    /// Internal, so code outside the assembly cannot read the raw values, while ValueSetFingerprint
    /// stays public.
    /// </summary>
    internal IReadOnlyList<LegacyMigrationMaterializedPlanValue>
        MaterializedValues { get; }
    public string ValueSetFingerprint { get; }
    public string CommitFingerprint { get; }
}

/// <summary>
/// Reports one commit attempt: its outcome, the counts written, and each version before and after.
/// </summary>
public sealed record LegacyMigrationAtomicCommitStoreReceipt(
    LegacyMigrationAtomicCommitStoreOutcome Outcome,
    Guid CommitId,
    EntityVersion CommitVersion,
    TenantId TenantId,
    ResourceId ProjectId,
    OperationId ExecutionOperationId,
    string CommitFingerprint,
    int SourceCount,
    int MappedCount,
    int EntityCount,
    int MappingCount,
    int AuditEventCount,
    int OutboxEventCount,
    EntityVersion PreviousProjectVersion,
    EntityVersion NewProjectVersion,
    EntityVersion PreviousHierarchyVersion,
    EntityVersion NewHierarchyVersion,
    EntityVersion PreviousMigrationLedgerVersion,
    EntityVersion NewMigrationLedgerVersion,
    int MaterializedValueCount)
{
    /// <summary>
    /// For callers that do not pass a materialized value count, sourceCount is reused. For example,
    /// sourceCount 12 gives MaterializedValueCount 12 regardless of mappedCount or entityCount.
    /// </summary>
    public LegacyMigrationAtomicCommitStoreReceipt(
        LegacyMigrationAtomicCommitStoreOutcome outcome,
        Guid commitId,
        EntityVersion commitVersion,
        TenantId tenantId,
        ResourceId projectId,
        OperationId executionOperationId,
        string commitFingerprint,
        int sourceCount,
        int mappedCount,
        int entityCount,
        int mappingCount,
        int auditEventCount,
        int outboxEventCount,
        EntityVersion previousProjectVersion,
        EntityVersion newProjectVersion,
        EntityVersion previousHierarchyVersion,
        EntityVersion newHierarchyVersion,
        EntityVersion previousMigrationLedgerVersion,
        EntityVersion newMigrationLedgerVersion)
        : this(
            outcome,
            commitId,
            commitVersion,
            tenantId,
            projectId,
            executionOperationId,
            commitFingerprint,
            sourceCount,
            mappedCount,
            entityCount,
            mappingCount,
            auditEventCount,
            outboxEventCount,
            previousProjectVersion,
            newProjectVersion,
            previousHierarchyVersion,
            newHierarchyVersion,
            previousMigrationLedgerVersion,
            newMigrationLedgerVersion,
            sourceCount)
    {
    }
}
