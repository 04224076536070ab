/*
 * Two immutable records describe an external-order outbox worker's store call: a key identifying
 * the entry and intent, and a receipt describing the result.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Record equality compares all seven members, so keys match only when every field, fingerprint
/// included, is equal.
/// </summary>
public sealed record ExternalOrderOutboxWorkerStoreKey(
    TenantId TenantId,
    ResourceId ProjectId,
    UserId WorkerUserId,
    Guid OutboxId,
    string Command,
    OperationId OperationId,
    string IntentFingerprint);

/// <summary>
/// Claim, ProviderStatusFingerprint and RequeueAuthorization may be null; the four counts cover
/// outbox, event, audit and mail rows.
/// </summary>
public sealed record ExternalOrderOutboxWorkerStoreReceipt(
    ExternalOrderOutboxWorkerStoreOutcome Outcome,
    ExternalOrderOutboxClaimAuthority? Claim,
    ExternalOrderOutboxState State,
    EntityVersion OutboxVersion,
    string IntentFingerprint,
    OperationId AppliedOperationId,
    string? ProviderStatusFingerprint,
    ExternalOrderRequeueAuthorizationReceipt? RequeueAuthorization,
    int OutboxRows,
    int EventRows,
    int AuditRows,
    int MailRows);

