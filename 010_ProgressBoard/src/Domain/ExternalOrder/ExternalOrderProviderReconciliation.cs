/*
 * Declares two immutable positional records with no logic of their own: a provider status receipt
 * for an outbox entry, and a ledger entry pairing previous and current outbox state and version.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.ExternalOrder;

/// <summary>
/// Record equality compares every field, so receipts differing only in fingerprint or timestamps
/// are unequal; nothing here checks timestamp order.
/// </summary>
public sealed record ExternalOrderProviderStatusReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OutboxId,
    Guid OrderId,
    Guid NotificationId,
    Guid InvocationId,
    Guid BeginId,
    Guid ResultId,
    string GatewayIdempotencyKey,
    ExternalOrderProviderStatus Status,
    string? ProviderReferenceHash,
    OperationId QueryOperationId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ObservedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    long ProviderStatusVersion,
    string ReceiptFingerprint);

/// <summary>
/// Carries before and after values together, so one entry describes one transition.
/// </summary>
public sealed record ExternalOrderProviderReconciliationLedger(
    Guid ReconciliationId,
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OutboxId,
    Guid InvocationId,
    OperationId ReconcileOperationId,
    ExternalOrderProviderStatus ProviderStatus,
    string ProviderStatusFingerprint,
    ExternalOrderOutboxState PreviousState,
    ExternalOrderOutboxState CurrentState,
    EntityVersion PreviousVersion,
    EntityVersion CurrentVersion,
    DateTimeOffset ReconciledAtUtc,
    string IntentFingerprint,
    string LedgerFingerprint);
