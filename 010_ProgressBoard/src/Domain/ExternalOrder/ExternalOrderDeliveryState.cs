/*
 * Lifecycle, delivery, queue, provider and outbox states for external orders.
 */
namespace ProgressBoard.Domain.ExternalOrder;

/// <summary>
/// This enum has a single member, Active, which is also its default.
/// </summary>
public enum ExternalOrderLifecycleState
{
    Active,
}

public enum ExternalOrderDeliveryState
{
    Draft,
    PreviewReady,
    Queued,
    Dispatching,
    Submitted,
    Sent,
    Failed,
    Cancelled,
    OutcomeUnknown,
}

/// <summary>
/// PreviewReady and Queued are 0 and 1 here, but 1 and 2 in the delivery enum.
/// </summary>
public enum ExternalOrderQueueState
{
    PreviewReady,
    Queued,
}

public enum ExternalOrderProviderStatus
{
    Accepted,
    Rejected,
    Pending,
    NotFound,
    Unknown,
}

public enum ExternalOrderOutboxState
{
    Pending,
    Claimed,
    DispatchAuthorized,
    Dispatching,
    GatewayReady,
    GatewayInvoking,
    Submitted,
    RequeueAuthorized,
    OutcomeUnknown,
    Sent,
    Failed,
    Cancelled,
}
