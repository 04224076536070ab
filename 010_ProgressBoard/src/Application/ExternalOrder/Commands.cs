/*
 * Records carry the inputs for previewing, sending and cancelling external order notifications,
 * each paired with a CommandContext.
 */
using ProgressBoard.Application.Common;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record PreviewExternalNotificationCommand(
    CommandContext Context,
    ExternalOrderId OrderId,
    ExternalOrderDeliveryDetails DeliveryDetails)
{
    /// <summary>
    /// This two-argument form chains to the primary constructor and fills DeliveryDetails with the
    /// same fixed literals on every call.
    /// </summary>
    [Obsolete("画面から行先と予定日時を明示して3引数constructorを使用してください。")]
    public PreviewExternalNotificationCommand(CommandContext context, ExternalOrderId orderId)
        : this(context, orderId, LegacyTestDetails())
    {
    }

    private static ExternalOrderDeliveryDetails LegacyTestDetails()
    {
        ExternalOrderDeliveryDetails.TryCreate(
            "互換TEST用行先",
            "2026/08/31 09:00",
            out var details);
        // Returns whatever TryCreate wrote to its out value, since the returned flag is not read;
        // the null-forgiving operator only silences the nullable warning.
        return details!;
    }
}

public sealed record SendExternalNotificationCommand(
    CommandContext Context,
    ExternalOrderId OrderId,
    ExternalNotificationId NotificationId);

public sealed record CancelQueuedExternalNotificationCommand(
    CommandContext Context,
    ExternalNotificationId NotificationId);
