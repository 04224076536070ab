/*
 * Declares two immutable positional records, each tied to one outbox entry, claim and lease epoch,
 * with tenant, project, fingerprint strings and an expiry time; they hold no behavior.
 */
namespace ProgressBoard.Domain.ExternalOrder;

/// <summary>
/// As a record, two receipts compare equal only when all eleven fields match, timestamps included.
/// </summary>
public sealed record ExternalOrderRequeueAuthorizationReceipt(
    Core.Identity.TenantId TenantId,
    Core.Identity.ResourceId ProjectId,
    Guid OutboxId,
    Guid ClaimId,
    long LeaseEpoch,
    string ProviderStatusFingerprint,
    Domain.Common.OperationId ReconcileOperationId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    Domain.Common.EntityVersion AuthorityVersion,
    string AuthorityFingerprint
);

/// <summary>
/// Carries both previous and current entity versions; equality covers all nineteen fields.
/// </summary>
public sealed record ExternalOrderDispatchAuthorizationReceipt(
    Core.Identity.TenantId TenantId,
    Core.Identity.ResourceId ProjectId,
    Guid OutboxId,
    Guid OrderId,
    Guid NotificationId,
    Guid ClaimId,
    long LeaseEpoch,
    Guid EvidenceId,
    string ManifestFingerprint,
    string ArtifactReceiptFingerprint,
    string ProtectionReceiptFingerprint,
    string ConformanceEvidenceFingerprint,
    DateTimeOffset AuthorizedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    Domain.Common.EntityVersion PreviousVersion,
    Domain.Common.EntityVersion CurrentVersion,
    Domain.Common.OperationId DispatchOperationId,
    string IntentFingerprint,
    string AuthorizationFingerprint
);
