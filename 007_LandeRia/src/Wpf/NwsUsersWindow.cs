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

/// <summary>Adds an account (login name, name, role, password) or changes one (name, role, new password).</summary>
public sealed class NwsUserEditWindow : Window
{
    private readonly AuthDatabase db;
    private readonly StoredUser? user;
    private readonly TextBox userName = new() { Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBox displayName = new() { Margin = new Thickness(0, 4, 0, 8) };
    private readonly ComboBox role = new() { Margin = new Thickness(0, 4, 0, 8) };
    private readonly PasswordBox password = new() { Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };

    public NwsUserEditWindow(AuthDatabase db, StoredUser? user)
    {
        this.db = db;
        this.user = user;
        Title = user is null ? "利用者の追加" : "利用者の変更";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        userName.Text = user?.UserName ?? "";
        userName.IsEnabled = user is null;
        displayName.Text = user?.DisplayName ?? "";
        role.Items.Add(new ComboBoxItem { Content = "一般", Tag = UserRole.User });
        role.Items.Add(new ComboBoxItem { Content = "管理者", Tag = UserRole.Admin });
        role.SelectedIndex = user?.Role == UserRole.Admin ? 1 : 0;
        var save = new Button { Content = "保存", IsDefault = true, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 8, 8, 8) };
        save.Click += (_, _) => Save();
        var cancel = new Button { Content = "やめる", IsCancel = true, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 8, 0, 8) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        var panel = new StackPanel { Margin = new Thickness(16) };
        foreach (var (label, field) in new (string, UIElement)[]
                 { ("ログイン名（メールアドレス）", userName), ("名前", displayName), ("役割", role),
                   (user is null ? "パスワード" : "新しいパスワード（変えない時は空のまま）", password) })
        {
            panel.Children.Add(new TextBlock { Text = label });
            panel.Children.Add(field);
        }
        panel.Children.Add(new TextBlock { Text = PasswordRule.案内(SelectedRole), TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
        panel.Children.Add(buttons);
        panel.Children.Add(message);
        Content = panel;
    }

    private UserRole SelectedRole => (role.SelectedItem as ComboBoxItem)?.Tag is UserRole r ? r : UserRole.User;

    private void Save()
    {
        var name = userName.Text.Trim();
        var problems = new List<string>();
        if (user is null && UserIdentityRule.RegistrationEmailProblem(userName.Text) is { } mailProblem) problems.Add(mailProblem);
        if (user is null || password.Password.Length > 0) problems.AddRange(PasswordRule.調べる(password.Password, name, SelectedRole));
        if (problems.Count > 0)
        {
            message.Text = string.Join("\n", problems);
            return;
        }
        var users = new UserRepository(db);
        try
        {
            if (user is null)
            {
                users.Create(name, displayName.Text.Trim(), SelectedRole, password.Password, DateTime.UtcNow);
            }
            else
            {
                user.DisplayName = displayName.Text.Trim();
                user.Role = SelectedRole;
                users.Update(user);
                if (password.Password.Length > 0) users.ChangePassword(user.Id, password.Password);
            }
        }
        catch (InvalidOperationException e)
        {
            message.Text = e.Message;
            return;
        }
        DialogResult = true;
    }
}
