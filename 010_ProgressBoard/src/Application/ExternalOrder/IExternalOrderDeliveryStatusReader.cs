/*
 * Declares a read of an order's delivery status authority, keyed by tenant, project and a Guid
 * order id.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public interface IExternalOrderDeliveryStatusReader
{
    Task<ExternalOrderDeliveryStatusAuthority> ReadAsync(
        TenantId tenantId,
        ResourceId projectId,
        Guid orderId,
        CancellationToken cancellationToken);
}
