using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ProgressBoard.Application.NotebookLm;

namespace ProgressBoard.ViewModels.NotebookLm;

/// <summary>
/// NotebookLM panel state. One of the Empty, Loading, PermissionDenied or Error panels is visible
/// at a time, and the command flags come from the current snapshot.
/// </summary>
public sealed class NotebookLmPanelViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>Null until the first ApplySnapshot; the Can* getters then report false.</summary>
    private NotebookLmPanelSnapshot? _snapshot;
    private string _connectionStateDisplay = "未接続";
    private string _registeredNotebookDisplay = "未登録";
    private string _targetFolderDisplay = "未選択";
    private string _detailMessage = string.Empty;
    private string _errorMessage = "NotebookLM連携の情報を表示できませんでした。";
    private NotebookLmPanelDisplayState _displayState = NotebookLmPanelDisplayState.Loading;

    public NotebookLmPanelViewModel(
        ICommand previewNotebookLmSourcesCommand,
        ICommand createNotebookLmManifestCommand,
        ICommand registerNotebookLmLinkCommand,
        ICommand openNotebookLmCommand,
        ICommand importNotebookLmResultCommand)
    {
        PreviewNotebookLmSourcesCommand = previewNotebookLmSourcesCommand ?? throw new ArgumentNullException(nameof(previewNotebookLmSourcesCommand));
        CreateNotebookLmManifestCommand = createNotebookLmManifestCommand ?? throw new ArgumentNullException(nameof(createNotebookLmManifestCommand));
        RegisterNotebookLmLinkCommand = registerNotebookLmLinkCommand ?? throw new ArgumentNullException(nameof(registerNotebookLmLinkCommand));
        OpenNotebookLmCommand = openNotebookLmCommand ?? throw new ArgumentNullException(nameof(openNotebookLmCommand));
        ImportNotebookLmResultCommand = importNotebookLmResultCommand ?? throw new ArgumentNullException(nameof(importNotebookLmResultCommand));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string ConnectionStateDisplay { get => _connectionStateDisplay; set => SetField(ref _connectionStateDisplay, value); }
    public string RegisteredNotebookDisplay { get => _registeredNotebookDisplay; set => SetField(ref _registeredNotebookDisplay, value); }
    public string TargetFolderDisplay { get => _targetFolderDisplay; set => SetField(ref _targetFolderDisplay, value); }
    public string DetailMessage { get => _detailMessage; set => SetField(ref _detailMessage, value); }
    public string ErrorMessage { get => _errorMessage; set => SetField(ref _errorMessage, value); }

    public NotebookLmPanelDisplayState DisplayState
    {
        get => _displayState;
        set
        {
            if (!SetField(ref _displayState, value)) return;
            OnPropertyChanged(nameof(EmptyStateVisibility));
            OnPropertyChanged(nameof(LoadingStateVisibility));
            OnPropertyChanged(nameof(PermissionStateVisibility));
            OnPropertyChanged(nameof(ErrorStateVisibility));
            NotifyCommands();
        }
    }

    public Visibility EmptyStateVisibility => VisibilityFor(NotebookLmPanelDisplayState.Empty);
    public Visibility LoadingStateVisibility => VisibilityFor(NotebookLmPanelDisplayState.Loading);
    public Visibility PermissionStateVisibility => VisibilityFor(NotebookLmPanelDisplayState.PermissionDenied);
    public Visibility ErrorStateVisibility => VisibilityFor(NotebookLmPanelDisplayState.Error);

    public ICommand PreviewNotebookLmSourcesCommand { get; }
    public ICommand CreateNotebookLmManifestCommand { get; }
    public ICommand RegisterNotebookLmLinkCommand { get; }
    public ICommand OpenNotebookLmCommand { get; }
    public ICommand ImportNotebookLmResultCommand { get; }

    /// <summary>Only Empty and Ready allow actions; Loading, PermissionDenied and Error block them.</summary>
    private bool Interactive => DisplayState is NotebookLmPanelDisplayState.Empty or NotebookLmPanelDisplayState.Ready;
    public bool CanPreviewSources => Interactive && (_snapshot?.CanPreviewSources ?? false);
    public bool CanCreateManifest => Interactive && (_snapshot?.CanCreateManifest ?? false);
    public bool CanRegister => Interactive && (_snapshot?.CanRegister ?? false);
    public bool CanOpen => Interactive && (_snapshot?.CanOpen ?? false);
    public bool CanImport => Interactive && (_snapshot?.CanImport ?? false);

    /// <summary>
    /// Replaces the shown state from one snapshot: a registered link shows Ready, none shows Empty.
    /// </summary>
    public void ApplySnapshot(NotebookLmPanelSnapshot snapshot)
    {
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        ConnectionStateDisplay = snapshot.ConnectionState.ToString();
        RegisteredNotebookDisplay = snapshot.RegisteredNotebookDisplay;
        TargetFolderDisplay = snapshot.TargetFolderDisplay;
        DetailMessage = snapshot.DetailMessage;
        DisplayState = snapshot.LinkId.HasValue ? NotebookLmPanelDisplayState.Ready : NotebookLmPanelDisplayState.Empty;
        // A new snapshot can change the flags while the display state stays the same.
        NotifyCommands();
    }

    private void NotifyCommands()
    {
        foreach (var name in new[] { nameof(CanPreviewSources), nameof(CanCreateManifest), nameof(CanRegister), nameof(CanOpen), nameof(CanImport) })
            OnPropertyChanged(name);
    }

    private Visibility VisibilityFor(NotebookLmPanelDisplayState state) =>
        DisplayState == state ? Visibility.Visible : Visibility.Collapsed;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
