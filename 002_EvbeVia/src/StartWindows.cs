/*
 * Provides the startup gate and the administrator's entry window. RunAtStartup asks the update
 * check for the running version and shows a rescue window only when the server reports that
 * version as too old. The rescue window offers an update and an AI rescue contact. The admin top
 * window lists an administrator settings button, one row per app (with a master button where the
 * app provides one) and an optional contract notice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AltaRo;
using AltaRo.Wpf;
using LandeRia;
using LandeRia.Storage;

namespace EvbeVia;

/// <summary>この版が古すぎて使えない時に、起動の前に出す窓（更新と AIレスキューへの入口）。</summary>
public sealed class BrilevioRescueWindow : Window
{
    /// <summary>開いてよければ true。サーバーが「もう使えない版」と言った時だけ、この窓を出して false。</summary>
    public static bool RunAtStartup()
    {
        var local = BrilevioVersion.Current;
        // The check runs on the thread pool so that waiting here cannot stall on its
        // continuations.
        var asked = Task.Run(() => DesktopUpdate.CheckAsync(local));
        // 届かない時は止めない（古すぎると分かった時だけ止める）。
        if (!asked.Wait(TimeSpan.FromSeconds(5)) || asked.Result is not { TooOld: true } check) return true;
        // The log records the local version and the server's minimum version.
        AppLog.Write("起動：版が古すぎる（" + local + " ＜ " + check.Minimum + "）＝開かない");
        // Modal, so startup waits here until the user closes this window.
        new BrilevioRescueWindow(check).ShowDialog();
        return false;
    }

    /// <summary>
    /// Private, so the window is only created by RunAtStartup after a too-old result.
    /// </summary>
    BrilevioRescueWindow(UpdateCheck check)
    {
        Title = "IXVOFEN の更新";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new StackPanel { Margin = new Thickness(20), MaxWidth = 480 };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 15,
            Text = "この版（" + check.Local + "）は、もう使えません。新しい版（" + (check.Latest ?? check.Minimum) + "）に更新してください。"
        });
        var update = new Button { Content = "更新する", IsDefault = true, Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        // Disabled while the update runs and re-enabled after, so a failed or finished update can
        // be started again.
        update.Click += async (_, _) => { update.IsEnabled = false; await DesktopUpdate.RunAsync(check.Local); update.IsEnabled = true; };
        var rescue = new Button { Content = "AIレスキューに聞く", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        rescue.Click += (_, _) => RescueEntry.OpenAsync(this);
        panel.Children.Add(update);
        panel.Children.Add(rescue);
        Content = panel;
    }
}

/// <summary>管理者の入口：起動できるアプリと、契約のお知らせ。</summary>
public sealed class BrilevioAdminTopWindow : Window
{
    /// <summary>
    /// Hidden until ContractNotice sets text, so the window has no empty gap when there is no
    /// notice.
    /// </summary>
    readonly TextBlock 契約 = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };

    public BrilevioAdminTopWindow(AuthDatabase database, string authFolder, StoredUser user, IReadOnlyList<AdminAppEntry> apps)
    {
        Title = "IXVOFEN 管理";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = user.DisplayName + " さん（管理者）", FontSize = 18 });
        panel.Children.Add(new TextBlock { Text = "保存先：" + authFolder, FontSize = 12, Opacity = 0.7, Margin = new Thickness(0, 2, 0, 12) });
        panel.Children.Add(契約);
        // 管理者の設定（保存先・バックアップ・認証設定など）。認証設定は共通ログインの名簿に残す。
        var settings = new Button { Content = "管理者の設定", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(12, 4, 12, 4) };
        settings.Click += (_, _) =>
        {
            // The policy gateway is told whether the signed-in user has the Admin role.
            var admin = new BrilevioAdminWindow(SettingsAppName, new LoginPolicyGateway(database, user.Role == UserRole.Admin)) { Owner = this };
            // ［操作の記録を見る］は玄関の記録、AI の［送る］は玄関の AI（AIレスキュー）へ。AI の作業場所は玄関には無い。
            admin.OpenAuditRequested += (_, _) => AppLog.Open();
            // Text sent from the admin window's AI chat opens the AI rescue with that text, owned
            // by the admin window.
            admin.AiChatSendRequested += (_, text) => RescueEntry.OpenAsync(admin, text);
            admin.ShowDialog();
        };
        panel.Children.Add(settings);
        foreach (var app in apps)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            // The master button is added and docked right before the open button, so the open
            // button, as the last child, fills the rest of the row.
            if (app.OpenMaster is { } master)
            {
                var m = new Button { Content = "マスター", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 4, 8, 4) };
                m.Click += (_, _) => master();
                DockPanel.SetDock(m, Dock.Right);
                row.Children.Add(m);
            }
            // The menu code and label are separated by a full-width space.
            var open = new Button { Content = app.MenuCode + "　" + app.Label, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 6, 12, 6) };
            open.Click += (_, _) => app.Open();
            row.Children.Add(open);
            panel.Children.Add(row);
        }
        // An empty list shows a message instead of a blank area.
        if (apps.Count == 0) panel.Children.Add(new TextBlock { Text = "使えるアプリがありません。" });
        Content = panel;
    }

    /// <summary>玄関の設定の置き場の名（A01_共通ログイン）。</summary>
    public const string SettingsAppName = "共通ログイン";

    /// <summary>玄関として開いた時（閉じると玄関が終わる）。</summary>
    public bool AsEntry { get; set; }

    public string? ContractNotice
    {
        // Returns null while the notice is hidden, even if older text is still held.
        get => 契約.Visibility == Visibility.Visible ? 契約.Text : null;
        set
        {
            契約.Text = value ?? "";
            // Null or empty text hides the notice. Any other text shows it, colored by the level
            // that AdminNotices reads from the text.
            契約.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            if (!string.IsNullOrEmpty(value))
                契約.Foreground = AdminNotices.ContractLevel(value) switch
                {
                    NoticeLevel.Danger => Brushes.DarkRed,
                    NoticeLevel.Caution => Brushes.DarkGoldenrod,
                    _ => SystemColors.ControlTextBrush
                };
        }
    }
}
