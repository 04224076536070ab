/*
 * Reads a middle task authority receipt for a tenant, project and middle resource.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface IMiddleTaskAuthoritySource
{
    Task<MiddleTaskAuthorityReceipt> ReadAsync(TenantId tenant, ResourceId project, ResourceId middle, CancellationToken ct);
}
