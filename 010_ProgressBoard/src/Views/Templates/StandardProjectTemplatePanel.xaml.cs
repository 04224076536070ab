/*
 * Hosts a WPF panel whose XAML binds to the given view model and turns each button click into a
 * public event, leaving the actual work to whoever subscribes; the two AI events also carry the
 * current text of their input boxes.
 */
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.ViewModels.Templates;
using System;

namespace ProgressBoard.Views.Templates;

public partial class StandardProjectTemplatePanel : UserControl
{
    public event EventHandler? OpenConfirmationRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler? OpenLegacyMigrationRequested;
    public event EventHandler<string>? AiChatSendRequested;
    public event EventHandler<string>? AiWorkspaceOpenRequested;

    public StandardProjectTemplatePanel(StandardProjectTemplateViewModel viewModel)
    {
        InitializeComponent();
        // Rejects a null view model with ArgumentNullException, so the bindings never start
        // without a source.
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    private void OpenConfirmation_Click(object sender, RoutedEventArgs e)
    {
        OpenConfirmationRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenLegacyMigration_Click(object sender, RoutedEventArgs e)
    {
        OpenLegacyMigrationRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AiChatSend_Click(object sender, RoutedEventArgs e)
    {
        // Passes the chat box text unchanged and does not clear the box; with no subscriber the
        // click does nothing.
        AiChatSendRequested?.Invoke(this, AiChatInput.Text);
    }

    private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
    {
        AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);
    }
}
