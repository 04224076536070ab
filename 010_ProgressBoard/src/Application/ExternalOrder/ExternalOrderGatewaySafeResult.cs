using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// What the transactional gateway hands back: only hashes and the outcome, never the provider's
/// raw response. ResponseFingerprint is ExecuteExternalOrderGatewayInvocationService.GatewayResponseFingerprint.
/// </summary>
public sealed record ExternalOrderGatewaySafeResult(
    Guid InvocationId,
    Guid BeginId,
    string GatewayIdempotencyKey,
    ExternalOrderGatewayOutcome Outcome,
    string ProviderReferenceHash,
    DateTimeOffset ObservedAtUtc,
    string ResponseFingerprint);

/// <summary>
/// The receipt of a sealed dispatch grant; ReceiptFingerprint is
/// ExecuteExternalOrderGatewayInvocationService.GrantFingerprint.
/// </summary>
public sealed record ExternalOrderSealedDispatchGrantReceipt(
    Guid GrantId,
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OutboxId,
    Guid OrderId,
    Guid NotificationId,
    Guid InvocationId,
    Guid AttemptId,
    Guid EvidenceId,
    string ManifestFingerprint,
    string ArtifactReceiptFingerprint,
    string ProtectionReceiptFingerprint,
    string ConformanceEvidenceFingerprint,
    string BodyHash,
    string RecipientHash,
    string GatewayIdempotencyKey,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string ReceiptFingerprint);
