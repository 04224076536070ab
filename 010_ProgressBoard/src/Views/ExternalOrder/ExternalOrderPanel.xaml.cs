/*
 * Hosts the external order view: a null adapter is rejected, the adapter's view model becomes the
 * data context, and loading is handed straight to the adapter.
 */
using System.Windows.Controls;
using ProgressBoard.Application.Common;
using ProgressBoard.ViewModels.ExternalOrder;

namespace ProgressBoard.Views.ExternalOrder;

/// <summary>External order panel; shows the adapter's view model and reloads through the adapter.</summary>
public partial class ExternalOrderPanel : UserControl
{
    private readonly ExternalOrderPanelWorkspaceAdapter adapter;

    public ExternalOrderPanel(ExternalOrderPanelWorkspaceAdapter adapter)
    {
        this.adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        InitializeComponent();
        DataContext = adapter.ViewModel;
    }

    /// <summary>
    /// The adapter's task is returned unchanged, so cancellation and failures reach the caller.
    /// </summary>
    public Task LoadAsync(QueryContext context, CancellationToken ct) => adapter.LoadAsync(context, ct);
}
