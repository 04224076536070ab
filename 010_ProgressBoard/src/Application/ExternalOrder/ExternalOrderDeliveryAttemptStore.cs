/*
 * Defines the value records for delivery attempts: a key naming one attempt by tenant, project,
 * worker, outbox entry, operation and intent fingerprint; a receipt with the outcome, ledger,
 * before and after outbox states and row counts; and reservation results.
 */
using System;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record ExternalOrderDeliveryAttemptStoreKey(
    TenantId TenantId,
    ResourceId ProjectId,
    UserId Worker,
    Guid OutboxId,
    OperationId OperationId,
    string IntentFingerprint)
{
    /// <summary>
    /// Actor is a computed alias of Worker with no backing field, so it takes no part in record
    /// equality or positional deconstruction.
    /// </summary>
    public UserId Actor => Worker;
}

public sealed record ExternalOrderDeliveryAttemptStoreReceipt(
    ExternalOrderDeliveryAttemptStoreOutcome Outcome,
    ExternalOrderDeliveryAttemptLedger? Ledger,
    ExternalOrderOutboxState? PreviousState,
    ExternalOrderOutboxState? CurrentState,
    int AttemptRows,
    int EventRows,
    int AuditRows,
    int MailRows);

/// <summary>
/// Callers tell reservation outcomes apart by pattern matching on the four sealed subtypes below.
/// </summary>
public abstract record ReserveExternalOrderDeliveryAttemptResult;

public sealed record ReserveExternalOrderDeliveryAttemptReady(
    Guid AttemptId,
    int AttemptSequence,
    EntityVersion Version)
    : ReserveExternalOrderDeliveryAttemptResult;

public sealed record ReserveExternalOrderDeliveryAttemptBlocked(string Code)
    : ReserveExternalOrderDeliveryAttemptResult;

public sealed record ReserveExternalOrderDeliveryAttemptConflict(string Code)
    : ReserveExternalOrderDeliveryAttemptResult;

public sealed record ReserveExternalOrderDeliveryAttemptUnavailable(string Code)
    : ReserveExternalOrderDeliveryAttemptResult;
