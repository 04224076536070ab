/*
 * Describes one external-order outbox entry as an immutable record of identifiers, string
 * fingerprints and hashes, version labels, state and queue time.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.ExternalOrder;

/// <summary>
/// Positional properties are init-only, so changing State takes a with-expression copy, and
/// equality compares every field.
/// </summary>
public sealed record ExternalOrderSafeOutboxEntry(
    Guid OutboxId,
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OrderId,
    Guid NotificationId,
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
    string PolicyVersion,
    ExternalOrderOutboxState State,
    OperationId OperationId,
    DateTimeOffset QueuedAtUtc);
