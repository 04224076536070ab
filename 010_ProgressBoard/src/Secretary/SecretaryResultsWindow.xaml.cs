/*
 * Shows a read-only window listing the given result rows, each with a badge for done or not done.
 * The constructor builds the whole tree in code: a count header docked at the top, a close button
 * docked at the bottom, and a scrolling list filling the rest. Rows appear in the order passed in;
 * the window does not sort them.
 */
namespace ProgressBoard.Secretary;

/// <summary>
/// 秘書の実績一覧（v4.6.22-1）。完了と未実行を 1 行ずつ並べる。
/// </summary>
public sealed class SecretaryResultsWindow : System.Windows.Window
{
    public SecretaryResultsWindow(System.Collections.Generic.IReadOnlyList<SecretaryResultRow> rows)
    {
        Title = "実績リスト";
        Width = 620;
        Height = 560;
        MinWidth = 420;
        MinHeight = 300;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        // Set as a resource reference, so the style is looked up by key and follows any later
        // change to that resource.
        SetResourceReference(StyleProperty, "NwsWindow");

        var root = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(12) };
        // The not-done count is the remainder, so every row counts as exactly one of the two; with
        // no rows, both counts are 0.
        int doneCount = System.Linq.Enumerable.Count(rows, x => x.Done);
        var head = new System.Windows.Controls.TextBlock
        {
            Text = $"完了 {doneCount}件／未実行 {rows.Count - doneCount}件（新しい順）",
            FontWeight = System.Windows.FontWeights.Bold,
            Margin = new System.Windows.Thickness(0, 0, 0, 8)
        };
        System.Windows.Controls.DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        root.Children.Add(head);

        var close = new System.Windows.Controls.Button
        {
            Content = "閉じる",
            Padding = new System.Windows.Thickness(12, 4, 12, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 8, 0, 0)
        };
        close.SetResourceReference(StyleProperty, "NwsButton");
        close.Click += (_, _) => Close();
        System.Windows.Controls.DockPanel.SetDock(close, System.Windows.Controls.Dock.Bottom);
        // Both docked children are added before the ScrollViewer, because a DockPanel gives the
        // remaining space to its last child.
        root.Children.Add(close);

        var list = new System.Windows.Controls.StackPanel();
        System.Windows.Automation.AutomationProperties.SetAutomationId(list, "SEC-RESULTS-LIST");
        foreach (var row in rows)
        {
            var line = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
            var badge = new System.Windows.Controls.Border
            {
                Width = 56,
                CornerRadius = new System.Windows.CornerRadius(3),
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                Padding = new System.Windows.Thickness(0, 2, 0, 2),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = row.Done ? "完了" : "未実行",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = System.Windows.FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                }
            };
            // Looked up by key like the window style, so the badge colour comes from the
            // application's resources.
            badge.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty,
                row.Done ? "OkInk" : "NgInk");
            System.Windows.Controls.DockPanel.SetDock(badge, System.Windows.Controls.Dock.Left);
            line.Children.Add(badge);
            line.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"{row.Date} {row.Time}\u3000［{row.Kind}］{row.Title}",
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            // The automation id and name let UI automation find each row and read its status and
            // title.
            System.Windows.Automation.AutomationProperties.SetAutomationId(line, "SEC-RESULT-ROW");
            System.Windows.Automation.AutomationProperties.SetName(line, (row.Done ? "完了" : "未実行") + " " + row.Title);
            list.Children.Add(line);
        }
        // An empty list gets a gray placeholder line instead of a blank area.
        if (rows.Count == 0)
        {
            list.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "まだ実績はありません。",
                Foreground = System.Windows.Media.Brushes.Gray
            });
        }
        root.Children.Add(new System.Windows.Controls.ScrollViewer
        {
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Content = list
        });
        Content = root;
    }
}
