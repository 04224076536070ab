/*
 * Defines what an atomic legacy hierarchy commit carries: a token of identities, fingerprints,
 * expected versions and row counts, plus a result base with ready and blocked variants, one
 * holding a receipt and the other a code and message.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Record equality compares all twenty-one members, so two tokens match only when each member
/// matches.
/// </summary>
public sealed record LegacyHierarchyAtomicOutcomeUnknownToken(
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

/// <summary>
/// Abstract base, so every result is one of its derived variants.
/// </summary>
public abstract record LegacyHierarchyAtomicCommitResult;

public sealed record LegacyHierarchyAtomicCommitReady(
    LegacyHierarchyAtomicCommitReceipt Receipt) : LegacyHierarchyAtomicCommitResult;

public sealed record LegacyHierarchyAtomicCommitBlocked(
    string Code,
    string SafeMessage) : LegacyHierarchyAtomicCommitResult;
