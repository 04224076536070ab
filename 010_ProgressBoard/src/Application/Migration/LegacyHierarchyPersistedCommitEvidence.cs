/*
 * Bundles a migration run's identifiers, fingerprints, policy details, expected versions and row
 * counts into one immutable record that holds no logic.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Record equality compares every member, so two instances that differ only in a count or version
/// are unequal.
/// </summary>
public sealed record LegacyHierarchyPersistedCommitEvidence(
    TenantId TenantId,
    ResourceId ProjectId,
    UserId OriginalExecutorUserId,
    OperationId ExecutionOperationId,
    ResourceId EvidenceId,
    EntityVersion EvidenceVersion,
    string MigrationRunId,
    string CommitFingerprint,
    string BaseAuthorityFingerprint,
    string CombinedBindingFingerprint,
    string PolicyVersion,
    string PolicyHash,
    string GraphFingerprint,
    EntityVersion ExpectedProjectVersion,
    EntityVersion ExpectedHierarchyVersion,
    EntityVersion ExpectedMigrationLedgerVersion,
    int ProjectRowCount,
    int MajorRowCount,
    int MiddleRowCount,
    int TaskRowCount,
    int MaterializedValueCount);
