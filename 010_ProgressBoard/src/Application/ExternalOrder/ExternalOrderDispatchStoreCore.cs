/*
 * Declares the data around authorizing an external order dispatch: a key naming the request, a
 * receipt holding the store outcome, before and after outbox states and row counts, and a result
 * family in which the ready case carries outbox id, version and expiry, while the blocked,
 * conflict and unavailable cases carry just a code.
 */
using System;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;
namespace ProgressBoard.Application.ExternalOrder;
/// <summary>
/// Records compare by value, so two keys are equal when all six members match, and the fingerprint
/// string is compared ordinally and case-sensitively.
/// </summary>
public sealed record ExternalOrderDispatchStoreKey(
    TenantId TenantId,
    ResourceId ProjectId,
    UserId Actor,
    Guid OutboxId,
    OperationId OperationId,
    String IntentFingerprint);
/// <summary>
/// Keeps both outbox states so callers can compare them; the row counts are not range-checked here.
/// </summary>
public sealed record ExternalOrderDispatchStoreReceipt(
    ExternalOrderDispatchStoreOutcome Outcome,
    ExternalOrderDispatchAuthorizationReceipt Authorization,
    ExternalOrderOutboxState PreviousState,
    ExternalOrderOutboxState CurrentState,
    Int32 AuthorizationRows,
    Int32 EventRows,
    Int32 AuditRows,
    Int32 MailRows);
public abstract record AuthorizeExternalOrderDispatchResult
{
    /// <summary>
    /// With the constructor protected, results are built through derived records such as those
    /// below, not the base.
    /// </summary>
    protected AuthorizeExternalOrderDispatchResult() { }
}
public sealed record AuthorizeExternalOrderDispatchReady(
    Guid OutboxId,
    EntityVersion Version,
    DateTimeOffset ExpiresAtUtc)
    : AuthorizeExternalOrderDispatchResult;

public sealed record AuthorizeExternalOrderDispatchBlocked(String Code)
    : AuthorizeExternalOrderDispatchResult;

public sealed record AuthorizeExternalOrderDispatchConflict(String Code)
    : AuthorizeExternalOrderDispatchResult;

public sealed record AuthorizeExternalOrderDispatchUnavailable(String Code)
    : AuthorizeExternalOrderDispatchResult;
