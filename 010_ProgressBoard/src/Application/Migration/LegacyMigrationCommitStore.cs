/*
 * Declares two immutable records for a legacy migration commit: the evidence stored for a
 * persisted commit, and a status snapshot that can embed that evidence alongside claim, lease and
 * current version data.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// As a positional record, its generated equality compares every component pairwise with that
/// component's own equality.
/// </summary>
public sealed record LegacyMigrationPersistedCommitEvidence(
    ProgressBoard.Core.Identity.TenantId TenantId,
    ProgressBoard.Core.Identity.ResourceId ProjectId,
    ProgressBoard.Core.Identity.UserId OriginalExecutorUserId,
    ProgressBoard.Domain.Common.OperationId ExecutionOperationId,
    ProgressBoard.Core.Identity.ResourceId EvidenceId,
    ProgressBoard.Domain.Common.EntityVersion EvidenceVersion,
    string MigrationRunId,
    string CommitFingerprint,
    ProgressBoard.Domain.Common.EntityVersion ExpectedProjectVersion,
    ProgressBoard.Domain.Common.EntityVersion ExpectedHierarchyVersion,
    ProgressBoard.Domain.Common.EntityVersion ExpectedMigrationLedgerVersion,
    int SourceCount,
    int MappedCount,
    int EntityCount,
    int MappingCount,
    int MaterializedValueCount);

/// <summary>
/// No check ties the nullable lease, receipt and evidence components to Kind or ClaimExists, so
/// callers must null-check them.
/// </summary>
public sealed record LegacyMigrationCommitStatus(
    LegacyMigrationCommitStatusKind Kind,
    ProgressBoard.Domain.Common.EntityVersion StatusVersion,
    bool ClaimExists,
    Guid ClaimId,
    long LeaseEpoch,
    bool NoActiveTransactionConfirmed,
    ProgressBoard.Domain.Common.EntityVersion CurrentProjectVersion,
    ProgressBoard.Domain.Common.EntityVersion CurrentHierarchyVersion,
    ProgressBoard.Domain.Common.EntityVersion CurrentMigrationLedgerVersion,
    string? LeaseOwner,
    DateTimeOffset? LeaseUntil,
    LegacyMigrationAtomicCommitStoreReceipt? CommitReceipt,
    LegacyMigrationPersistedCommitEvidence? PersistedEvidence);
