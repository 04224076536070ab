/*
 * Wraps the colour preference view in a WPF panel that binds to its view model and relays button
 * clicks as events, two of them carrying the text of an input box, for the host to act on.
 */
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.ViewModels.UserPreferences;
using System;

namespace ProgressBoard.Views.UserPreferences;

public partial class UserStructureColorPreferencePanel : UserControl
{
    public event EventHandler? OpenProjectListRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler<string>? AiChatSendRequested;
    public event EventHandler<string>? AiWorkspaceOpenRequested;

    public UserStructureColorPreferencePanel(UserStructureColorPreferenceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    private void OpenProjectList_Click(object sender, RoutedEventArgs e)
    {
        // With no subscriber attached, the null-conditional call makes this click a no-op.
        OpenProjectListRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AiChatSend_Click(object sender, RoutedEventArgs e)
    {
        AiChatSendRequested?.Invoke(this, AiChatInput.Text);
    }

    private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
    {
        // Sends the workspace box text as typed, which may be empty.
        AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);
    }
}
