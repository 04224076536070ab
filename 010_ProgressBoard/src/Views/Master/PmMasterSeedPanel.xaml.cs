/*
 * Hosts the PM master seed panel with a required view model and relays its five buttons to the
 * owner as events. Three are plain navigation requests, and two carry the raw contents of the text
 * boxes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.ViewModels.Master;

namespace ProgressBoard.Views.Master;

public partial class PmMasterSeedPanel : UserControl
{
    public PmMasterSeedPanel(PmMasterSeedViewModel viewModel)
    {
        InitializeComponent();
        // InitializeComponent runs first, so the named controls exist before any handler can run;
        // a null view model then throws.
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    public event EventHandler? OpenConfirmationRequested;
    public event EventHandler? CloseRequested;
    /// <summary>
    /// A separate request from OpenConfirmationRequested, so the owner can route the two actions
    /// differently.
    /// </summary>
    public event EventHandler? OpenLegacyMigrationRequested;

    public event EventHandler<string>? AiChatSendRequested;

    public event EventHandler<string>? AiWorkspaceOpenRequested;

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
        // The text is sent as typed, including empty or whitespace-only input, with no check in
        // this panel.
        AiChatSendRequested?.Invoke(this, AiChatInput.Text);
    }

    private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
    {
        // The workspace box text goes out unchanged, and opening the workspace is left to the
        // subscriber.
        AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);
    }
}
