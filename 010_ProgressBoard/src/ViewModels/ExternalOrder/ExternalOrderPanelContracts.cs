/*
 * Declares the display states for the external order panel and the contracts it depends on. One
 * contract creates an execution context. Another asynchronously picks a supplier reference from a
 * list of candidates. The internal reloader loads the workspace for a query context.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Application.NotebookLm;
using ProgressBoard.Core.Session;

namespace ProgressBoard.ViewModels.ExternalOrder;

public enum ExternalOrderPanelDisplayState { Empty, Ready, Loading, PermissionDenied, Error }

public interface IExternalOrderPanelContextSource
{
    ExternalOrderPanelExecutionContext Create();
}

public interface IExternalSupplierSelectionPrompt
{
    /// <summary>
    /// Returns a single supplier reference chosen from the candidates, honouring cancellation.
    /// </summary>
    Task<ExternalSupplierRef> SelectAsync(
        IReadOnlyList<ExternalSupplierCandidate> candidates,
        CancellationToken cancellationToken);
}

internal interface IExternalOrderPanelWorkspaceReloader
{
    Task LoadAsync(QueryContext context, CancellationToken ct);
}
