/*
 * Declares the contracts behind the external order panel: notification states, store command kinds
 * and outcomes, and the readers and stores for dispatch, suppliers, queueing and the order
 * aggregate. Dispatch authority is read per outbox and passed to
 * IExternalOrderDispatchStore.AuthorizeAsync with an expiry. Supplier eligibility is listed and
 * verified against the same tenant, project, actor and scope.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// NotCreated is 0, so a default state means no notification; OutcomeUnknown is distinct from both
/// Sent and Failed.
/// </summary>
public enum ExternalNotificationState
{
    NotCreated = 0,
    Draft = 1,
    PreviewReady = 2,
    Queued = 3,
    Sending = 4,
    Sent = 5,
    Failed = 6,
    OutcomeUnknown = 7,
    Cancelled = 8
}

/// <summary>
/// Holds three kinds, matching the supplier, preview and cancel-queued commands of
/// IExternalOrderCommands.
/// </summary>
public enum ExternalOrderStoreCommandKind
{
    SelectSupplier = 0,
    Preview = 1,
    CancelQueued = 2
}

/// <summary>
/// Includes NotFound, which the dispatch outcomes below lack.
/// </summary>
public enum ExternalOrderStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    ValidationFailed = 3,
    NotFound = 4,
    Unavailable = 5
}

public enum ExternalOrderDispatchStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    ValidationFailed = 3,
    Unavailable = 4
}

public interface IExternalOrderDispatchAuthorityReader
{
    Task<ExternalOrderDispatchAuthority> ReadAsync(
        TenantId tenantId, ResourceId projectId, Guid outboxId, CancellationToken cancellationToken);
}

public interface IExternalOrderDispatchAuthorizationReader
{
    Task<ExternalOrderDispatchAuthorizationAuthority> ReadAsync(
        TenantId tenantId, ResourceId projectId, Guid outboxId, Guid authorizationId,
        CancellationToken cancellationToken);
}

public interface IExternalOrderDispatchStore
{
    /// <summary>
    /// Takes now and expiresAtUtc as separate arguments, so the caller decides the authorization
    /// window, for example now plus a fixed span.
    /// </summary>
    Task<ExternalOrderDispatchStoreReceipt> AuthorizeAsync(
        ExternalOrderDispatchStoreKey key,
        ExternalOrderDispatchAuthority authority,
        EntityVersion expectedVersion,
        DateTimeOffset now,
        DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken);
}

public interface IExternalOrderSealedDispatchGrant
{
    ExternalOrderSealedDispatchGrantReceipt Receipt { get; }
}

public interface IExternalSupplierAuthorityReader
{
    /// <summary>
    /// Both methods take the same tenant, project, actor and scope; VerifyEligibleAsync adds one
    /// supplier and returns a single receipt.
    /// </summary>
    Task<IReadOnlyList<ExternalSupplierAuthorityReceipt>> ListEligibleAsync(
        TenantId tenantId,
        ResourceId projectId,
        UserId actorUserId,
        ResourceKey scope,
        CancellationToken cancellationToken);

    Task<ExternalSupplierAuthorityReceipt> VerifyEligibleAsync(
        TenantId tenantId,
        ResourceId projectId,
        UserId actorUserId,
        ResourceKey scope,
        ExternalSupplierRef supplier,
        CancellationToken cancellationToken);
}

public interface IExternalOrderQueueAuthoritySource
{
    Task<ExternalOrderQueueAuthority> ReadAsync(
        TenantId tenantId,
        ResourceId projectId,
        ExternalOrderId orderId,
        CancellationToken cancellationToken);
}

public interface IExternalOrderQueuedProjectionReader
{
    /// <summary>
    /// Takes the notification id as well as the order id, so the snapshot is read for one queued
    /// notification.
    /// </summary>
    Task<ExternalOrderAuthoritySnapshot> ReadQueuedAsync(
        TenantId tenantId,
        ResourceId projectId,
        ExternalOrderId orderId,
        ExternalNotificationId notificationId,
        CancellationToken cancellationToken);
}

public interface IExternalOrderAuthorityStore
{
    /// <summary>
    /// ReadAsync takes ids alone, while ExecuteAsync takes a store key and a command and returns a
    /// receipt.
    /// </summary>
    Task<ExternalOrderAuthoritySnapshot> ReadAsync(
        TenantId tenantId,
        ResourceId projectId,
        ExternalOrderId orderId,
        CancellationToken cancellationToken);

    Task<ExternalOrderStoreReceipt> ExecuteAsync(
        ExternalOrderStoreKey key,
        ExternalOrderStoreCommand command,
        CancellationToken cancellationToken);
}
