/*
 * Declares external order notification queueing: a store keyed by ExternalOrderQueueStoreKey that
 * runs a queue command, and a use case that turns a request into a result.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.ExternalOrder;

public enum ExternalOrderQueueStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    ValidationFailed = 3,
    Unavailable = 4
}

public interface IExternalOrderNotificationQueueStore
{
    Task<ExternalOrderQueueStoreReceipt> QueueAsync(
        ExternalOrderQueueStoreKey key,
        ExternalOrderQueueStoreCommand command,
        CancellationToken cancellationToken);
}

public interface IQueueExternalOrderNotification
{
    Task<QueueExternalOrderNotificationResult> QueueAsync(
        QueueExternalOrderNotificationRequest request,
        CancellationToken cancellationToken);
}
