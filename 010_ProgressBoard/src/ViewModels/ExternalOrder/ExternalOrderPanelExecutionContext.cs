/*
 * Groups the session, screen context, operation id and cancellation token for one external-order
 * panel run.
 */
namespace ProgressBoard.ViewModels.ExternalOrder;
public sealed record ExternalOrderPanelExecutionContext(Core.Session.ActiveSession Session,Application.Common.TypedScreenContext Screen,Domain.Common.OperationId OperationId,System.Threading.CancellationToken CancellationToken);
