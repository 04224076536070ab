/*
 * Builds a one-line heading row with a bold 16-point title on the left. A smaller grey caption
 * fills the remaining width, but only when sub has visible text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ProgressBoard.Views.Common;

/// <summary>
/// 見出し行を作る。名称と短い説明を1行に収める。
/// </summary>
public static class CompactHeading
{
    public static DockPanel Line(string title, string? sub, Thickness? margin = null)
    {
        var row = new DockPanel { LastChildFill = true, Margin = margin ?? new Thickness(0, 0, 0, 6) };
        var left = new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(left, Dock.Left);
        row.Children.Add(left);
        // A null, empty or whitespace-only sub adds nothing, so the row holds only the title.
        if (!string.IsNullOrWhiteSpace(sub))
        {
            // As the last child, the caption fills the remaining width. NoWrap with an ellipsis
            // keeps long text on one line, and the tooltip shows the full text.
            row.Children.Add(new TextBlock
            {
                Text = sub,
                ToolTip = sub,
                FontSize = 11d,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }

        return row;
    }
}
