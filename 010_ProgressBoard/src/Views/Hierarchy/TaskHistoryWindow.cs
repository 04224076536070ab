/*
 * Shows a read-only list of task change records supplied by the caller. Each record gets one row:
 * time, person and item in bold, with the detail below when it has any. An empty list shows a
 * placeholder instead. The close button is docked at the bottom before the scroll area is added,
 * so the list fills the rest of the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>タスクの変更の記録を見る窓。</summary>
public sealed class TaskHistoryWindow : Window
{
    public TaskHistoryWindow(string title, IReadOnlyList<ProjectTaskHistoryLine> lines)
    {
        Title = title;
        Width = 640;
        Height = 520;
        MinWidth = 420;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, "NwsWindow");
        var root = new DockPanel { Margin = new Thickness(12, 78, 12, 12) };
        var close = new Button { Content = "閉じる", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        close.SetResourceReference(StyleProperty, "NwsButton");
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        var panel = new StackPanel();
        System.Windows.Automation.AutomationProperties.SetAutomationId(panel, "HISTORY-LIST");
        foreach (var line in lines)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(new TextBlock { Text = $"{line.At}　{line.By}　{line.Item}", FontSize = 11, FontWeight = FontWeights.Bold });
            // Detail must not be null, because its Length is read directly. An empty detail adds
            // no second line.
            if (line.Detail.Length > 0)
            {
                row.Children.Add(new TextBlock { Text = line.Detail, TextWrapping = TextWrapping.Wrap });
            }
            panel.Children.Add(row);
        }
        if (lines.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = "変更の記録はまだありません。", Foreground = Brushes.Gray });
        }
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel });
        Content = root;
    }
}
