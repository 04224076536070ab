/*
 * Hosts the PM master color panel with a required view model and passes each button click to its
 * owner as an event, doing no other work itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.ViewModels.Master;

namespace ProgressBoard.Views.Master;

public partial class PmMasterColorPanel : UserControl
{
    public PmMasterColorPanel(PmMasterColorViewModel viewModel)
    {
        InitializeComponent();
        // A null view model throws here, after InitializeComponent has built the controls.
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    public event EventHandler? OpenBusinessMasterRequested;
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Carries the chat box text unchanged, possibly empty, and the subscriber decides whether to
    /// send it.
    /// </summary>
    public event EventHandler<string>? AiChatSendRequested;

    public event EventHandler<string>? AiWorkspaceOpenRequested;

    /// <summary>
    /// Raised with no data, so opening the business master is left entirely to the owner.
    /// </summary>
    private void OpenBusinessMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenBusinessMasterRequested?.Invoke(this, EventArgs.Empty);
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
        AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);
    }
}
