/*
 * Declares the store, reader and gateway contracts that carry an external order from outbox to
 * transactional gateway. A route reader resolves the route for a worker, the invocation store
 * prepares an invocation with that route and a gateway idempotency key, and the execution store
 * begins and completes it. Requeue has its own authorization reader and store, keyed by claim and
 * lease epoch.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Committed is 0, so a default requeue outcome reads as Committed.
/// </summary>
public enum ExternalOrderRequeueStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    ValidationFailed = 3,
    Unavailable = 4
}

public enum ExternalOrderGatewayOutcome
{
    Accepted = 0,
    Rejected = 1,
    Unknown = 2
}

public enum ExternalOrderGatewayBeginOutcome
{
    /// <summary>
    /// StartedNow takes the zero slot that Committed holds in the other outcome enums; Replayed
    /// stays at 1.
    /// </summary>
    StartedNow = 0,
    Replayed = 1,
    Conflict = 2,
    ValidationFailed = 3,
    Unavailable = 4
}

public enum ExternalOrderGatewayCompleteOutcome
{
    /// <summary>
    /// Has no ValidationFailed, unlike the begin and invocation outcomes.
    /// </summary>
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    Unavailable = 3
}

public enum ExternalOrderGatewayInvocationStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    ValidationFailed = 3,
    Unavailable = 4
}

public interface IExternalOrderGatewayExecutionStore
{
    Task<ExternalOrderGatewayBeginReceipt> BeginAsync(
        TenantId tenantId,
        ResourceId projectId,
        UserId actor,
        Guid outboxId,
        Guid invocationId,
        OperationId operationId,
        EntityVersion expectedVersion,
        string intentFingerprint,
        DateTimeOffset now,
        CancellationToken cancellationToken);

    /// <summary>
    /// Keyed by the same tenant, project, outbox and invocation ids plus a beginId, so BeginAsync
    /// runs first for each invocation.
    /// </summary>
    Task<ExternalOrderGatewayCompleteReceipt> CompleteAsync(
        TenantId tenantId,
        ResourceId projectId,
        Guid outboxId,
        Guid invocationId,
        Guid beginId,
        ExternalOrderGatewaySafeResult result,
        DateTimeOffset now,
        CancellationToken cancellationToken);
}

public interface IExternalOrderGatewayInvocationReader
{
    Task<ExternalOrderGatewayInvocationAuthority> ReadAsync(
        TenantId tenantId, ResourceId projectId, Guid outboxId, Guid invocationId,
        CancellationToken cancellationToken);
}

public interface IExternalOrderGatewayInvocationStore
{
    /// <summary>
    /// Takes the route authority as IExternalOrderGatewayRouteReader returns it, together with the
    /// attempt id and the gateway idempotency key.
    /// </summary>
    Task<ExternalOrderGatewayInvocationStoreReceipt> PrepareAsync(
        ExternalOrderGatewayInvocationStoreKey key,
        Guid attemptId,
        EntityVersion expectedVersion,
        ExternalOrderGatewayRouteAuthority route,
        string gatewayIdempotencyKey,
        DateTimeOffset now,
        CancellationToken cancellationToken);
}

public interface IExternalOrderGatewayRouteReader
{
    Task<ExternalOrderGatewayRouteAuthority> ReadAsync(
        TenantId tenantId, ResourceId projectId, UserId worker,
        CancellationToken cancellationToken);
}

public interface IExternalOrderTransactionalGateway
{
    /// <summary>
    /// Takes a sealed dispatch grant, whose Receipt is the only member its interface exposes, plus
    /// the idempotency key.
    /// </summary>
    Task<ExternalOrderGatewaySafeResult> InvokeAsync(
        IExternalOrderSealedDispatchGrant grant,
        string idempotencyKey,
        CancellationToken cancellationToken);
}

public interface IExternalOrderRequeueAuthorizationReader
{
    Task<ExternalOrderRequeueAuthorizationReceipt> ReadAsync(
        TenantId tenantId, ResourceId projectId, Guid outboxId, Guid claimId, long leaseEpoch,
        CancellationToken cancellationToken);
}

public interface IExternalOrderRequeueStore
{
    /// <summary>
    /// Takes the authorization receipt from IExternalOrderRequeueAuthorizationReader, read with the
    /// same claim id and lease epoch.
    /// </summary>
    Task<ExternalOrderRequeueStoreReceipt> RequeueAsync(
        ExternalOrderRequeueStoreKey key,
        Guid claimId,
        long leaseEpoch,
        EntityVersion expectedVersion,
        ExternalOrderRequeueAuthorizationReceipt authorization,
        ExternalOrderRequeueReason reason,
        DateTimeOffset serverNow,
        CancellationToken cancellationToken);
}

public enum ExternalOrderRequeueReason
{
    /// <summary>
    /// ProviderConfirmedNotSent is the only requeue reason.
    /// </summary>
    ProviderConfirmedNotSent = 0
}
