/*
 * Snapshot of a legacy hierarchy commit's status: its kind and version, claim and lease state,
 * current project, hierarchy and ledger versions, and any receipt or persisted evidence.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyHierarchyCommitStatus(
    LegacyHierarchyCommitStatusKind Kind,
    EntityVersion StatusVersion,
    bool ClaimExists,
    Guid ClaimId,
    long LeaseEpoch,
    bool NoActiveTransactionConfirmed,
    EntityVersion CurrentProjectVersion,
    EntityVersion CurrentHierarchyVersion,
    EntityVersion CurrentMigrationLedgerVersion,
    string? LeaseOwner,
    DateTimeOffset? LeaseUntil,
    LegacyHierarchyAtomicStoreReceipt? CommitReceipt,
    LegacyHierarchyPersistedCommitEvidence? PersistedEvidence
);
