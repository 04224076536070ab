/*
 * Request and result records for reconciling a legacy hierarchy commit whose atomic outcome is
 * unknown; the request is scoped by session, project and token.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyHierarchyCommitReconciliationRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    LegacyHierarchyAtomicOutcomeUnknownToken Token
);

public abstract record LegacyHierarchyCommitReconciliationResult;

/// <summary>
/// Keeps both user ids, because the user who reconciles may differ from the one who ran the commit.
/// </summary>
public sealed record LegacyHierarchyCommitReconciled(
    LegacyHierarchyAtomicCommitReceipt Receipt,
    UserId OriginalExecutorUserId,
    UserId ReconciledByUserId
) : LegacyHierarchyCommitReconciliationResult;

/// <summary>
/// LeaseOwner and LeaseUntil are nullable, so they can be absent.
/// </summary>
public sealed record LegacyHierarchyCommitInProgress(
    EntityVersion StatusVersion,
    string? LeaseOwner,
    DateTimeOffset? LeaseUntil
) : LegacyHierarchyCommitReconciliationResult;
