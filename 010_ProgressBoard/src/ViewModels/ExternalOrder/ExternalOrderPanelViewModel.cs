/*
 * Backs the external order notification panel and raises PropertyChanged for everything bound to
 * it. It holds either a snapshot or a workspace as the source of supplier, recipient, status and
 * permission data, plus the user's destination and scheduled-time text. Each Apply method replaces
 * the source, clears the other one, then sets DisplayState, whose setter re-raises the visibility
 * and command-availability properties. Those availability properties need DisplayState to be Empty
 * or Ready, then read the workspace flags, falling back to the snapshot flags. BeginLoading and
 * Restore save and bring back the panel state around a load.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ProgressBoard.Application.ExternalOrder;

namespace ProgressBoard.ViewModels.ExternalOrder;

public sealed class ExternalOrderPanelViewModel : INotifyPropertyChanged, IExternalOrderDeliveryDetailsSource
{
    /// <summary>
    /// After any Apply method at most one of _snapshot and _workspace is set, and the availability
    /// properties read the workspace first.
    /// </summary>
    private ExternalOrderPanelSnapshot? _snapshot;
    private ExternalOrderPanelWorkspace? _workspace;
    private string _supplierDisplay = "未選択";
    private string _maskedRecipientDisplay = "未確認";
    private string _notificationStatusDisplay = "未作成";
    private string _detailMessage = string.Empty;
    private string _errorMessage = "外注通知の情報を表示できませんでした。入力内容は保持されています。";
    private string _destinationInput = string.Empty;
    private string _scheduledAtInput = string.Empty;
    /// <summary>
    /// Starts in Loading, so CanSelectSupplier, CanPreview, CanSend and CanCancelQueued are all
    /// false until an Apply method or Restore runs.
    /// </summary>
    private ExternalOrderPanelDisplayState _displayState = ExternalOrderPanelDisplayState.Loading;

    public ExternalOrderPanelViewModel(
        ICommand selectExternalSupplierCommand,
        ICommand previewExternalNotificationCommand,
        ICommand sendExternalNotificationCommand,
        ICommand cancelQueuedExternalNotificationCommand)
    {
        SelectExternalSupplierCommand = selectExternalSupplierCommand ?? throw new ArgumentNullException(nameof(selectExternalSupplierCommand));
        PreviewExternalNotificationCommand = previewExternalNotificationCommand ?? throw new ArgumentNullException(nameof(previewExternalNotificationCommand));
        SendExternalNotificationCommand = sendExternalNotificationCommand ?? throw new ArgumentNullException(nameof(sendExternalNotificationCommand));
        CancelQueuedExternalNotificationCommand = cancelQueuedExternalNotificationCommand ?? throw new ArgumentNullException(nameof(cancelQueuedExternalNotificationCommand));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string SupplierDisplay
    {
        get => _supplierDisplay;
        set => SetField(ref _supplierDisplay, value);
    }

    public string MaskedRecipientDisplay
    {
        get => _maskedRecipientDisplay;
        set => SetField(ref _maskedRecipientDisplay, value);
    }

    public string NotificationStatusDisplay
    {
        get => _notificationStatusDisplay;
        set => SetField(ref _notificationStatusDisplay, value);
    }

    public string DetailMessage
    {
        get => _detailMessage;
        set => SetField(ref _detailMessage, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetField(ref _errorMessage, value);
    }

    public string DestinationInput
    {
        get => _destinationInput;
        set
        {
            // Dependent delivery properties are raised only when the text really changed, since
            // SetField returns false for an equal value.
            if (SetField(ref _destinationInput, value))
                NotifyDeliveryInput();
        }
    }

    public string ScheduledAtInput
    {
        get => _scheduledAtInput;
        set
        {
            if (SetField(ref _scheduledAtInput, value))
                NotifyDeliveryInput();
        }
    }

    /// <summary>
    /// Recomputed on every read by parsing both inputs again; nothing is cached, so
    /// NotifyDeliveryInput must raise it whenever either input changes.
    /// </summary>
    public string DeliveryInputMessage => TryGetDeliveryDetails(out _)
        ? "行先・日時・Googleマップリンクをメール確認へ反映します。"
        : "行先と日時（yyyy/MM/dd HH:mm）を入力してください。";

    public string GoogleMapsPreviewUrl => TryGetDeliveryDetails(out var details)
        ? details.GoogleMapsUrl
        : string.Empty;

    /// <summary>
    /// Returns false whenever ExternalOrderDeliveryDetails.TryCreate rejects the current
    /// destination or scheduled-time text; other code reads the inputs through
    /// IExternalOrderDeliveryDetailsSource.
    /// </summary>
    public bool TryGetDeliveryDetails(out ExternalOrderDeliveryDetails details)
        => ExternalOrderDeliveryDetails.TryCreate(DestinationInput, ScheduledAtInput, out details!);

    public ExternalOrderPanelDisplayState DisplayState
    {
        get => _displayState;
        set
        {
            // When the state is unchanged nothing below is raised, so callers that swap the data
            // source without changing state call NotifyAuthority themselves.
            if (!SetField(ref _displayState, value))
                return;

            OnPropertyChanged(nameof(EmptyStateVisibility));
            OnPropertyChanged(nameof(LoadingStateVisibility));
            OnPropertyChanged(nameof(PermissionStateVisibility));
            OnPropertyChanged(nameof(ErrorStateVisibility));
            foreach (var name in new[] { nameof(CanSelectSupplier), nameof(CanPreview), nameof(CanSend), nameof(CanCancelQueued) })
                OnPropertyChanged(name);
        }
    }

    public Visibility EmptyStateVisibility => VisibilityFor(ExternalOrderPanelDisplayState.Empty);
    public Visibility LoadingStateVisibility => VisibilityFor(ExternalOrderPanelDisplayState.Loading);
    public Visibility PermissionStateVisibility => VisibilityFor(ExternalOrderPanelDisplayState.PermissionDenied);
    public Visibility ErrorStateVisibility => VisibilityFor(ExternalOrderPanelDisplayState.Error);

    public ICommand SelectExternalSupplierCommand { get; }
    public ICommand PreviewExternalNotificationCommand { get; }
    public ICommand SendExternalNotificationCommand { get; }
    public ICommand CancelQueuedExternalNotificationCommand { get; }

    /// <summary>
    /// Loading, PermissionDenied and Error turn every command off whatever the data source says.
    /// </summary>
    private bool Interactive => DisplayState is ExternalOrderPanelDisplayState.Empty or ExternalOrderPanelDisplayState.Ready;
    /// <summary>
    /// A present workspace decides; otherwise the snapshot flag is used, and with neither the
    /// result is false.
    /// </summary>
    public bool CanSelectSupplier => Interactive && (_workspace?.CanSelect ?? _snapshot?.CanSelectSupplier ?? false);
    /// <summary>
    /// Preview also needs parseable delivery details, which is why NotifyDeliveryInput raises
    /// CanPreview.
    /// </summary>
    public bool CanPreview => Interactive && TryGetDeliveryDetails(out _) && (_workspace?.CanPreview ?? _snapshot?.CanPreview ?? false);
    /// <summary>
    /// With a snapshot, sending is blocked while the outcome is unknown even if the snapshot allows
    /// it; the null-forgiving access runs only after the CanSend check proved the snapshot
    /// non-null.
    /// </summary>
    public bool CanSend => Interactive && (_workspace?.CanQueue ?? ((_snapshot?.CanSend ?? false) && _snapshot!.NotificationState != ExternalNotificationState.OutcomeUnknown));
    /// <summary>
    /// With a snapshot, cancelling also requires the notification to be in the Queued state.
    /// </summary>
    public bool CanCancelQueued => Interactive && (_workspace?.CanCancel ?? ((_snapshot?.CanCancelQueued ?? false) && _snapshot!.NotificationState == ExternalNotificationState.Queued));
    public bool NeedsAdminConfirmation => _workspace?.NeedsAdminConfirmation ?? false;

    public void ApplyWorkspace(ExternalOrderPanelWorkspace workspace)
    {
        // Source fields are assigned before DisplayState so the notifications raised by its setter
        // read the new workspace; NotifyAuthority covers a Ready-to-Ready reload, where the setter
        // raises nothing.
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _snapshot = null;
        SupplierDisplay = workspace.SupplierDisplay;
        MaskedRecipientDisplay = workspace.MaskedRecipient;
        NotificationStatusDisplay = workspace.DeliveryJapaneseLabel;
        DetailMessage = workspace.DetailMessage;
        DisplayState = ExternalOrderPanelDisplayState.Ready;
        NotifyAuthority();
    }

    public void ApplyEmpty()
    {
        _workspace = null;
        _snapshot = null;
        DisplayState = ExternalOrderPanelDisplayState.Empty;
        NotifyAuthority();
    }

    public void ApplyPermissionDenied()
    {
        _workspace = null;
        _snapshot = null;
        DisplayState = ExternalOrderPanelDisplayState.PermissionDenied;
        NotifyAuthority();
    }

    public void ApplyError()
    {
        _workspace = null;
        _snapshot = null;
        DisplayState = ExternalOrderPanelDisplayState.Error;
        NotifyAuthority();
    }

    /// <summary>
    /// Copies the raw fields, including the current snapshot and workspace, then switches to
    /// Loading; the source is kept, but Interactive turns every command off until Restore or an
    /// Apply method runs.
    /// </summary>
    internal PanelMemento BeginLoading()
    {
        var memento = new PanelMemento(_supplierDisplay, _maskedRecipientDisplay, _notificationStatusDisplay,
            _detailMessage, _displayState, _snapshot, _workspace);
        DisplayState = ExternalOrderPanelDisplayState.Loading;
        return memento;
    }

    internal void Restore(PanelMemento m)
    {
        // Source fields come first so the DisplayState setter and NotifyAuthority read the
        // restored availability.
        _snapshot = m.Snapshot; _workspace = m.Workspace;
        SupplierDisplay = m.Supplier; MaskedRecipientDisplay = m.Masked;
        NotificationStatusDisplay = m.Status; DetailMessage = m.Detail;
        DisplayState = m.State;
        NotifyAuthority();
    }

    private void NotifyAuthority()
    {
        foreach (var name in new[] { nameof(CanSelectSupplier), nameof(CanPreview), nameof(CanSend), nameof(CanCancelQueued), nameof(NeedsAdminConfirmation) })
            OnPropertyChanged(name);
    }

    private void NotifyDeliveryInput()
    {
        OnPropertyChanged(nameof(DeliveryInputMessage));
        OnPropertyChanged(nameof(GoogleMapsPreviewUrl));
        OnPropertyChanged(nameof(CanPreview));
    }

    public void ApplySnapshot(ExternalOrderPanelSnapshot snapshot)
    {
        _snapshot = snapshot;
        _workspace = null;
        SupplierDisplay = snapshot.SupplierDisplay;
        MaskedRecipientDisplay = snapshot.MaskedRecipientDisplay;
        // Unlike the workspace path, the status text here is the enum member name from ToString
        // rather than a label property.
        NotificationStatusDisplay = snapshot.NotificationState.ToString();
        DetailMessage = snapshot.DetailMessage;
        // A snapshot without a supplier shows the Empty state; any supplier gives Ready.
        DisplayState = snapshot.Supplier is null ? ExternalOrderPanelDisplayState.Empty : ExternalOrderPanelDisplayState.Ready;

        // NeedsAdminConfirmation is raised as well, because only a workspace drives it and the
        // workspace has just been cleared.
        foreach (var name in new[] { nameof(CanSelectSupplier), nameof(CanPreview), nameof(CanSend), nameof(CanCancelQueued), nameof(NeedsAdminConfirmation) })
            OnPropertyChanged(name);
    }

    private Visibility VisibilityFor(ExternalOrderPanelDisplayState state)
        => DisplayState == state ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Returns whether the value changed so setters raise dependent notifications only on a real
    /// change; the property name comes from CallerMemberName.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Holds what Restore needs to return the panel to its pre-load state; the input texts and
    /// ErrorMessage are not included, so restoring never overwrites what the user typed.
    /// </summary>
    internal sealed record PanelMemento(string Supplier, string Masked, string Status, string Detail,
        ExternalOrderPanelDisplayState State, ExternalOrderPanelSnapshot? Snapshot, ExternalOrderPanelWorkspace? Workspace);
}
