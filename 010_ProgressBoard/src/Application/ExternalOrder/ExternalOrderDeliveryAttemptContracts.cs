/*
 * Declares the delivery attempt contracts for external orders. A reader loads an attempt's
 * authority by tenant, project, outbox and attempt, a store reserves an attempt against an
 * expected version and sequence, and a source supplies delivery details.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

public enum ExternalOrderDeliveryAttemptStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    ValidationFailed = 3,
    Unavailable = 4
}

public interface IExternalOrderDeliveryAttemptReader
{
    Task<ExternalOrderDeliveryAttemptAuthority> ReadAsync(
        TenantId tenantId, ResourceId projectId, Guid outboxId, Guid attemptId,
        CancellationToken cancellationToken);
}

public interface IExternalOrderDeliveryAttemptStore
{
    Task<ExternalOrderDeliveryAttemptStoreReceipt> ReserveAsync(
        ExternalOrderDeliveryAttemptStoreKey key,
        Guid authorizationId,
        EntityVersion expectedVersion,
        int expectedSequence,
        DateTimeOffset now,
        CancellationToken cancellationToken);
}

public interface IExternalOrderDeliveryDetailsSource
{
    /// <summary>
    /// Uses the try pattern: details is meaningful only when the result is true.
    /// </summary>
    bool TryGetDeliveryDetails(out ExternalOrderDeliveryDetails details);
}
