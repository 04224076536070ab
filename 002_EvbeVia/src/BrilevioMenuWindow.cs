using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvbeVia;

/// <summary>社員のアプリのメニュー（玄関の主窓）。帯・お知らせ・アプリのボタン・本人のボタンを縦に並べます。</summary>
public sealed class BrilevioMenuWindow : Window
{
    readonly StackPanel 帯 = new();
    readonly TextBlock お知らせ = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
    readonly TextBlock 契約 = new() { FontSize = 12, Opacity = 0.8, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
    readonly StackPanel アプリ = new();
    readonly WrapPanel 本人 = new() { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
    readonly TextBlock 使った分 = new() { FontSize = 12, Opacity = 0.8, Margin = new Thickness(0, 8, 0, 0) };
    Border? 管理の更新;

    public event Action? PasswordRequested;
    public event Action? AiPromptRequested;
    public event Action? AiRequestRequested;
    public event Action? ShareLoginRequested;

    public BrilevioMenuWindow(string displayName)
    {
        Title = "IXVOFEN メニュー";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock { Text = displayName + " さん", FontSize = 18, Margin = new Thickness(0, 0, 0, 12) });
        root.Children.Add(帯);
        root.Children.Add(お知らせ);
        root.Children.Add(契約);
        root.Children.Add(アプリ);
        root.Children.Add(本人);
        root.Children.Add(使った分);
        本人.Children.Add(小さいボタン("パスワードを変える", () => PasswordRequested?.Invoke()));
        本人.Children.Add(小さいボタン("AI への頼み方", () => AiPromptRequested?.Invoke()));
        本人.Children.Add(小さいボタン("AI へのお願い", () => AiRequestRequested?.Invoke()));
        本人.Children.Add(小さいボタン("共有フォルダーに入り直す", () => ShareLoginRequested?.Invoke()));
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    static Button 小さいボタン(string text, Action click)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2, 8, 2) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>アプリのボタンを足し、そのボタンを返します。</summary>
    public Button AddApp(string label, string description, Action open)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = label, FontSize = 16 });
        if (description.Length > 0) content.Children.Add(new TextBlock { Text = description, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        var button = new Button { Content = content, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 4, 0, 4) };
        button.Click += (_, _) => open();
        アプリ.Children.Add(button);
        return button;
    }

    /// <summary>お知らせの一行。あとから出したものが前のものに代わります。</summary>
    public void SetNote(string text, NoticeLevel level = NoticeLevel.Info)
    {
        お知らせ.Text = text;
        お知らせ.Foreground = level switch
        {
            NoticeLevel.Danger => Brushes.DarkRed,
            NoticeLevel.Caution => Brushes.DarkGoldenrod,
            _ => SystemColors.ControlTextBrush
        };
        お知らせ.Visibility = Visibility.Visible;
    }

    Border 帯を足す(string text, Brush back, params Button[] buttons)
    {
        var panel = new DockPanel();
        foreach (var b in buttons) { DockPanel.SetDock(b, Dock.Right); b.Margin = new Thickness(6, 0, 0, 0); panel.Children.Add(b); }
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var border = new Border { Background = back, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 8), Child = panel };
        帯.Children.Add(border);
        return border;
    }

    /// <summary>作業中の知らせを出し、アプリのボタンを止めます。返した処理で元に戻します。</summary>
    public Action ShowWorking(string text)
    {
        var band = 帯を足す(text, Brushes.LightYellow);
        アプリ.IsEnabled = false;
        return () => { 帯.Children.Remove(band); アプリ.IsEnabled = true; };
    }

    public void ShowUpdate(string text, bool caution, Func<Task> run)
    {
        var button = 小さいボタン("更新する", () => { });
        button.Click += async (_, _) => { button.IsEnabled = false; await run(); button.IsEnabled = true; };
        帯を足す(text, caution ? Brushes.Moccasin : Brushes.AliceBlue, button);
    }

    public void ShowManual(Action open) => 帯を足す("更新の手順書があります。", Brushes.AliceBlue, 小さいボタン("手順書を開く", open));

    public void ShowRestartBanner(string text) => 帯を足す(text, Brushes.Honeydew);

    public void ShowContract(string line)
    {
        契約.Text = line;
        契約.Visibility = line.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ShowProjectManagementUpdate(Action open)
    {
        HideProjectManagementUpdate();
        管理の更新 = 帯を足す("プロジェクト管理に新しい版があります。", Brushes.AliceBlue, 小さいボタン("新しい版で開く", open));
    }

    public void HideProjectManagementUpdate()
    {
        if (管理の更新 is not null) 帯.Children.Remove(管理の更新);
        管理の更新 = null;
    }

    public void ShowShareUnreachable() =>
        帯を足す("会社の共有フォルダーにつながりません。", Brushes.MistyRose,
            小さいボタン("入り直す", () => ShareLoginRequested?.Invoke()));

    public void SetUsage(string text) => 使った分.Text = text;

    public bool ShowPersonalButtons
    {
        get => 本人.Visibility == Visibility.Visible;
        set => 本人.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }
}
