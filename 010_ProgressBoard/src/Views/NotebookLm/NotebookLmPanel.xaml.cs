/*
 * Side panel over NotebookLmPanelViewModel: its buttons run a view model command, set its
 * DetailMessage, or act on the window that hosts the panel.
 */
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.ViewModels.NotebookLm;

namespace ProgressBoard.Views.NotebookLm;

/// <summary>NotebookLM連携の右側入口。</summary>
public partial class NotebookLmPanel : UserControl
{
    public NotebookLmPanel(NotebookLmPanelViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Casts on each call, so it relies on DataContext still being the view model passed to the
    /// constructor.
    /// </summary>
    private NotebookLmPanelViewModel ViewModel => (NotebookLmPanelViewModel)DataContext;

    private void Connection_Click(object sender, RoutedEventArgs e) => ViewModel.PreviewNotebookLmSourcesCommand.Execute(null);

    private void Knowledge_Click(object sender, RoutedEventArgs e)
        => ViewModel.DetailMessage = "製品内ナレッジは権限確認済みのプロジェクトの知識から開きます。";

    /// <summary>
    /// Does nothing when the panel is not inside a window; the AI handlers below skip in the same
    /// case.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
    private void AiHelp_Click(object sender, RoutedEventArgs e) { if (Window.GetWindow(this) is { } window) ScreenHelp.Open(window, "SCR-030"); }
    /// <summary>
    /// Only non-blank chat text is sent to ScreenAiSender under this panel's help id, and the reply
    /// is shown over the host window.
    /// </summary>
    private async void AiChat_Click(object sender, RoutedEventArgs e) { if (!string.IsNullOrWhiteSpace(AiChatBox.Text) && Window.GetWindow(this) is { } window) MessageBox.Show(window, await ScreenAiSender.SendAsync("SCR-030", AiChatBox.Text), "AI", MessageBoxButton.OK, MessageBoxImage.Information); }
    private void AiWorkspace_Click(object sender, RoutedEventArgs e) { if (!string.IsNullOrWhiteSpace(AiWorkspaceBox.Text) && Window.GetWindow(this) is { } window) ScreenHelp.Open(window, "SCR-030"); }
}
