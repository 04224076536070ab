/*
 * Declares the outbox worker store and the provider status reader. A claim sets a lease expiry
 * from the server time, and reconcile then names that claim by id and lease epoch and applies a
 * status authority read with the same claim and epoch.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public enum ExternalOrderOutboxWorkerStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    ValidationFailed = 3,
    Unavailable = 4
}

public interface IExternalOrderOutboxWorkerStore
{
    Task<ExternalOrderOutboxWorkerStoreReceipt> ClaimAsync(
        ExternalOrderOutboxWorkerStoreKey key,
        EntityVersion expectedVersion,
        DateTimeOffset serverNow,
        DateTimeOffset leaseExpiresAt,
        CancellationToken cancellationToken);

    Task<ExternalOrderOutboxWorkerStoreReceipt> ReconcileAsync(
        ExternalOrderOutboxWorkerStoreKey key,
        Guid claimId,
        long leaseEpoch,
        EntityVersion expectedVersion,
        ExternalOrderProviderStatusAuthority status,
        DateTimeOffset serverNow,
        CancellationToken cancellationToken);
}

public interface IExternalOrderProviderStatusReader
{
    Task<ExternalOrderProviderStatusAuthority> ReadAsync(
        TenantId tenantId, ResourceId projectId, Guid outboxId, Guid claimId, long leaseEpoch,
        CancellationToken cancellationToken);
}
