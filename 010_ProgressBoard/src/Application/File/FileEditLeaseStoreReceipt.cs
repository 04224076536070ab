/*
 * Immutable record reporting what one file edit lease store call did: the command and outcome,
 * tenant, project, file, lease and owner identities, the lease window, prior and new state and
 * versions, and several integer counts.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

/// <summary>
/// Carries values only, and equality compares every positional member, including the nullable
/// prior-lease and published-version fields.
/// </summary>
public sealed record FileEditLeaseStoreReceipt(
    FileEditLeaseStoreOutcome Outcome,
    FileEditLeaseCommand Command,
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId FileId,
    ResourceId LeaseId,
    UserId OwnerUserId,
    EntityVersion BaseFileEntityVersion,
    ResourceId? BasePublishedVersionId,
    DateTimeOffset AcquiredAtUtc,
    DateTimeOffset ExpiresAtUtc,
    FileEditLeasePriorState PreviousState,
    ResourceId? ExpiredPriorLeaseId,
    EntityVersion? ExpiredPriorLeaseVersion,
    ProjectFileEditLeaseState NewState,
    EntityVersion PreviousLeaseVersion,
    EntityVersion NewLeaseVersion,
    OperationId OperationId,
    string IntentFingerprint,
    int ActiveLeaseCount,
    int LeaseEventCount,
    int ExpiryEventCount,
    int AclGrantCount,
    int FileWriteCount);
