/*
 * Builds a WPF window that shows the project-management user registry, merged with the company
 * staff list, as one checkbox per person. Enabled registered people are shown checked and locked,
 * and stopped ones unchecked and locked. Only unregistered staff get editable boxes, and those
 * boxes are kept in candidates under their id. Save passes the checked candidates to SaveChosen
 * and writes the outcome to the status line. ListLayout is the shared frame, with the heading on
 * top, the buttons and status at the bottom, and the list in between.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard;

/// <summary>
/// プロジェクト管理の利用者（画面15、admin/project-users）。登録済みの人を並べ、社員の一覧にいて
/// まだ登録の無い人を選んで足す。足すのは SaveChosen だけで、登録済みの人は変えない。
/// </summary>
public sealed class ProjectManagementUsersWindow : Window
{
    private readonly ProjectManagementUsers registry = ProjectManagementUsers.Load().WithCompanyPeople(CompanyPeople.Load());
    private readonly Dictionary<int, CheckBox> candidates = new();
    private readonly TextBlock status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

    public ProjectManagementUsersWindow()
    {
        Title = "プロジェクト管理の利用者"; Width = 560; Height = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var list = new StackPanel();
        foreach (var user in registry.Users)
        {
            // A display name that is empty after CleanName falls back to the user name.
            var name = ProjectManagementUsers.CleanName(user.DisplayName) is { Length: > 0 } n ? n : user.UserName;
            // Negative ids are staff from the company list that are not registered yet.
            var registered = user.CommonUserId > 0;
            var box = new CheckBox
            {
                Content = name + "　" + user.UserName + (registered ? (user.IsEnabled ? "　（登録済み）" : "　（停止中）") : "　（社員の一覧から足せます）"),
                IsChecked = registered && user.IsEnabled,
                IsEnabled = !registered,
                Margin = new Thickness(2, 3, 0, 3)
            };
            if (!registered) candidates[user.CommonUserId] = box;
            list.Children.Add(box);
        }
        if (registry.Users.Count == 0) list.Children.Add(new TextBlock { Text = "登録も社員の一覧もまだありません。" });
        // With no candidates the add button starts disabled, since nobody can be added.
        var save = new Button { Content = "選んだ人を足す", MinWidth = 120, IsEnabled = candidates.Count > 0 };
        save.Click += (_, _) => Save();
        Content = ListLayout(this, "プロジェクト管理を使える人です。社員の一覧にいる人を選んで足せます。", list, status, save);
    }

    /// <summary>利用者の窓の形：上に説明、下に［保存］［閉じる］と知らせ、その間に一覧。</summary>
    internal static DockPanel ListLayout(Window window, string headText, UIElement list, TextBlock status, Button save)
    {
        save.SetResourceReference(StyleProperty, "NwsButtonPrimary");
        var close = new Button { Content = "閉じる", MinWidth = 88, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        close.SetResourceReference(StyleProperty, "NwsButton");
        close.Click += (_, _) => window.Close();
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { save, close } };
        var root = new DockPanel { Margin = new Thickness(20) };
        var head = new TextBlock { Text = headText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(head);
        root.Children.Add(footer);
        root.Children.Add(status);
        // The scroll viewer is added last, so as the DockPanel's last child it fills the space
        // left between the heading, the footer and the status line.
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
        return root;
    }

    private void Save()
    {
        var chosen = candidates.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToList();
        if (chosen.Count == 0) { status.Text = "足す人を選んでください。"; return; }
        var added = registry.SaveChosen(chosen);
        status.Text = added > 0 ? $"{added} 人を足しました。" : "足せませんでした（もう登録されているか、台帳に書けません）。";
        // After an add that returns a positive count, every chosen box is locked so it cannot be
        // submitted again; when nothing was added, the boxes stay editable for another try.
        foreach (var id in chosen) candidates[id].IsEnabled = added == 0;
    }
}
