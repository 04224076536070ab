/*
 * Code-behind for a development workspace window that shows the calendar, NotebookLM and
 * external-order areas with no live service behind them. Every command in the view models it
 * builds is the shared Disabled command, so their buttons stay inert while each panel shows an
 * empty state with an explanatory message. Button handlers switch tabs by index, close the window,
 * or open the AI workspace as a modal child dialog.
 */
using System;
using System.Windows;
using ProgressBoard.ViewModels.Ai;
using ProgressBoard.ViewModels.Calendar;
using ProgressBoard.ViewModels.NotebookLm;
using ProgressBoard.Views.Ai;
using ProgressBoard.Views.Calendar;
using ProgressBoard.Views.NotebookLm;
using System.Windows.Input;

namespace ProgressBoard.Views;

public partial class FeatureWorkspaceWindow : Window
{
    /// <summary>
    /// One shared instance fills every command slot. CanExecute always returns false, and because
    /// that never changes, CanExecuteChanged discards subscriptions.
    /// </summary>
    private static readonly ICommand Disabled = new DisabledCommand();
    private sealed class DisabledCommand : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => false;
        public void Execute(object? parameter) { }
    }

    public FeatureWorkspaceWindow()
    {
        InitializeComponent();
        // The lambda defers reading MainWindow.CurrentPerson until AttachTo invokes it, rather
        // than capturing the value at construction.
        JalvoVo.ImproveButtons.AttachTo(
            this, "プロジェクト管理", "新機能ワークスペース",
            () => MainWindow.CurrentPerson);

        var calendar = new CalendarWorkspaceViewModel(
            Disabled, Disabled, Disabled, Disabled, Disabled)
        {
            DisplayState = CalendarWorkspaceDisplayState.Empty,
            DetailMessage = "実予定を変更せず、AI仮配置画面を確認できます。サービス接続後に操作可能になります。",
        };
        CalendarHost.Content = new CalendarProposalPanel(calendar);

        var notebook = new NotebookLmPanelViewModel(
            Disabled, Disabled, Disabled, Disabled, Disabled)
        {
            DisplayState = NotebookLmPanelDisplayState.Empty,
            DetailMessage = "プロジェクト表紙からのNotebookLM連携画面です。認証情報はこの画面へ保存しません。",
        };
        NotebookHost.Content = new NotebookLmPanel(notebook);

        // External order gets a plain bordered text block rather than a panel backed by a view
        // model.
        ExternalOrderHost.Content = new System.Windows.Controls.Border
        {
            Padding = new Thickness(24),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "外部発注はTaskの種類と取引先マスターを接続後、この場所に表示されます。\nメールはpreviewと明示確認なしに送信しません。",
                FontSize = 16,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            },
        };
    }

    private void OpenAi_Click(object sender, RoutedEventArgs e)
    {
        // A fresh view model and window are created on every call, so no state carries over
        // between openings.
        var ai = new AiWorkspaceViewModel(
            Disabled, Disabled, Disabled, Disabled, Disabled, Disabled,
            Disabled, Disabled, Disabled)
        {
            DisplayState = AiWorkspaceDisplayState.Empty,
            ContextSummary = "開発版ワークスペースから開きました。実AIへの送信は無効です。",
        };
        var window = new AiWorkspaceWindow(ai)
        {
            Owner = this,
        };
        // ShowDialog blocks until the AI window closes, and Owner keeps that window tied to this
        // one.
        window.ShowDialog();
    }

    private void OpenCalendar_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceTabs.SelectedIndex = 0;
    }

    private void OpenExternalOrder_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceTabs.SelectedIndex = 2;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OpenAiConsult_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceTabs.SelectedIndex = 3;
        // The AI dialog opens only when the chat box holds non-whitespace text; otherwise the
        // click just switches to tab 3.
        if (!string.IsNullOrWhiteSpace(AiChatBox.Text))
        {
            OpenAi_Click(sender, e);
        }
    }
}
