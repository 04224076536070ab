/*
 * Immutable data types for the external order flow: typed GUID ids, a supplier reference, a
 * selectable supplier candidate, a supplier selection command, and a panel snapshot holding
 * display text, notification state and action flags.
 */
using System;
using ProgressBoard.Application.Common;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Record struct equality compares the wrapped Guid, so ids with equal values are equal.
/// </summary>
public readonly record struct ExternalOrderId(Guid Value);
public readonly record struct ExternalNotificationId(Guid Value);

public sealed record ExternalSupplierRef(string Authority, string PartnerId, string BranchId, string ContactId, string Version);

/// <summary>
/// The Can flags are plain values; nothing here checks them against NotificationState.
/// </summary>
public sealed record ExternalOrderPanelSnapshot(
    ExternalOrderId OrderId,
    ExternalSupplierRef? Supplier,
    string SupplierDisplay,
    string MaskedRecipientDisplay,
    ExternalNotificationId? NotificationId,
    ExternalNotificationState NotificationState,
    string DetailMessage,
    bool CanSelectSupplier,
    bool CanPreview,
    bool CanSend,
    bool CanCancelQueued);

public sealed record ExternalSupplierCandidate(ExternalSupplierRef Supplier, string DisplayName, string MaskedRecipient);

public sealed record SelectExternalSupplierCommand(CommandContext Context, ExternalOrderId OrderId, ExternalSupplierRef Supplier);
