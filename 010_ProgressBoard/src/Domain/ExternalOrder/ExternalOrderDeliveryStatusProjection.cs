/*
 * Two immutable records describe an external order's delivery status: a tenant- and project-scoped
 * record with version and fingerprints, and a view without scope or fingerprints that adds display
 * text and action flags.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.ExternalOrder;

/// <summary>
/// Nullable notification and outbox ids allow a status with neither id.
/// </summary>
public sealed record ExternalOrderDeliveryStatusAuthority(
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OrderId,
    Guid? NotificationId,
    Guid? OutboxId,
    ExternalOrderDeliveryState State,
    EntityVersion Version,
    DateTimeOffset UpdatedAtUtc,
    string MaskedRecipient,
    string LastSafeReasonCode,
    string SourceLedgerFingerprint,
    string ProjectionFingerprint);

/// <summary>
/// The boolean flags are plain values, not computed from State here.
/// </summary>
public sealed record ExternalOrderDeliveryStatusView(
    Guid OrderId,
    Guid? NotificationId,
    Guid? OutboxId,
    ExternalOrderDeliveryState State,
    string StateCode,
    string JapaneseLabel,
    string MaskedRecipient,
    bool CanPreview,
    bool CanQueue,
    bool CanCancelQueued,
    bool NeedsAdminConfirmation,
    bool CanRetryAfterConfirmedNotSent,
    EntityVersion Version,
    DateTimeOffset UpdatedAtUtc);
