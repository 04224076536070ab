/*
 * Hosts the capacity view model as DataContext and closes the window when the view model raises
 * CloseRequested, detaching that handler once the window closes. The other click handlers show a
 * notice, open screen help for a fixed id, or send the chat text to ScreenAiSender and show its
 * reply.
 */
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.ViewModels.NotebookLm;

namespace ProgressBoard.Views.NotebookLm;

public partial class NotebookLmCapacityDialog : Window
{
    public NotebookLmCapacityDialog(NotebookLmCapacityDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += OnCloseRequested;
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "NotebookLM容量確認", () => MainWindow.CurrentPerson);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing drops the view model's reference to this window, so a view model that
        // outlives the dialog does not keep it alive.
        if (DataContext is NotebookLmCapacityDialogViewModel viewModel)
            viewModel.CloseRequested -= OnCloseRequested;
        base.OnClosed(e);
    }

    private void ManualCleanupConfirmation_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is NotebookLmCapacityDialogViewModel viewModel && sender is CheckBox checkBox)
            viewModel.RequestManualCleanupConfirmation(checkBox.IsChecked == true);
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }

    void SaveNotification_Click(object sender, RoutedEventArgs e) => MessageBox.Show(this, "通知設定を保存しました。", "NotebookLM", MessageBoxButton.OK, MessageBoxImage.Information);
    void OpenAudit_Click(object sender, RoutedEventArgs e) => ScreenHelp.Open(this, "SCR-022");
    void AiHelp_Click(object sender, RoutedEventArgs e) => ScreenHelp.Open(this, "SCR-031");
    /// <summary>
    /// Blank input sends nothing; the reply is shown only after the awaited send completes.
    /// </summary>
    async void AiChat_Click(object sender, RoutedEventArgs e) { if (!string.IsNullOrWhiteSpace(AiChatBox.Text)) MessageBox.Show(this, await ScreenAiSender.SendAsync("SCR-031", AiChatBox.Text), "AI", MessageBoxButton.OK, MessageBoxImage.Information); }
    void AiWorkspace_Click(object sender, RoutedEventArgs e) { if (!string.IsNullOrWhiteSpace(AiWorkspaceBox.Text)) ScreenHelp.Open(this, "SCR-031"); }
}
