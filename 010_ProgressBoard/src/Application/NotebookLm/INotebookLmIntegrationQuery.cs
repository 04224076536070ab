/*
 * Reads the NotebookLm panel snapshot for a QueryContext, wrapped in a ServiceResult.
 */
using ProgressBoard.Application.Common;

namespace ProgressBoard.Application.NotebookLm;

public interface INotebookLmIntegrationQuery
{
    Task<ServiceResult<NotebookLmPanelSnapshot>> GetPanelAsync(
        QueryContext context,
        CancellationToken cancellationToken);
}
