/*
 * Declares the external order panel commands; each returns an ExternalOrderPanelSnapshot, so one
 * call both changes state and yields the panel to show.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public interface IExternalOrderCommands
{
    Task<ServiceResult<ExternalOrderPanelSnapshot>> SelectSupplierAsync(
        SelectExternalSupplierCommand command,
        CancellationToken cancellationToken);

    Task<ServiceResult<ExternalOrderPanelSnapshot>> PreviewAsync(
        PreviewExternalNotificationCommand command,
        CancellationToken cancellationToken);

    /// <summary>
    /// Send is the only command here without a matching ExternalOrderStoreCommandKind.
    /// </summary>
    Task<ServiceResult<ExternalOrderPanelSnapshot>> SendAsync(
        SendExternalNotificationCommand command,
        CancellationToken cancellationToken);

    Task<ServiceResult<ExternalOrderPanelSnapshot>> CancelQueuedAsync(
        CancelQueuedExternalNotificationCommand command,
        CancellationToken cancellationToken);
}
