/*
 * Declares two immutable positional records that share tenant, project, order and notification
 * identifiers; being records, instances compare by value across every field.
 */
using System;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.ExternalOrder;

/// <summary>
/// Captures a queued notification at one entity version and state, with its hashes and fingerprints
/// held as plain strings.
/// </summary>
public sealed record ExternalOrderNotificationQueueSnapshot(
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OrderId,
    Guid NotificationId,
    EntityVersion Version,
    ExternalOrderQueueState State,
    Guid EvidenceId,
    string ManifestFingerprint,
    string ArtifactReceiptFingerprint,
    string ProtectionReceiptFingerprint,
    string BodyHash,
    string RecipientHash,
    string SourceFingerprint,
    string TemplateId,
    string TemplateVersion,
    string KeyVersion,
    string PolicyVersion);

/// <summary>
/// Holds one claim on an outbox entry, including lease epoch, claim time and lease expiry.
/// </summary>
public sealed record ExternalOrderOutboxClaimAuthority(
    Guid ClaimId,
    long LeaseEpoch,
    Guid OutboxId,
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OrderId,
    Guid NotificationId,
    UserId WorkerUserId,
    EntityVersion OutboxVersion,
    DateTimeOffset ClaimedAtUtc,
    DateTimeOffset LeaseExpiresAtUtc,
    ExternalOrderOutboxState State,
    OperationId ClaimOperationId,
    string AuthorityFingerprint);
