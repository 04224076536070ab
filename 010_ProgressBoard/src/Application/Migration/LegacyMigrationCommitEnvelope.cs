/*
 * Holds everything needed to commit a legacy project migration and returns it as a ready result.
 * The envelope record is internal, so code outside this assembly that receives a ready result can
 * read only its receipt, while code inside the assembly can also read the full envelope.
 */
using System.Security.Cryptography;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Carries the evidence and authorization identities with their versions and fingerprints, the
/// verified plan and report, and the target project, hierarchy and ledger versions.
/// </summary>
internal sealed record LegacyMigrationCommitEnvelope(
    TenantId TenantId,
    ResourceId ProjectId,
    UserId PreparedByUserId,
    UserId ExecutorUserId,
    ResourceId EvidenceId,
    EntityVersion EvidenceVersion,
    string EvidenceFingerprint,
    string SourceProjectFingerprint,
    string MappingPolicyVersion,
    Guid AuthorizationEventId,
    EntityVersion AuthorizationEventVersion,
    string AuthorizationFingerprint,
    LegacyMigrationPlan VerifiedPlan,
    MigrationInvariantReport VerifiedReport,
    LegacyMigrationInventoryBoundReceipt BindingReceipt,
    IReadOnlyList<LegacyMigrationMaterializedPlanValue> MaterializedValues,
    string ValueSetFingerprint,
    EntityVersion TargetProjectVersion,
    EntityVersion TargetHierarchyVersion,
    EntityVersion TargetMigrationLedgerVersion,
    OperationId PreparationOperationId,
    OperationId ExecutionOperationId);

/// <summary>
/// Callers pattern-match on subclasses; Ready is the only one declared here.
/// </summary>
public abstract record LegacyMigrationCommitEnvelopeResult;

public sealed record LegacyMigrationCommitEnvelopeReady : LegacyMigrationCommitEnvelopeResult
{
    /// <summary>
    /// Only code in this assembly can construct a ready result.
    /// </summary>
    internal LegacyMigrationCommitEnvelopeReady(
        LegacyMigrationCommitEnvelope envelope,
        LegacyMigrationCommitEnvelopeReceipt receipt)
    {
        Envelope = envelope;
        Receipt = receipt;
    }

    /// <summary>
    /// Internal, so external callers get just the receipt.
    /// </summary>
    internal LegacyMigrationCommitEnvelope Envelope { get; }

    public LegacyMigrationCommitEnvelopeReceipt Receipt { get; }
}
