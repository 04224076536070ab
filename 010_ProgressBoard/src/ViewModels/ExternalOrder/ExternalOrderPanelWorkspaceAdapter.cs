/*
 * Loads the panel workspace through the service and applies the outcome to the view model, letting
 * only the latest of overlapping loads take effect. Each load takes a generation number under a
 * lock. The first load of a burst saves the pre-loading panel state so that a cancelled result can
 * bring it back.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Application.ExternalOrder;

namespace ProgressBoard.ViewModels.ExternalOrder;

public sealed class ExternalOrderPanelWorkspaceAdapter : IExternalOrderPanelWorkspaceReloader, IExternalOrderDeliveryDetailsSource
{
    private readonly GetExternalOrderPanelWorkspaceService service;
    private readonly ExternalOrderPanelViewModel viewModel;
    private long generation;
    private ExternalOrderPanelViewModel.PanelMemento? baseline;
    private readonly object gate = new();

    public ExternalOrderPanelWorkspaceAdapter(
        GetExternalOrderPanelWorkspaceService service,
        ExternalOrderPanelViewModel viewModel)
    {
        this.service = service ?? throw new ArgumentNullException(nameof(service));
        this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    internal ExternalOrderPanelViewModel ViewModel => viewModel;

    public bool TryGetDeliveryDetails(out ExternalOrderDeliveryDetails details)
        => viewModel.TryGetDeliveryDetails(out details);

    public async Task LoadAsync(QueryContext context, CancellationToken ct)
    {
        // With loads A and B overlapping, A gets 1 and saves the baseline, while B gets 2 and
        // keeps A's baseline instead of capturing the Loading state.
        long mine; lock (gate) { mine = ++generation; baseline ??= viewModel.BeginLoading(); } // await中はロック不保持。
        GetExternalOrderPanelWorkspaceResult result;
        try { result = await service.GetAsync(context, ct); }
        catch { lock (gate) { if (mine != generation) return; baseline = null; viewModel.ApplyError(); } return; }
        lock (gate)
        {
            // An outdated result is dropped and the baseline stays for the newer load.
            if (mine != generation) return;
            // Cleared here so that the next load captures a fresh baseline.
            var restore = baseline; baseline = null;
            switch (result)
            {
                case GetExternalOrderPanelWorkspaceReady ready:
                    viewModel.ApplyWorkspace(ready.Workspace);
                    break;
                case GetExternalOrderPanelWorkspaceDenied:
                    viewModel.ApplyPermissionDenied();
                    break;
                case GetExternalOrderPanelWorkspaceNotFound:
                    viewModel.ApplyEmpty();
                    break;
                // Without a saved baseline a cancellation falls through to default and shows
                // Error, as does any unrecognized result type.
                case GetExternalOrderPanelWorkspaceCancelled when restore is not null:
                    viewModel.Restore(restore);
                    break;
                default:
                    viewModel.ApplyError();
                    break;
            }
        }
    }
}
