/*
 * Builds the external order panel and resolves a construction cycle: the commands need a workspace
 * reloader, but the adapter that reloads is created only after the view model, which takes the
 * commands' delegates. A private Deferred reloader goes to the commands first and is attached to
 * the adapter afterwards, so later reloads forward to it. Create returns the panel with its view
 * model, adapter and commands.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.ViewModels.ExternalOrder;
using System.Threading;
using System.Threading.Tasks;

namespace ProgressBoard.Views.ExternalOrder;

public sealed record ExternalOrderPanelCompositionResult(ExternalOrderPanel Panel, ExternalOrderPanelViewModel ViewModel, ExternalOrderPanelWorkspaceAdapter Adapter, ExternalOrderPanelCommands Commands);
public static class ExternalOrderPanelComposition
{
    public static ExternalOrderPanelCompositionResult Create(
        IExternalOrderPanelContextSource context, IExternalOrderQuery query, IExternalOrderCommands commands, IExternalSupplierSelectionPrompt prompt, GetExternalOrderPanelWorkspaceService workspace)
    {
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(query); ArgumentNullException.ThrowIfNull(commands); ArgumentNullException.ThrowIfNull(prompt); ArgumentNullException.ThrowIfNull(workspace);
        var deferred = new Deferred();
        var cmds = new ExternalOrderPanelCommands(context, query, commands, prompt, deferred);
        var vm = new ExternalOrderPanelViewModel(cmds.Select, cmds.Preview, cmds.Send, cmds.CancelQueued);
        var adapter = new ExternalOrderPanelWorkspaceAdapter(workspace, vm);
        // This must come after the adapter exists, and any LoadAsync through the commands before
        // this line throws "Not attached."
        deferred.Attach(adapter);
        return new(new ExternalOrderPanel(adapter), vm, adapter, cmds);
    }

    private sealed class Deferred : IExternalOrderPanelWorkspaceReloader
    {
        private IExternalOrderPanelWorkspaceReloader? target;
        public void Attach(IExternalOrderPanelWorkspaceReloader value)
        {
            ArgumentNullException.ThrowIfNull(value);
            // CompareExchange sets the target only while it is still null, so a second Attach
            // throws instead of replacing the first target.
            if (Interlocked.CompareExchange(ref target, value, null) is not null) throw new InvalidOperationException("Already attached.");
        }
        public Task LoadAsync(QueryContext q, CancellationToken ct) => (Volatile.Read(ref target) ?? throw new InvalidOperationException("Not attached.")).LoadAsync(q, ct);
    }
}
