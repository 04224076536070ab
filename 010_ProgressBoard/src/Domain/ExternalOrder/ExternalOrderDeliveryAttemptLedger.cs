/*
 * Holds one external order delivery attempt as an immutable positional record: identifiers, lease
 * epoch, attempt sequence, reservation time, a previous and current version, and several string
 * fingerprints.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.ExternalOrder;

/// <summary>
/// Record equality compares every member, so entries differing in any single fingerprint are
/// unequal.
/// </summary>
public sealed record ExternalOrderDeliveryAttemptLedger(
    Guid AttemptId,
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OutboxId,
    Guid OrderId,
    Guid NotificationId,
    Guid DispatchAuthorizationId,
    Guid ClaimId,
    long LeaseEpoch,
    Guid EvidenceId,
    string ManifestFingerprint,
    string ArtifactReceiptFingerprint,
    string ProtectionReceiptFingerprint,
    string ConformanceEvidenceFingerprint,
    int AttemptSequence,
    UserId WorkerUserId,
    OperationId AttemptOperationId,
    DateTimeOffset ReservedAtUtc,
    EntityVersion PreviousVersion,
    EntityVersion CurrentVersion,
    string AuthorizationFingerprint,
    string IntentFingerprint,
    string LedgerFingerprint);
