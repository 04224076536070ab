/*
 * Backs the calendar proposal workspace for WPF. ApplySnapshot turns a CalendarWorkspaceSnapshot
 * into summary strings and a display state, and the Can* flags sit beside the five injected
 * proposal commands. The display state picks one of four status panels. Interaction is possible
 * only in Empty or Ready, and editing, applying and discarding are further limited to Ready with a
 * proposal in a suitable state. Values are announced only when they differ, so dependent flags are
 * raised explicitly in the DisplayState setter and in ApplySnapshot.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ProgressBoard.Application.Calendar;

namespace ProgressBoard.ViewModels.Calendar;

public sealed class CalendarWorkspaceViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Null until ApplySnapshot first runs, so every Can* flag checks it through ?. before reading
    /// it.
    /// </summary>
    private CalendarWorkspaceSnapshot _snapshot = null!;
    private string _modeDisplay = "未選択";
    private string _proposalSummary = "案はありません";
    private string _unknownInputsSummary = "未確認";
    private string _selectedSummary = "未選択";
    private string _detailMessage = string.Empty;
    /// <summary>
    /// Shown only when a caller sets DisplayState to Error, because ApplySnapshot never does.
    /// </summary>
    private string _errorMessage = "Calendarの仮配置案を表示できませんでした。現在の予定は変更されていません。";
    private CalendarWorkspaceDisplayState _displayState = CalendarWorkspaceDisplayState.Loading;

    public CalendarWorkspaceViewModel(
        ICommand generateCalendarProposalCommand,
        ICommand editCalendarProposalCommand,
        ICommand regenerateCalendarProposalCommand,
        ICommand applyCalendarProposalCommand,
        ICommand discardCalendarProposalCommand)
    {
        GenerateCalendarProposalCommand = generateCalendarProposalCommand ?? throw new ArgumentNullException(nameof(generateCalendarProposalCommand));
        EditCalendarProposalCommand = editCalendarProposalCommand ?? throw new ArgumentNullException(nameof(editCalendarProposalCommand));
        RegenerateCalendarProposalCommand = regenerateCalendarProposalCommand ?? throw new ArgumentNullException(nameof(regenerateCalendarProposalCommand));
        ApplyCalendarProposalCommand = applyCalendarProposalCommand ?? throw new ArgumentNullException(nameof(applyCalendarProposalCommand));
        DiscardCalendarProposalCommand = discardCalendarProposalCommand ?? throw new ArgumentNullException(nameof(discardCalendarProposalCommand));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string ModeDisplay { get => _modeDisplay; set => SetField(ref _modeDisplay, value); }
    public string ProposalSummary { get => _proposalSummary; set => SetField(ref _proposalSummary, value); }
    public string UnknownInputsSummary { get => _unknownInputsSummary; set => SetField(ref _unknownInputsSummary, value); }
    public string SelectedSummary { get => _selectedSummary; set => SetField(ref _selectedSummary, value); }
    public string DetailMessage { get => _detailMessage; set => SetField(ref _detailMessage, value); }
    public string ErrorMessage { get => _errorMessage; set => SetField(ref _errorMessage, value); }

    public CalendarWorkspaceDisplayState DisplayState
    {
        get => _displayState;
        set
        {
            if (!SetField(ref _displayState, value)) return;
            OnPropertyChanged(nameof(EmptyStateVisibility));
            OnPropertyChanged(nameof(LoadingStateVisibility));
            OnPropertyChanged(nameof(PermissionStateVisibility));
            OnPropertyChanged(nameof(ErrorStateVisibility));
            OnPropertyChanged(nameof(CanGenerate));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanRegenerate));
            OnPropertyChanged(nameof(CanApply));
            OnPropertyChanged(nameof(CanDiscard));
        }
    }

    /// <summary>
    /// In Ready none of these four panels is visible.
    /// </summary>
    public Visibility EmptyStateVisibility => VisibilityFor(CalendarWorkspaceDisplayState.Empty);
    public Visibility LoadingStateVisibility => VisibilityFor(CalendarWorkspaceDisplayState.Loading);
    public Visibility PermissionStateVisibility => VisibilityFor(CalendarWorkspaceDisplayState.PermissionDenied);
    public Visibility ErrorStateVisibility => VisibilityFor(CalendarWorkspaceDisplayState.Error);

    public ICommand GenerateCalendarProposalCommand { get; }
    public ICommand EditCalendarProposalCommand { get; }
    public ICommand RegenerateCalendarProposalCommand { get; }
    public ICommand ApplyCalendarProposalCommand { get; }
    public ICommand DiscardCalendarProposalCommand { get; }

    private bool Interactive =>
        DisplayState is CalendarWorkspaceDisplayState.Empty or CalendarWorkspaceDisplayState.Ready;

    /// <summary>
    /// Generation also follows the snapshot's own CanGenerate, and it is possible from Empty as
    /// well as Ready.
    /// </summary>
    public bool CanGenerate => Interactive && (_snapshot?.CanGenerate ?? false);

    /// <summary>
    /// A true CanEdit from the snapshot proves the snapshot is non-null before State is read. The
    /// proposal itself must also be Ready, not just the workspace.
    /// </summary>
    public bool CanEdit =>
        DisplayState == CalendarWorkspaceDisplayState.Ready &&
        (_snapshot?.CanEdit ?? false) &&
        _snapshot.State == CalendarProposalState.Ready;

    public bool CanRegenerate => CanEdit;

    /// <summary>
    /// Applying also needs at least one selected item, so with nothing selected the command stays
    /// disabled.
    /// </summary>
    public bool CanApply =>
        DisplayState == CalendarWorkspaceDisplayState.Ready &&
        (_snapshot?.CanApply ?? false) &&
        _snapshot.State == CalendarProposalState.Ready &&
        _snapshot.Items.Any(x => x.Selected);

    /// <summary>
    /// Unlike edit and apply, discarding is also allowed for a Stale proposal. The "is … or"
    /// pattern applies to State alone, and the == true check makes a null snapshot false before
    /// State is read.
    /// </summary>
    public bool CanDiscard =>
        DisplayState == CalendarWorkspaceDisplayState.Ready && _snapshot?.CanDiscard == true
        && _snapshot.State is CalendarProposalState.Ready or CalendarProposalState.Stale;

    public void ApplySnapshot(CalendarWorkspaceSnapshot snapshot)
    {
        _snapshot = snapshot;
        // A snapshot without a mode shows the same placeholder the field starts with.
        ModeDisplay = snapshot.Mode?.ToString() ?? "未選択";
        // For example, three items give "3件の仮配置案", and no items give the no-proposal text.
        ProposalSummary = snapshot.Items.Count == 0
            ? "案はありません"
            : $"{snapshot.Items.Count}件の仮配置案";
        // Unknown inputs are listed by their DisplayMessage joined with "、", and an empty list
        // shows the "none" text.
        UnknownInputsSummary = snapshot.UnknownInputs.Count == 0
            ? "なし"
            : string.Join("、", snapshot.UnknownInputs.Select(x => x.DisplayMessage));
        // Counts only selected items, so four items with two selected give "2件を選択中".
        SelectedSummary = $"{snapshot.Items.Count(x => x.Selected)}件を選択中";
        // Ready exactly when the snapshot carries a proposal id, otherwise Empty. The proposal's
        // own state is checked separately by the flags.
        DisplayState = snapshot.ProposalId.HasValue
            ? CalendarWorkspaceDisplayState.Ready
            : CalendarWorkspaceDisplayState.Empty;
        // Raised again because the snapshot alone can change these flags while DisplayState, and
        // so its setter, stays quiet.
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanRegenerate));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanDiscard));
    }

    private Visibility VisibilityFor(CalendarWorkspaceDisplayState state) =>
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
