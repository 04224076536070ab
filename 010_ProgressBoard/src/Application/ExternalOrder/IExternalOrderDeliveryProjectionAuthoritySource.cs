/*
 * Declares a read of an order's delivery projection source receipt, keyed by tenant, project and a
 * Guid order id.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.ExternalOrder;

public interface IExternalOrderDeliveryProjectionAuthoritySource
{
    Task<ExternalOrderDeliveryProjectionSourceReceipt> ReadAsync(
        TenantId tenantId,
        ResourceId projectId,
        Guid orderId,
        CancellationToken cancellationToken);
}
