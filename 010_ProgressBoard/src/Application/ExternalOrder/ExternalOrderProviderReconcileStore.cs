/*
 * Declares the store that applies a provider status receipt to a gateway result authority under an
 * operation id and intent fingerprint, and the provider delivery states.
 */
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.ExternalOrder;

public enum ExternalOrderProviderReconcileStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    Unavailable = 3
}

public interface IExternalOrderProviderReconcileStore
{
    Task<ExternalOrderProviderReconcileStoreReceipt> ApplyAsync(
        TenantId tenantId,
        ResourceId projectId,
        UserId actor,
        ExternalOrderGatewayResultAuthority authority,
        ExternalOrderProviderStatusReceipt status,
        OperationId operationId,
        string intentFingerprint,
        DateTimeOffset now,
        CancellationToken cancellationToken);
}

/// <summary>
/// Unknown is 4 and separate from Failed, so an undetermined delivery is not folded into failure.
/// </summary>
public enum ExternalOrderProviderDeliveryState
{
    NotSentConfirmed = 0,
    InProgress = 1,
    Sent = 2,
    Failed = 3,
    Unknown = 4
}
