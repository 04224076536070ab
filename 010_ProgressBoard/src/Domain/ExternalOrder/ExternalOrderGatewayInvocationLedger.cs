/*
 * Declares one immutable positional record that bundles identifiers, a lease epoch, fingerprint
 * and reference strings, two timestamps and a pair of entity versions; it has no logic or
 * validation of its own.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.ExternalOrder;

/// <summary>
/// As a positional record it gets value equality over all thirty-one components, each compared with
/// its own equality, so instances match only when every field matches; a with-expression changes
/// fields by copying the rest.
/// </summary>
public sealed record ExternalOrderGatewayInvocationLedger(
    Guid InvocationId,
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OutboxId,
    Guid OrderId,
    Guid NotificationId,
    Guid AttemptId,
    Guid DispatchAuthorizationId,
    Guid ClaimId,
    long LeaseEpoch,
    Guid EvidenceId,
    string ManifestFingerprint,
    string ArtifactReceiptFingerprint,
    string ProtectionReceiptFingerprint,
    string ConformanceEvidenceFingerprint,
    string ConnectorReference,
    string ConnectorVersion,
    string CredentialReference,
    string RegionCode,
    string RoutePolicyVersion,
    string RouteFingerprint,
    string GatewayIdempotencyKey,
    UserId WorkerUserId,
    OperationId PreparationOperationId,
    DateTimeOffset PreparedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    EntityVersion PreviousVersion,
    EntityVersion CurrentVersion,
    string AttemptLedgerFingerprint,
    string IntentFingerprint,
    string InvocationFingerprint);
