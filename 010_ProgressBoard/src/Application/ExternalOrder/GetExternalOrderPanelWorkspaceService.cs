/*
 * Builds the external-order panel workspace for the task shown on the current screen by merging a
 * panel snapshot query with a delivery-status lookup. GetAsync checks cancellation and the session
 * and screen authority first, then fetches the snapshot and maps each non-success outcome to a
 * result record. It then confirms the snapshot belongs to the screen's task and fetches delivery
 * status for that order. The two are merged only when Exact finds they agree.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record ExternalOrderPanelWorkspace(
    Guid OrderId,
    string SupplierDisplay,
    string MaskedRecipient,
    string DeliveryStateCode,
    string DeliveryJapaneseLabel,
    string DetailMessage,
    bool CanSelect,
    bool CanPreview,
    bool CanQueue,
    bool CanCancel,
    bool NeedsAdminConfirmation,
    EntityVersion Version);

/// <summary>
/// Callers tell the outcomes apart by pattern matching on these sealed subtypes.
/// </summary>
public abstract record GetExternalOrderPanelWorkspaceResult;
public sealed record GetExternalOrderPanelWorkspaceReady(ExternalOrderPanelWorkspace Workspace) : GetExternalOrderPanelWorkspaceResult;
public sealed record GetExternalOrderPanelWorkspaceDenied : GetExternalOrderPanelWorkspaceResult;
public sealed record GetExternalOrderPanelWorkspaceNotFound : GetExternalOrderPanelWorkspaceResult;
public sealed record GetExternalOrderPanelWorkspaceAuthorityUnavailable : GetExternalOrderPanelWorkspaceResult;
public sealed record GetExternalOrderPanelWorkspaceCancelled : GetExternalOrderPanelWorkspaceResult;

public sealed partial class GetExternalOrderPanelWorkspaceService
{
    private readonly IExternalOrderQuery panel;
    private readonly GetExternalOrderDeliveryStatusService delivery;
    public GetExternalOrderPanelWorkspaceService(IExternalOrderQuery panel,GetExternalOrderDeliveryStatusService delivery){this.panel=panel??throw new ArgumentNullException(nameof(panel));this.delivery=delivery??throw new ArgumentNullException(nameof(delivery));}
    public async Task<GetExternalOrderPanelWorkspaceResult> GetAsync(QueryContext q,CancellationToken ct)
    {
        if(ct.IsCancellationRequested)return new GetExternalOrderPanelWorkspaceCancelled();
        // Every precondition failure here (unusable session, incomplete scope, tenant mismatch,
        // missing or empty task id) reports AuthorityUnavailable rather than Denied.
        if(q is null||q.Session is null||!q.Session.IsUsable||q.Screen is null||!q.Screen.Scope.IsComplete||q.Session.Tenant!=q.Screen.Scope.Tenant||q.Screen.TaskId is not { } task||task.Value==Guid.Empty)return new GetExternalOrderPanelWorkspaceAuthorityUnavailable();
        ServiceResult<ExternalOrderPanelSnapshot> s;
        // ThrowIfCancellationRequested after the await turns a cancellation that arrives after the
        // query returns into Cancelled. Any other exception becomes AuthorityUnavailable.
        try{s=await panel.GetPanelAsync(q,ct);ct.ThrowIfCancellationRequested();}catch(OperationCanceledException){return new GetExternalOrderPanelWorkspaceCancelled();}catch{return new GetExternalOrderPanelWorkspaceAuthorityUnavailable();}
        if(s is ServiceCancelled<ExternalOrderPanelSnapshot>)return new GetExternalOrderPanelWorkspaceCancelled();if(s is ServiceValidationFailed<ExternalOrderPanelSnapshot>)return new GetExternalOrderPanelWorkspaceDenied();
        // Apart from AuthorityUnavailable, any remaining non-success result maps to NotFound.
        if(s is not ServiceSucceeded<ExternalOrderPanelSnapshot> ok)return s is ServiceAuthorityUnavailable<ExternalOrderPanelSnapshot>?new GetExternalOrderPanelWorkspaceAuthorityUnavailable():new GetExternalOrderPanelWorkspaceNotFound();
        // A snapshot for a different order than the screen's task is treated as an authority
        // failure, not as NotFound.
        var order=task.Value;if(ok.Value.OrderId.Value!=order)return new GetExternalOrderPanelWorkspaceAuthorityUnavailable();
        // This call sits outside any try block, so its exceptions reach the caller.
        var d=await delivery.GetAsync(new GetExternalOrderDeliveryStatusRequest(q.Session,q.Screen.Scope,order),ct);
        if(d is GetExternalOrderDeliveryStatusCancelled)return new GetExternalOrderPanelWorkspaceCancelled();if(d is GetExternalOrderDeliveryStatusBlocked)return new GetExternalOrderPanelWorkspaceDenied();if(d is GetExternalOrderDeliveryStatusNotFound)return new GetExternalOrderPanelWorkspaceNotFound();
        // Exact must confirm the panel snapshot
        // and the delivery view agree before they are merged.
        if(d is not GetExternalOrderDeliveryStatusReady r||!Exact(ok,r.View))return new GetExternalOrderPanelWorkspaceAuthorityUnavailable();
        // Preview, queue and cancel need both sources to allow them. For example, CanSend true
        // with CanQueue false gives CanQueue false. Select comes only from the snapshot, while
        // admin confirmation and Version come only from the delivery view.
        var v=r.View;return new GetExternalOrderPanelWorkspaceReady(new(order,$"{ok.Value.SupplierDisplay}",$"{v.MaskedRecipient}",v.StateCode,v.JapaneseLabel,$"{ok.Value.DetailMessage}",ok.Value.CanSelectSupplier,ok.Value.CanPreview&&v.CanPreview,ok.Value.CanSend&&v.CanQueue,ok.Value.CanCancelQueued&&v.CanCancelQueued,v.NeedsAdminConfirmation,v.Version));
    }
    /// <summary>
    /// A missing snapshot notification id compares as null, so it matches only a null view id.
    /// </summary>
    private static bool Exact(ServiceSucceeded<ExternalOrderPanelSnapshot> ok,ProgressBoard.Domain.ExternalOrder.ExternalOrderDeliveryStatusView v)=>v.OrderId==ok.Value.OrderId.Value&&v.NotificationId==ok.Value.NotificationId?.Value;
    private static bool Fixed(string a,string b)=>a.Length==b.Length&&System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(a),System.Text.Encoding.UTF8.GetBytes(b));
}
