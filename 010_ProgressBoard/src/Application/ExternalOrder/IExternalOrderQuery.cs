/*
 * Declares the external order read side: the panel snapshot and the supplier candidate list, both
 * for a QueryContext.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public interface IExternalOrderQuery
{
    Task<ServiceResult<ExternalOrderPanelSnapshot>> GetPanelAsync(
        QueryContext context,
        CancellationToken cancellationToken);

    Task<ServiceResult<IReadOnlyList<ExternalSupplierCandidate>>> GetSupplierCandidatesAsync(
        QueryContext context,
        CancellationToken cancellationToken);
}
