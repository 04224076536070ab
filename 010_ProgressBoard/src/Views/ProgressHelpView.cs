using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ProgressBoard.Views;

/// <summary>画面の操作ボタンを、共通の見た目・UIA の名前・何をするかの案内つきで作る。</summary>
public static class ProgressHelpView
{
    /// <param name="describe">押すと何に効くかの案内（押す前に見せる）。</param>
    public static Button MakeButton(string text, string automationId, bool primary, RoutedEventHandler click, Func<string> describe)
    {
        var button = new Button { Content = text, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 5, 12, 5) };
        button.SetResourceReference(FrameworkElement.StyleProperty, primary ? "BrilevioButtonPrimary" : "BrilevioButton");
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += click;
        button.ToolTipOpening += (_, _) => button.ToolTip = describe();
        button.ToolTip = describe();
        return button;
    }
}
