/*
 * Declares two reads over a gateway invocation: one loads the result authority by outbox and
 * invocation id, and the status authority takes that result with a query operation id to return a
 * provider status receipt.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public interface IExternalOrderGatewayResultAuthorityReader
{
    Task<ExternalOrderGatewayResultAuthority> ReadAsync(
        TenantId tenantId, ResourceId projectId, Guid outboxId, Guid invocationId,
        CancellationToken cancellationToken);
}

public interface IExternalOrderProviderStatusAuthority
{
    Task<ExternalOrderProviderStatusReceipt> ReadAsync(
        ExternalOrderGatewayResultAuthority authority,
        ProgressBoard.Domain.Common.OperationId queryOperationId,
        CancellationToken cancellationToken);
}
