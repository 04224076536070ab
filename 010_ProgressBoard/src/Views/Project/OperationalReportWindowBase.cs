/*
 * Builds a fixed window for the operational spreadsheet reports. A subclass supplies the title,
 * heading and body, and the constructor stacks them with padding above a 保存 button. It then
 * attaches ImproveButtons under プロジェクト管理, using the heading as the screen name.
 */
namespace ProgressBoard.Views.Project;

using System.Windows;
using System.Windows.Controls;
using JalvoVo;

/// Base window for the operational spreadsheet reports: a heading, a body text and a save button.
public abstract class OperationalReportWindowBase : Window
{
    protected OperationalReportWindowBase(string title, string heading, string body)
    {
        Title = title;
        Width = 720;
        Height = 480;
        MinWidth = 480;
        MinHeight = 300;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = heading, FontSize = 16, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = body, Margin = new Thickness(0, 16, 0, 20), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new Button { Content = "保存", Width = 96, HorizontalAlignment = HorizontalAlignment.Left });
        Content = panel;
        ImproveButtons.AttachTo(this, "プロジェクト管理", heading, () => MainWindow.CurrentPerson);
    }
}
