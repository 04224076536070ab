/*
 * Shows project knowledge search and material preview through a view model given at construction,
 * and ties the help and AI buttons to screen id SCR-029. Search and preview run view model
 * commands, and a null command is skipped. AI chat sends the typed text and shows the reply in a
 * message box owned by the containing window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.ViewModels.Markdown;
using WpfMessageBox = System.Windows.MessageBox;

namespace ProgressBoard.Views.Markdown;

public partial class ProjectKnowledgePanel : UserControl
{
    public ProjectKnowledgePanel(ProjectKnowledgePanelViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    /// <summary>
    /// The cast runs on every access, so it throws if DataContext is later replaced with another
    /// type.
    /// </summary>
    private ProjectKnowledgePanelViewModel ViewModel => (ProjectKnowledgePanelViewModel)DataContext;

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        // A blank query is ignored, and the command receives the raw text.
        if (!string.IsNullOrWhiteSpace(SearchBox.Text))
            ViewModel.OpenProjectKnowledgeCommand?.Execute(SearchBox.Text);
    }

    private void OpenMaterial_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.PreviewMarkdownFileCommand?.Execute(null);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Window.GetWindow(this)?.Close();
    }

    private void AiHelp_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner is not null) ScreenHelp.Open(owner, "SCR-029");
    }

    private async void AiChat_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(AiChatBox.Text)) return;
        var owner = Window.GetWindow(this);
        // Without a host window the message box has no owner, so nothing is sent.
        if (owner is null) return;
        var response = await ScreenAiSender.SendAsync("SCR-029", AiChatBox.Text);
        WpfMessageBox.Show(owner, response, "AI", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void AiWorkspace_Click(object sender, RoutedEventArgs e)
    {
        // Non-blank text is required, yet ScreenHelp.Open receives only the owner and the screen
        // id.
        if (string.IsNullOrWhiteSpace(AiWorkspaceBox.Text)) return;
        var owner = Window.GetWindow(this);
        if (owner is not null) ScreenHelp.Open(owner, "SCR-029");
    }
}
