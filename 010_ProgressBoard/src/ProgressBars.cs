/*
 * Builds the WPF progress block for a project: an optional row of per-step cells with a
 * pending-count cell, and under it an overall bar filled by percentage. Build decides whether
 * anything is shown and picks the step ids. It then hands off to TopRow, which lays out one
 * Segment per step, and to OverallRow, which draws the overall bar. Colors arrive as hex strings
 * and go through Brush, which falls back to gray on a string it cannot convert. Click handlers are
 * wired only when a callback is supplied; without one a cell shows just a tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ProgressBoard;

/// <summary>
/// 進捗バー（横長の帯）の作り方。
/// </summary>
public static class ProgressBars
{
    /// <summary>
    /// Step cells and the overall bar share this height, so the rows line up.
    /// </summary>
    private const double BarHeight = 26;

    /// <summary>
    /// 進捗表示のブロック。進捗が入っていなければ何もない（null）。<paramref name="onClick"/> が
    /// あると押した工程の ID を知らせる。<paramref name="onOverallClick"/> があると、
    /// 全体進捗（一番下の帯）を押したとき呼ばれる（線表＝工程表を開く）。
    /// <paramref name="compact"/> = true のとき、工程ごとの段（各工程％とペンディング件数の段）を
    /// 出さず、下の全体進捗の帯だけを返す。
    /// </summary>
    public static UIElement? Build(ProjectData project, int pendingCount, ProgressStepSettings settings, Action<string>? onClick = null, Action? onOverallClick = null, bool compact = false)
    {
        // The block is dropped only when the project has no progress and its overall share is
        // zero. Either one alone keeps it.
        if (!project.HasProgress && ProjectProgressShare.OfProject(project, settings) == 0)
        {
            return null;
        }

        // The ids of the active steps are passed to StepIdsOrDefault, and the list it returns sets
        // both which steps appear and their column order in TopRow.
        var registered = settings.ActiveSteps.Select(s => s.Id).ToList();
        var ids = project.StepIdsOrDefault(registered);

        var box = new StackPanel { Margin = new Thickness(0, 10, 0, 2) };
        if (!compact)
        {
            box.Children.Add(TopRow(project, ids, pendingCount, settings, onClick));
        }
        // The overall share is computed again here rather than reused from the check above.
        box.Children.Add(OverallRow(ProjectProgressShare.OfProject(project, settings), settings.OverallColor, onOverallClick));
        return box;
    }

    /// <summary>
    /// 工程ごとの％を並べ、設定で出すときはいちばん右にペンディング件数。
    /// <paramref name="onClick"/> があると押した工程の ID を知らせる。
    /// </summary>
    private static UIElement TopRow(ProjectData p, IReadOnlyList<string> ids, int pendingCount, ProgressStepSettings settings, Action<string>? onClick)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // There is one equal-width column per step, plus one for pending when it is shown.
        // Example: four steps with pending give five columns, and the pending cell goes in column
        // index 4.
        var columns = ids.Count + (settings.ShowPending != false ? 1 : 0);
        for (var i = 0; i < columns; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        for (var i = 0; i < ids.Count; i++)
        {
            var stepInfo = settings.Find(ids[i]);
            var fill = stepInfo?.Color ?? "#9AA4B1";
            var ink = stepInfo?.TextColor ?? "#FFFFFF";
            var code = p.RankOf(ids[i]);
            // An urgent rank replaces the configured step colors with a fixed fill and white text,
            // so urgency always wins over the step's own color.
            if (Rank.IsUrgent(code))
            {
                fill = "#B42323";
                ink = "#FFFFFF";
            }
            var cell = Segment(settings.NameOf(ids[i]), p.ProgressOf(ids[i]) + "%", fill, ink,
                onClick, ids[i], code);
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }

        if (settings.ShowPending)
        {
            // The pending cell gets the callback but no id, so clicking it calls onClick with the
            // default empty string.
            var pendingCell = Segment("ペンディング件数", pendingCount + "件",
                settings.PendingColor, "#FFFFFF", onClick);
            Grid.SetColumn(pendingCell, ids.Count);
            grid.Children.Add(pendingCell);
        }
        return grid;
    }

    private static Border Segment(string label, string value, string fill, string ink,
        Action<string>? onClick = null, string id = "", string code = "")
    {
        var content = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // A rank badge is added only when a code exists. Urgent codes get a white badge whose text
        // uses the fixed urgent fill color, so the badge stays visible on that fill.
        if (!string.IsNullOrWhiteSpace(code))
        {
            var (cfill, cink) = Rank.CodeColor(code);
            content.Children.Add(new Border
            {
                Background = Rank.IsUrgent(code) ? Brush("#FFFFFF") : Brush(cfill),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = code,
                    FontSize = 10,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = Rank.IsUrgent(code) ? Brush("#B42323") : Brush(cink)
                }
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = Brush(ink),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        content.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
            Foreground = Brush(ink),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });

        var cell = new Border
        {
            Background = Brush(fill),
            BorderBrush = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(1),
            Height = BarHeight,
            ClipToBounds = true,
            Child = content
        };
        if (onClick != null)
        {
            cell.Cursor = System.Windows.Input.Cursors.Hand;
            // The clickable tooltip parses the code to add its importance and priority labels,
            // followed by a hint that clicking opens the contents.
            cell.ToolTip = label + "　" + value
                + (string.IsNullOrWhiteSpace(code) ? "" : $"　区分 {code}（{Rank.ImportanceLabel(Rank.Parse(code).Importance)}・{Rank.PriorityLabel(Rank.Parse(code).Priority)}）")
                + "　－　押すと中身が開きます";
            cell.MouseLeftButtonUp += (_, _) => onClick(id);
            // Lowering opacity on hover is the only visual feedback that the cell can be clicked.
            cell.MouseEnter += (_, _) => cell.Opacity = 0.85;
            cell.MouseLeave += (_, _) => cell.Opacity = 1;
        }
        else
        {
            cell.ToolTip = label + "　" + value;
        }
        return cell;
    }

    /// <summary>
    /// 全体進捗を、黒枠の帯（工程ごとの帯と同じ高さ）で返す。左から％の分だけ
    /// <paramref name="fillColor"/>（設定の「全体進捗の色」）で塗り、残りは白。
    /// 中央に「全体進捗　○％」。
    /// </summary>
    private static UIElement OverallRow(int percent, string fillColor, Action? onClick)
    {
        // Clamping keeps the fill inside the bar. Example: 130 shows as 100 and -5 as 0, and the
        // clamped value is also the one printed in the text.
        var value = Math.Clamp(percent, 0, 100);

        var grid = new Grid();
        // 進捗の分だけ塗る帯。
        var bar = new Border { Background = Brush(fillColor), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        grid.Children.Add(bar);
        // 文字は帯の上に重ねて中央に。
        grid.Children.Add(new TextBlock
        {
            Text = "全体進捗　" + value + "％",
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = Brush("#1B2430"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        // The fill width depends on the grid's actual width, which is known only after layout, so
        // it is recomputed on every resize. Example: a width of 400 at 35% gives a 140-wide fill.
        grid.SizeChanged += (_, e) => bar.Width = e.NewSize.Width * value / 100;

        // The white background shows through the unfilled part to the right of the fill.
        var cell = new Border
        {
            BorderBrush = Brush("#1B2430"),
            BorderThickness = new Thickness(1),
            Height = BarHeight,
            Background = System.Windows.Media.Brushes.White,
            ClipToBounds = true,
            Child = grid
        };
        if (onClick != null)
        {
            cell.Cursor = System.Windows.Input.Cursors.Hand;
            cell.ToolTip = "押すと線表（工程表）が開きます";
            cell.MouseLeftButtonUp += (_, _) => onClick();
            cell.MouseEnter += (_, _) => cell.Opacity = 0.85;
            cell.MouseLeave += (_, _) => cell.Opacity = 1;
        }
        return cell;
    }

    private static System.Windows.Media.SolidColorBrush Brush(string hex)
    {
        try
        {
            // Any string that ColorConverter cannot turn into a Color throws, and the catch
            // returns gray, so a bad color setting does not stop the block from being built.
            return new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }
        catch (Exception)
        {
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
        }
    }
}
