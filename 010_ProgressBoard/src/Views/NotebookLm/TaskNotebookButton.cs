/*
 * Adds a styled NotebookLM button to a hierarchy view's AI box header; a null open callback means
 * no button is added.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Views.Hierarchy;

namespace ProgressBoard.Views.NotebookLm;

/// <summary>工程・作業の右側コントロール行にプロジェクトのNotebookLM入口を足す。</summary>
public static class TaskNotebookButton
{
    public static void Attach(HierarchyWorkspaceView view, Window owner, Action<Window>? open, string automationId)
    {
        if (open is null) return;
        var button = new Button { Content = "NotebookLM", Padding = new Thickness(8, 3, 8, 3), ToolTip = "このプロジェクトのNotebookLMを開く" };
        AutomationProperties.SetAutomationId(button, automationId);
        button.SetResourceReference(FrameworkElement.StyleProperty, "NwsButton");
        // The owner captured at attach time is passed on every click; the style is looked up
        // dynamically from the NwsButton resource.
        button.Click += (_, _) => open(owner);
        view.AiBox.AddHeaderButton(button);
    }
}
