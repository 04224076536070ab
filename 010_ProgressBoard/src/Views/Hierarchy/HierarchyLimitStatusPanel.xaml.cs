/*
 * Wraps a limit-status panel around a view model that must be given at construction, and turns
 * each button click into an event for the panel's owner. The open-major button's enabled state
 * follows the view model's HasSelectedMajor. It is set once at startup and then refreshed on each
 * matching PropertyChanged notification. The two text events pass the raw contents of the text
 * boxes, which may be empty or null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.ViewModels.Hierarchy;

namespace ProgressBoard.Views.Hierarchy;

public partial class HierarchyLimitStatusPanel : UserControl
{
    public HierarchyLimitStatusPanel(HierarchyLimitStatusViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        // This is set before subscribing, so the button is correct even if the property never
        // changes.
        OpenMajorButton.IsEnabled = viewModel.HasSelectedMajor;
        // The handler uses the captured viewModel rather than DataContext, so later DataContext
        // changes do not affect the button.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(HierarchyLimitStatusViewModel.HasSelectedMajor))
                OpenMajorButton.IsEnabled = viewModel.HasSelectedMajor;
        };
    }

    public event EventHandler? ReturnToHierarchyRequested;
    public event EventHandler? OpenSelectedMajorRequested;
    public event EventHandler? CloseRequested;

    public event EventHandler<string?>? AiChatSendRequested;
    public event EventHandler<string?>? AiWorkspaceOpenRequested;

    private void ReturnToHierarchy_Click(object sender, RoutedEventArgs e)
    {
        ReturnToHierarchyRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenMajor_Click(object sender, RoutedEventArgs e)
    {
        // HasSelectedMajor is checked again at click time, so the event fires only while a major
        // is selected and the DataContext is still this view model type.
        if (DataContext is HierarchyLimitStatusViewModel viewModel && viewModel.HasSelectedMajor)
            OpenSelectedMajorRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AiChatSend_Click(object sender, RoutedEventArgs e)
    {
        // The text is forwarded as typed, and the subscriber decides what to do with blank input.
        AiChatSendRequested?.Invoke(this, AiChatInput.Text);
    }

    private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
    {
        AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);
    }
}
