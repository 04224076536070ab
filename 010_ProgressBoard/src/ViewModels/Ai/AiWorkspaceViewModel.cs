/*
 * Exposes the AI workspace to WPF bindings by holding the latest AiWorkspaceSnapshot, some text
 * fields and a display state that picks which status panel shows. The injected commands sit beside
 * Can* flags computed from that state and the snapshot, and those flags read the snapshot through
 * null-conditional access because it is unset until ApplySnapshot first runs. Callers push state
 * in with ApplySnapshot or by setting DisplayState directly. Every setter raises PropertyChanged
 * only on a real change, so dependent flags are re-announced by hand.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ProgressBoard.Application.Ai;

namespace ProgressBoard.ViewModels.Ai;

public sealed partial class AiWorkspaceViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Holds null until the first ApplySnapshot despite its declared type, so every reader below
    /// guards it.
    /// </summary>
    private AiWorkspaceSnapshot _snapshot = null!;
    private string _contextSummary = "呼び出し元の画面情報は、権限確認後にここへ表示されます。";
    private string _promptText = string.Empty;
    private string _resultText = string.Empty;
    private string _errorMessage = "AI処理を完了できませんでした。入力内容は保持されています。";
    /// <summary>
    /// Starts as Loading, which is not interactive, so every Can* flag is false until a snapshot or
    /// another state arrives.
    /// </summary>
    private AiWorkspaceDisplayState _displayState = AiWorkspaceDisplayState.Loading;

    public AiWorkspaceViewModel(
        ICommand selectAiProviderCommand,
        ICommand sendAiPromptCommand,
        ICommand cancelAiRunCommand,
        ICommand compareAiAnswersCommand,
        ICommand previewGeneratedDraftCommand,
        ICommand saveGeneratedDraftCommand,
        ICommand downloadGeneratedDraftCommand,
        ICommand copyAiAnswerCommand,
        ICommand closeAiWorkspaceCommand)
    {
        SelectAiProviderCommand = selectAiProviderCommand ?? throw new ArgumentNullException(nameof(selectAiProviderCommand));
        SendAiPromptCommand = sendAiPromptCommand ?? throw new ArgumentNullException(nameof(sendAiPromptCommand));
        CancelAiRunCommand = cancelAiRunCommand ?? throw new ArgumentNullException(nameof(cancelAiRunCommand));
        CompareAiAnswersCommand = compareAiAnswersCommand ?? throw new ArgumentNullException(nameof(compareAiAnswersCommand));
        PreviewGeneratedDraftCommand = previewGeneratedDraftCommand ?? throw new ArgumentNullException(nameof(previewGeneratedDraftCommand));
        SaveGeneratedDraftCommand = saveGeneratedDraftCommand ?? throw new ArgumentNullException(nameof(saveGeneratedDraftCommand));
        DownloadGeneratedDraftCommand = downloadGeneratedDraftCommand ?? throw new ArgumentNullException(nameof(downloadGeneratedDraftCommand));
        CopyAiAnswerCommand = copyAiAnswerCommand ?? throw new ArgumentNullException(nameof(copyAiAnswerCommand));
        CloseAiWorkspaceCommand = closeAiWorkspaceCommand ?? throw new ArgumentNullException(nameof(closeAiWorkspaceCommand));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string ContextSummary { get => _contextSummary; set => SetField(ref _contextSummary, value); }

    public string PromptText
    {
        get => _promptText;
        set
        {
            // SetField returns false for an unchanged value, so CanSendPrompt is re-announced only
            // when the prompt text really changes.
            if (!SetField(ref _promptText, value)) return;
            OnPropertyChanged(nameof(CanSendPrompt));
        }
    }

    public string ResultText { get => _resultText; set => SetField(ref _resultText, value); }
    public string ErrorMessage { get => _errorMessage; set => SetField(ref _errorMessage, value); }

    public AiWorkspaceDisplayState DisplayState
    {
        get => _displayState;
        set
        {
            // The visibilities and every Can* flag derive from DisplayState, so each must be
            // re-announced here, and a flag left out would keep a stale value in bound controls.
            if (!SetField(ref _displayState, value)) return;
            OnPropertyChanged(nameof(EmptyStateVisibility));
            OnPropertyChanged(nameof(LoadingStateVisibility));
            OnPropertyChanged(nameof(PermissionStateVisibility));
            OnPropertyChanged(nameof(ErrorStateVisibility));
            OnPropertyChanged(nameof(CanSelectProvider));
            OnPropertyChanged(nameof(CanSendPrompt));
            OnPropertyChanged(nameof(CanCancelRun));
            OnPropertyChanged(nameof(CanCompareAnswers));
            OnPropertyChanged(nameof(CanUseGeneratedDraft));
            OnPropertyChanged(nameof(CanSaveGeneratedDraft));
            OnPropertyChanged(nameof(CanCopyAnswer));
        }
    }

    /// <summary>
    /// Each of these four is Visible only for its own state, and in Ready all four are Collapsed.
    /// </summary>
    public Visibility EmptyStateVisibility => VisibilityFor(AiWorkspaceDisplayState.Empty);
    public Visibility LoadingStateVisibility => VisibilityFor(AiWorkspaceDisplayState.Loading);
    public Visibility PermissionStateVisibility => VisibilityFor(AiWorkspaceDisplayState.PermissionDenied);
    public Visibility ErrorStateVisibility => VisibilityFor(AiWorkspaceDisplayState.Error);

    public ICommand SelectAiProviderCommand { get; }
    public ICommand SendAiPromptCommand { get; }
    public ICommand CancelAiRunCommand { get; }
    public ICommand CompareAiAnswersCommand { get; }
    public ICommand PreviewGeneratedDraftCommand { get; }
    public ICommand SaveGeneratedDraftCommand { get; }
    public ICommand DownloadGeneratedDraftCommand { get; }
    public ICommand CopyAiAnswerCommand { get; }
    public ICommand CloseAiWorkspaceCommand { get; }

    /// <summary>
    /// Only Empty and Ready allow interaction, so Loading, PermissionDenied and Error turn off
    /// every Can* flag.
    /// </summary>
    private bool Interactive => DisplayState is AiWorkspaceDisplayState.Empty or AiWorkspaceDisplayState.Ready;

    /// <summary>
    /// A null snapshot yields a null RunState, which matches none of the listed states, so the
    /// result is false. Queued and Running also block any change of provider.
    /// </summary>
    public bool CanSelectProvider => Interactive && _snapshot?.RunState is AiRunState.Idle or AiRunState.Completed or AiRunState.Failed or AiRunState.Cancelled;

    /// <summary>
    /// This also needs a chosen provider and non-blank prompt text, so a prompt of only spaces
    /// keeps sending disabled.
    /// </summary>
    public bool CanSendPrompt => CanSelectProvider && _snapshot?.SelectedProviderId != null && !string.IsNullOrWhiteSpace(PromptText);

    public bool CanCancelRun => Interactive && _snapshot?.RunState is AiRunState.Queued or AiRunState.Running;

    /// <summary>
    /// Comparing needs at least two answers, and copying needs at least one.
    /// </summary>
    public bool CanCompareAnswers => Interactive && (_snapshot?.Answers.Count ?? 0) > 1;

    /// <summary>A generated draft can be previewed or downloaded once the snapshot holds one.</summary>
    public bool CanUseGeneratedDraft => Interactive && _snapshot?.GeneratedDraftId != null;

    /// <summary>
    /// The _snapshot dereference is reached only after CanUseGeneratedDraft has shown the snapshot
    /// is non-null. Saving further needs SaveAllowed and not PreviewOnly.
    /// </summary>
    public bool CanSaveGeneratedDraft => CanUseGeneratedDraft && _snapshot.SaveAllowed && !_snapshot.PreviewOnly;

    public bool CanCopyAnswer => Interactive && (_snapshot?.Answers.Count ?? 0) > 0;

    public void ApplySnapshot(AiWorkspaceSnapshot snapshot)
    {
        _snapshot = snapshot;
        ContextSummary = snapshot.ContextSummary;
        // Answers are joined with a blank line between them, so answers "A" and "B" give "A\n\nB".
        ResultText = snapshot.Answers.Count == 0
            ? string.Empty
            : string.Join("\n\n", snapshot.Answers.Select(x => x.AnswerText));
        // The state is Empty only for an idle snapshot with no answers, and anything else,
        // including a running or failed run, shows Ready. This method never picks Loading,
        // PermissionDenied or Error.
        DisplayState = snapshot.Answers.Count == 0 && snapshot.RunState == AiRunState.Idle
            ? AiWorkspaceDisplayState.Empty
            : AiWorkspaceDisplayState.Ready;
        // Raised again because a new snapshot can change these flags while DisplayState stays the
        // same, and in that case its setter raises nothing.
        OnPropertyChanged(nameof(CanSelectProvider));
        OnPropertyChanged(nameof(CanSendPrompt));
        OnPropertyChanged(nameof(CanCancelRun));
        OnPropertyChanged(nameof(CanCompareAnswers));
        OnPropertyChanged(nameof(CanUseGeneratedDraft));
        OnPropertyChanged(nameof(CanSaveGeneratedDraft));
        OnPropertyChanged(nameof(CanCopyAnswer));
    }

    private Visibility VisibilityFor(AiWorkspaceDisplayState state) =>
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
