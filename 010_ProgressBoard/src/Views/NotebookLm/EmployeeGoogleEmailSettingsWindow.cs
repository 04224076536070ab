/*
 * Lets a person record the Google email address tied to their user id in a registry kept beside
 * the app's data file. The constructor fills the person list with every active person for an
 * admin, or only the signed-in user otherwise. Selecting an entry loads that person's saved email
 * through LoadSelectedEmail. Save re-checks the session, whether the target is active and whether
 * the user is an admin at click time, then lets the registry's TrySet decide, and writes back
 * using the version read when the registry was loaded.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Application.NotebookLm;

namespace ProgressBoard.Views.NotebookLm;

/// <summary>社員本人が自分のNotebookLM用Googleメールを保存する。パスワードは扱わない。</summary>
public sealed class EmployeeGoogleEmailSettingsWindow : Window
{
    private readonly ComboBox personBox = new() { MinWidth = 300, Margin = new Thickness(0, 4, 0, 14) };
    private readonly TextBox emailBox = new() { Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) };
    /// <summary>
    /// Signed-in user id as of opening; Guid.Empty means no central session was found, and it keeps
    /// saving disabled.
    /// </summary>
    private readonly Guid actorUserId;
    /// <summary>
    /// Directory of the data path; falls back to the current directory when GetDirectoryName yields
    /// null.
    /// </summary>
    private readonly string folder;

    public EmployeeGoogleEmailSettingsWindow()
    {
        Title = "社員設定｜NotebookLMのGoogleメール";
        Width = 510; MinWidth = 460; Height = 310; MinHeight = 290;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        actorUserId = App.BrokerLogin?.CentralSession?.UserId ?? Guid.Empty;
        folder = Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock { Text = "NotebookLM用のGoogleメール", FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = "Googleアカウントは社員ご本人が作成してください。ここにはメール住所だけを登録します。パスワードやログイン情報は保存しません。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
        root.Children.Add(new TextBlock { Text = "社員" });
        AutomationProperties.SetAutomationId(personBox, "PM-NLM-EMPLOYEE-PERSON"); root.Children.Add(personBox);
        root.Children.Add(new TextBlock { Text = "Googleメール" });
        AutomationProperties.SetAutomationId(emailBox, "PM-NLM-EMPLOYEE-EMAIL"); root.Children.Add(emailBox);
        root.Children.Add(status);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var save = new Button { Content = "保存", MinWidth = 100, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetAutomationId(save, "PM-NLM-EMPLOYEE-SAVE");
        save.Click += (_, _) => Save();
        actions.Children.Add(save);
        var close = new Button { Content = "閉じる", MinWidth = 100, Padding = new Thickness(10, 5, 10, 5) };
        close.Click += (_, _) => Close();
        actions.Children.Add(close);
        root.Children.Add(actions);
        Content = root;

        var people = CompanyPeople.Load().Active.ToList();
        var isAdmin = Permission.IsAdminNow();
        // Admins may pick any active person; others see at most their own entry, so the box is
        // empty when the signed-in user is not active.
        foreach (var person in isAdmin ? people : people.Where(x => x.UserId == actorUserId))
            personBox.Items.Add(new ComboBoxItem { Content = person.Name, Tag = person.UserId });
        // Wired before the initial selection is set, so assigning SelectedItem below already
        // triggers LoadSelectedEmail and fills the email box.
        personBox.SelectionChanged += (_, _) => LoadSelectedEmail();
        var first = personBox.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Tag is Guid id && id == actorUserId);
        personBox.SelectedItem = first ?? personBox.Items.OfType<ComboBoxItem>().FirstOrDefault();
        personBox.IsEnabled = isAdmin;
        // first is null whenever the signed-in user is not an active person, so even an admin, who
        // could select others, cannot save in that case.
        if (actorUserId == Guid.Empty || first is null)
        {
            save.IsEnabled = false;
            status.Text = "共通ログインの社員本人を確認できません。この画面では登録できません。";
        }
    }

    private void LoadSelectedEmail()
    {
        if (personBox.SelectedItem is not ComboBoxItem { Tag: Guid id }) return;
        try
        {
            // A person with no registry entry gets an empty box; on a read failure the box keeps
            // whatever was typed.
            emailBox.Text = EmployeeGoogleEmailRegistry.Load(folder).Entries.FirstOrDefault(x => x.UserId == id)?.Email ?? "";
            status.Text = "";
        }
        catch (Exception) { status.Text = "社員設定を読み取れません。入力は残したまま、保存を控えてください。"; }
    }

    private void Save()
    {
        if (personBox.SelectedItem is not ComboBoxItem { Tag: Guid target }) return;
        // InvalidOperationException messages reach the status line as they are; any other
        // exception gets a generic notice, and the typed email stays in the box either way.
        try
        {
            // The session is read again instead of trusting actorUserId: if the signed-in user
            // changed since the window opened, or is no longer active, actorIsActive is false and
            // TrySet receives that flag.
            var currentActor = App.BrokerLogin?.CentralSession?.UserId ?? Guid.Empty;
            var actorIsActive = currentActor == actorUserId && currentActor != Guid.Empty
                && CompanyPeople.Load().Active.Any(x => x.UserId == currentActor);
            if (!CompanyPeople.Load().Active.Any(x => x.UserId == target))
            {
                status.Text = "この社員は現在利用できません。保存していません。";
                return;
            }
            var registry = EmployeeGoogleEmailRegistry.Load(folder);
            // Taken straight after Load and handed to Save together with the folder.
            var version = registry.Version;
            // When TrySet refuses, its message is shown and nothing is written.
            if (!registry.TrySet(target, currentActor, actorIsActive, Permission.IsAdminNow(), emailBox.Text, out var message))
            {
                status.Text = message;
                return;
            }
            registry.Save(folder, version);
            status.Text = "Googleメールを保存しました。NotebookLM側の共有とログインはブラウザーで確認してください。";
        }
        catch (InvalidOperationException ex) { status.Text = ex.Message; }
        catch (Exception) { status.Text = "保存できませんでした。入力は残しています。保存先を確認してください。"; }
    }
}
