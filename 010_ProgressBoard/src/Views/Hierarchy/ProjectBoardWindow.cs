/*
 * Builds the board window in code: a heading, a scrolling list of posts, and a footer with an
 * input box and post and close buttons. All reading and writing goes through the ProjectBoardUi it
 * is given; the window itself only redraws. Fill rebuilds the whole list from the project. It runs
 * once at construction and again after each successful post, edit, delete or read mark. When a
 * write fails, the list and the input box stay as they were, and ProjectBoardUi has already shown
 * the reason.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>プロジェクトの掲示板。メンバー全員へのお知らせを新しい順に並べ、書く・直す・消す・読んだ印をつけることができる。</summary>
public sealed class ProjectBoardWindow : Window
{
    private readonly ProjectBoardUi ui;
    private readonly StackPanel list = new();
    /// <summary>
    /// Multi-line input that grows between 60 and 140 pixels high and then scrolls.
    /// </summary>
    private readonly TextBox input = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, MaxHeight = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    public ProjectBoardWindow(ProjectBoardUi ui)
    {
        this.ui = ui;
        Title = "掲示板｜" + ui.Project.Name;
        Width = 560;
        Height = 560;
        MinWidth = 420;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, "NwsWindow");
        SetResourceReference(BackgroundProperty, "CardBg");
        var root = new DockPanel { Margin = new Thickness(12) };
        var heading = new TextBlock { Text = "メンバー全員へのお知らせ（新しい順）", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var close = new Button { Content = "閉じる", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        close.SetResourceReference(StyleProperty, "NwsButton");
        close.Click += (_, _) => Close();
        var post = new Button { Content = "お知らせを書く", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        post.SetResourceReference(StyleProperty, "NwsButtonPrimary");
        // Automation ids give the post button, input, list, items and item buttons stable names
        // for UI automation.
        AutomationProperties.SetAutomationId(post, "BOARD-POST");
        AutomationProperties.SetAutomationId(input, "BOARD-INPUT");
        // The input is cleared only when PostAsync returns true, so rejected or unsaved text stays
        // in the box for another try.
        post.Click += async (_, _) =>
        {
            if (await ui.PostAsync(input.Text))
            {
                input.Clear();
                Fill();
            }
        };
        // Close is added first, so it sits rightmost. The post button docks to its left, and the
        // input, added last, fills the remaining width.
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        DockPanel.SetDock(post, Dock.Right);
        footer.Children.Add(post);
        footer.Children.Add(input);
        // The footer is docked before the scroll viewer is added, so the list, as the last child,
        // fills the middle.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        AutomationProperties.SetAutomationId(list, "BOARD-LIST");
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
        Content = root;
        Fill();
    }

    private void Fill()
    {
        list.Children.Clear();
        // Unread posts come first, then posts in descending ordinal order of the At string. For
        // example, unread X at "A1", read Y at "A9" and unread Z at "A5" are shown as Z, X, Y.
        // IsUnread reloads marks on each call.
        var posts = ProjectHierarchyCompatibility.BoardOf(ui.Project, ui.Steps)
            .OrderBy(p => ui.IsUnread(p) ? 0 : 1)
            .ThenByDescending(p => p.At, StringComparer.Ordinal)
            .ToList();
        foreach (var post in posts)
        {
            var frame = new Border { Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
            frame.SetResourceReference(Border.BorderBrushProperty, "Line");
            if (ui.IsUnread(post))
            {
                // Unread posts get a fixed background colour.
                frame.Background = new SolidColorBrush(Color.FromRgb(0xff, 0xeb, 0xf0));
            }
            var panel = new StackPanel();
            // The caption adds the edit time only when EditedAt is non-empty.
            var caption = string.IsNullOrEmpty(post.EditedAt) ? $"{post.At}　{post.By}" : $"{post.At}　{post.By}　（{post.EditedAt} に直しました）";
            var top = new DockPanel();
            if (ui.IsUnread(post))
            {
                var unreadPost = post;
                var read = new Button { Content = "読んだ", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 0), FontSize = 11 };
                read.SetResourceReference(StyleProperty, "NwsButton");
                AutomationProperties.SetAutomationId(read, "BOARD-MARK-READ");
                // After marking a post read, the whole list is rebuilt, so the post moves into the
                // read group and loses its highlight and its button.
                read.Click += (_, _) =>
                {
                    ui.MarkPostRead(unreadPost);
                    Fill();
                };
                DockPanel.SetDock(read, Dock.Right);
                top.Children.Add(read);
            }
            // Edit and delete buttons appear only for posts that CanChange allows for the current
            // person.
            if (ui.CanChange(post))
            {
                var changed = post;
                var change = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
                var edit = new Button { Content = "直す", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 0), FontSize = 11 };
                edit.SetResourceReference(StyleProperty, "NwsButton");
                AutomationProperties.SetAutomationId(edit, "BOARD-EDIT");
                edit.Click += async (_, _) =>
                {
                    var dialog = new TextInputWindow("お知らせを直します。", changed.Text) { Owner = this, Title = "お知らせを直す" };
                    // A cancelled dialog changes nothing.
                    if (dialog.ShowDialog() != true)
                    {
                        return;
                    }
                    // The list is redrawn only on success. Failures are already reported by
                    // ProjectBoardUi.
                    if (await ui.EditAsync(changed.PostId, dialog.Value))
                    {
                        Fill();
                    }
                };
                var remove = new Button { Content = "消す", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 0), FontSize = 11 };
                remove.SetResourceReference(StyleProperty, "NwsButton");
                AutomationProperties.SetAutomationId(remove, "BOARD-DELETE");
                remove.Click += async (_, _) =>
                {
                    // Deleting needs an explicit OK; any other answer leaves the post as it is.
                    if (MessageBox.Show(this, "このお知らせを消します。よろしいですか。", "掲示板", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                    {
                        return;
                    }
                    if (await ui.DeleteAsync(changed.PostId))
                    {
                        Fill();
                    }
                };
                change.Children.Add(edit);
                change.Children.Add(remove);
                // The change buttons dock right, next to the read button. The caption, added last,
                // fills the rest of the row.
                DockPanel.SetDock(change, Dock.Right);
                top.Children.Add(change);
            }
            top.Children.Add(new TextBlock { Text = caption, FontSize = 11, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(top);
            panel.Children.Add(new TextBlock { Text = post.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            frame.Child = panel;
            AutomationProperties.SetAutomationId(frame, "BOARD-ITEM");
            list.Children.Add(frame);
        }
        // An empty board shows a placeholder line instead of an empty list.
        if (posts.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = "お知らせはまだありません。", Foreground = Brushes.Gray });
        }
    }
}
