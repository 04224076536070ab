using System.Windows;
using System.Windows.Controls;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>The accounts in landeria.db: add, change, stop and restart. Only an administrator may change them.</summary>
public sealed class NwsUsersWindow : Window
{
    private readonly AuthDatabase db;
    private readonly int actorId;
    private readonly ListBox list = new() { Height = 320 };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public NwsUsersWindow(string authFolder, UserRole actorRole, int actorId)
    {
        db = new AuthDatabase(authFolder);
        db.Initialize();
        this.actorId = actorId;
        Title = "利用者の管理";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var admin = actorRole == UserRole.Admin;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var (text, action) in new (string, Action)[] { ("追加", Add), ("変更", Edit), ("止める・戻す", Toggle) })
        {
            var button = new Button { Content = text, IsEnabled = admin, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(8, 4, 8, 4) };
            button.Click += (_, _) => action();
            buttons.Children.Add(button);
        }
        var close = new Button { Content = "閉じる", IsCancel = true, Padding = new Thickness(8, 4, 8, 4) };
        close.Click += (_, _) => Close();
        buttons.Children.Add(close);
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(list);
        panel.Children.Add(buttons);
        panel.Children.Add(message);
        Content = panel;
        Reload();
    }

    private StoredUser? Selected => (list.SelectedItem as ListBoxItem)?.Tag as StoredUser;

    private void Reload()
    {
        list.Items.Clear();
        foreach (var user in new UserRepository(db).GetAll())
            list.Items.Add(new ListBoxItem
            {
                Tag = user,
                Content = $"{user.DisplayName}（{user.UserName}）　{(user.Role == UserRole.Admin ? "管理者" : "一般")}{(user.IsEnabled ? "" : "　停止中")}",
            });
    }

    private void Add()
    {
        if (new NwsUserEditWindow(db, null) { Owner = this }.ShowDialog() == true) Reload();
    }

    private void Edit()
    {
        if (Selected is { } user && new NwsUserEditWindow(db, user) { Owner = this }.ShowDialog() == true) Reload();
    }

    private void Toggle()
    {
        if (Selected is not { } user) return;
        if (user.Id == actorId)
        {
            message.Text = "自分のアカウントは止められません。";
            return;
        }
        new UserRepository(db).SetEnabled(user.Id, !user.IsEnabled, DateTime.UtcNow);
        Reload();
    }
}
