using System.Windows;
using System.Windows.Controls;
using LandeRia.Storage;

namespace LandeRia.Wpf;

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
