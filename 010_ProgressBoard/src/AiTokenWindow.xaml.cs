/*
 * Shows AI token usage and lets admins edit the limits. Reload reads the limit, usage and
 * notification settings for appName, falling back to new objects when the limit or usage load
 * throws. It fills the controls while the loading flag is set, then renders through ShowNow,
 * ShowPerPerson and UpdateSummary, which all read the shared limit, usage and notification fields.
 * Edits reach those fields through Limit_Changed, AddPerson_Click and the per-person remove
 * buttons, each of which mutates limit, calls Save and redraws. Text in either AI box is sent
 * through ScreenAiSender, and the reply is shown in a message box.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using AltaRo;

namespace ProgressBoard;

public partial class AiTokenWindow : System.Windows.Window
{
    private readonly string appName;
    /// <summary>
    /// Stays true while Reload writes into the radios and text boxes, so Limit_Changed returns
    /// early instead of saving a half-filled limit.
    /// </summary>
    private bool loading;

    public AiTokenWindow(string appName)
    {
        this.appName = appName;
        InitializeComponent();
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(NoneRadio, "CTRL-CURRENT-AiTokenWindow-001");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(WeekRadio, "CTRL-CURRENT-AiTokenWindow-002");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(MonthRadio, "CTRL-CURRENT-AiTokenWindow-003");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(AiHelpButton, "AI-SCR-025");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(AiChatBox, "AI-CHAT-SCR-025-INPUT");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(AiChatSendButton, "AI-CHAT-SCR-025-SEND");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(AiWorkspaceBox, "AI-WORKSPACE-SCR-025-INPUT");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(AiWorkspaceOpenButton, "AI-WORKSPACE-SCR-025-OPEN");
        ProgressBoard.Application.Shell.ScreenControlBinder.Bind(this,
            new System.Collections.Generic.Dictionary<string, string> {
                ["足す・変える"] = "CTRL-CURRENT-AiTokenWindow-008",
                ["読み直す"] = "CTRL-CURRENT-AiTokenWindow-009",
                ["閉じる"] = "CTRL-SCR-025-003"
            });
        // Reload runs after InitializeComponent because it writes to the named controls.
        // ImproveButtons receives a lambda, so MainWindow.CurrentPerson is read each time the
        // lambda is invoked rather than captured now.
        Reload();
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "AIトークン", () => MainWindow.CurrentPerson);
    }

    /// <summary>
    /// Opens a modal chat popup owned by this window, centred on it and kept off the taskbar. The
    /// one-row grid lets the chat control stretch to fill the popup. PageBg is bound as a resource
    /// reference rather than copied.
    /// </summary>
    private void AiHelp_Click(object sender, RoutedEventArgs e)
    {
        var chat = new ProgressBoard.Controls.AiChatBox();
        chat.ShowMessage("AI：AIトークン（使用量と上限）について質問できます。");
        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(10) };
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
        chat.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        grid.Children.Add(chat);
        var popup = new System.Windows.Window
        {
            Title = "AI相談｜" + this.Title,
            Width = 460,
            Height = 420,
            MinWidth = 360,
            MinHeight = 320,
            Content = grid,
            Owner = this,
            ShowInTaskbar = false,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };
        popup.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "PageBg");
        popup.ShowDialog();
    }

    private void AiChatSend_Click(object sender, RoutedEventArgs e) { OpenAi(AiChatBox); }
    private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e) { OpenAi(AiWorkspaceBox); }

    /// <summary>
    /// Both send buttons use this method, and empty or whitespace input stops with a prompt.
    /// AiChatSendButton is disabled during the await, and the finally block re-enables it whether
    /// SendAsync returns or throws.
    /// </summary>
    private async void OpenAi(System.Windows.Controls.TextBox input)
    {
        if (string.IsNullOrWhiteSpace(input.Text)) { System.Windows.MessageBox.Show(this, "AIへ送る内容を入力してください。", "AI", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        AiChatSendButton.IsEnabled = false;
        try { var ans = await ScreenAiSender.SendAsync("SCR-025", input.Text); System.Windows.MessageBox.Show(this, ans, "AI", MessageBoxButton.OK, MessageBoxImage.Information); }
        finally { AiChatSendButton.IsEnabled = true; }
    }

    /// <summary>
    /// Reload replaces these objects. The handlers then mutate these same instances and save them.
    /// </summary>
    private AltaRo.IxvoFenLimit limit = new();
    private AltaRo.NwsUsage usage = new();
    private AiUsageNotificationSettings notification = new();
    /// <summary>
    /// Status colours: gray is neutral, red means over the limit or a failed save, amber means a
    /// warning or read-only view, and green means within the limit or saved.
    /// </summary>
    private static readonly System.Windows.Media.Brush Gray = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(105, 114, 126));
    private static readonly System.Windows.Media.Brush Red = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(176, 48, 48));
    private static readonly System.Windows.Media.Brush Amber = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(138, 90, 0));
    private static readonly System.Windows.Media.Brush Green = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 122, 60));

    // ---------- 読み込み ----------

    private void Reload()
    {
        loading = true;
        // A failed load yields a default object instead of an error, so the window still opens.
        // The notification settings catch their own errors inside Load.
        try { limit = AltaRo.IxvoFenLimit.Load(appName); } catch (System.Exception) { limit = new AltaRo.IxvoFenLimit(); }
        try { usage = AltaRo.NwsUsage.Load(appName); } catch (System.Exception) { usage = new AltaRo.NwsUsage(); }
        notification = AiUsageNotificationSettings.Load(appName);

        // For non-admins the three setting cards are disabled, so they can only view.
        // SaveNotification_Click and OpenAdminAudit_Click check the admin flag again themselves.
        var admin = Permission.SignedInIsAdmin;
        LimitCard.IsEnabled = admin;
        PerPersonCard.IsEnabled = admin;
        NotificationCard.IsEnabled = admin;
        AdminOnlyText.Text = admin
            ? "上限を変えられます。選んだその場で保存します。"
            : "上限を変えられるのは管理者だけです。ここでは見るだけになります。";
        AdminOnlyText.Foreground = admin ? Gray : Amber;

        NoneRadio.IsChecked = limit.どう数える == IxvoFenLimit.区切り.数えない;
        WeekRadio.IsChecked = limit.どう数える == IxvoFenLimit.区切り.週ごと;
        MonthRadio.IsChecked = limit.どう数える == IxvoFenLimit.区切り.月ごと;
        TotalBox.Text = limit.全体の上限.ToString();
        PerUserBox.Text = limit.ひとりの上限.ToString();
        NotifyEnabledBox.IsChecked = notification.Enabled;
        var ratio = notification.NormalizedRatio;
        // Buckets the stored ratio into the three combo items: below 0.75 gives 0, below 0.85
        // gives 1, otherwise 2. For example, the default 0.8 selects 1, and SaveNotification_Click
        // maps 0, 1 and 2 back to 0.7, 0.8 and 0.9.
        NotifyRatioBox.SelectedIndex = ratio < 0.75 ? 0 : ratio < 0.85 ? 1 : 2;
        loading = false;

        ShowNow();
        ShowPerPerson();
        UpdateSummary();
    }

    // ---------- いまの使用量と判定 ----------

    private void ShowNow()
    {
        // One timestamp serves the whole pass, so the period start, the record filter and the
        // limit check agree. Token totals add up EffectiveTokens over records from limit.数え始め to
        // now.
        var いま = System.DateTime.Now;
        var 始め = limit.数え始め(いま);
        var 数える期間 = usage.Records.Where(r => 数える(r.At, 始め, いま)).ToList();
        var 回数 = 数える期間.Count;
        var トークン = 数える期間.Sum(r => r.EffectiveTokens);

        // With 数えない the label names the current calendar month, which matches the recount below.
        var ラベル = limit.どう数える switch
        {
            IxvoFenLimit.区切り.週ごと => $"今週（{始め:M月d日} から）",
            IxvoFenLimit.区切り.月ごと => $"今月（{始め:M月} ぶん）",
            _ => $"今月（{new System.DateTime(いま.Year, いま.Month, 1):M月} ぶん）",
        };

        // 「数えない」ときは、画面の表示だけ暦月で数える。
        if (limit.どう数える == IxvoFenLimit.区切り.数えない)
        {
            var 月初 = new System.DateTime(いま.Year, いま.Month, 1);
            // The recount replaces the earlier list, so both the headline and the per-person rows
            // use the calendar-month records.
            数える期間 = usage.Records.Where(r => 数える(r.At, 月初, いま)).ToList();
            回数 = 数える期間.Count;
            トークン = 数える期間.Sum(r => r.EffectiveTokens);
        }

        NowText.Text = $"{ラベル}\u3000{回数} 回\u3000おおよそ {トークン:N0} トークン";
        NowText.Foreground = Gray;

        // Passes an empty string when no user is signed in. The result's 使えます and 気をつける flags
        // choose red, then amber, then green.
        var 判定 = limit.使えますか(usage, VisibilityLogic.SignedInUser ?? "", いま);
        LimitStateText.Text = 判定.中身;
        LimitStateText.Foreground = !判定.使えます ? Red : (判定.気をつける ? Amber : Green);

        ByUserPanel.Children.Clear();
        // Groups by trimmed name, with null becoming empty, and sorts by token total from highest
        // to lowest.
        var 人ごと = 数える期間
            .GroupBy(r => (r.User ?? "").Trim())
            .Select(g => new { 名前 = g.Key, 回数 = g.Count(), T = g.Sum(r => r.EffectiveTokens) })
            .OrderByDescending(x => x.T)
            .ToList();
        if (人ごと.Count == 0)
        {
            ByUserPanel.Children.Add(Text("まだ誰も使っていません。"));
            return;
        }
        foreach (var x in 人ごと)
        {
            var その人の = limit.その人の上限(x.名前);
            var 行 = $"\u3000{(x.名前.Length == 0 ? "（名前なし）" : x.名前)}\u3000{x.回数} 回\u3000{x.T:N0} トークン";
            if (その人の > 0) 行 += $"\u3000／\u3000上限 {その人の:N0}";
            var tb = Text(行);
            // Colour applies only when the person has a positive limit. Usage at or above the
            // limit is red; with notifications on, usage at or above limit × NormalizedRatio is
            // amber. For example, with a limit of 10000 and a ratio of 0.8, 8500 tokens is amber
            // and 10000 is red.
            if (その人の > 0 && x.T >= その人の)
                tb.Foreground = Red;
            else if (notification.Enabled && その人の > 0 && x.T >= その人の * notification.NormalizedRatio)
                tb.Foreground = Amber;
            ByUserPanel.Children.Add(tb);
        }
    }

    private static bool 数える(string at, System.DateTime 始め, System.DateTime いま)
    {
        // Records whose At text fails TryParse are skipped. Both ends of the range are inclusive.
        return System.DateTime.TryParse(at, out var 時刻) && 時刻 >= 始め && 時刻 <= いま;
    }

    // ---------- この人だけの上限 ----------

    private void ShowPerPerson()
    {
        PerPersonPanel.Children.Clear();
        if (limit.人ごとの上限.Count == 0)
        {
            PerPersonPanel.Children.Add(Text("別に決めた人はいません。"));
        }
        else
        {
            // Entries are listed by name, and a stored 0 shows as 上限なし.
            foreach (var kv in limit.人ごとの上限.OrderBy(x => x.Key))
            {
                var p = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
                p.Children.Add(new System.Windows.Controls.TextBlock { Text = "\u3000" + kv.Key + "\u3000" + (kv.Value == 0 ? "上限なし" : $"{kv.Value:N0} トークン"), Width = 320, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                var 消す = new System.Windows.Controls.Button { Content = "やめる", Padding = new System.Windows.Thickness(12, 3, 12, 3) };
                // The key is copied into a local that the click handler captures. The handler
                // removes that entry, saves, and rebuilds this panel and the usage view.
                var これ = kv.Key;
                消す.Click += (_, _) => { limit.人ごとの上限.Remove(これ); Save(); ShowPerPerson(); ShowNow(); };
                p.Children.Add(消す);
                PerPersonPanel.Children.Add(p);
            }
        }

        // 名前の欄には、これまで使った人たちを並べておく。
        var いた = PersonBox.Text;
        // Items become the distinct, sorted, non-empty user names found in usage. The text saved
        // before Clear is written back afterwards, so a name being typed survives the rebuild.
        PersonBox.Items.Clear();
        foreach (var n in usage.Records.Select(r => (r.User ?? "").Trim()).Where(x => x.Length > 0).Distinct().OrderBy(x => x))
            PersonBox.Items.Add(n);
        PersonBox.IsEditable = true;
        PersonBox.Text = いた;
    }

    // ---------- 設定の読み取りと保存 ----------

    private void UpdateSummary()
    {
        SummaryText.Text = "いまの決まり：" + limit.説明;
        SummaryText.Foreground = limit.どう数える == IxvoFenLimit.区切り.数えない ? Gray : Green;
        // The amount fields stay disabled while counting is off.
        AmountGrid.IsEnabled = limit.どう数える != IxvoFenLimit.区切り.数えない;
    }

    private void Limit_Changed(object sender, RoutedEventArgs e)
    {
        // Skips events raised during Reload or before the window has loaded. Every change rereads
        // all three radios and both amounts, so any single edit saves the whole set.
        if (loading || !IsLoaded) return;
        limit.どう数える = WeekRadio.IsChecked == true ? IxvoFenLimit.区切り.週ごと
            : MonthRadio.IsChecked == true ? IxvoFenLimit.区切り.月ごと
            : IxvoFenLimit.区切り.数えない;
        limit.全体の上限 = 数字(TotalBox.Text);
        limit.ひとりの上限 = 数字(PerUserBox.Text);
        Save();
        UpdateSummary();
        ShowNow();
    }

    private void AddPerson_Click(object sender, RoutedEventArgs e)
    {
        var 名前 = PersonBox.Text.Trim();
        if (名前.Length == 0) { System.Windows.MessageBox.Show(this, "名前を選ぶか、入れてください。", "この人だけ別にする", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // A name that already exists is overwritten. An empty or invalid amount stores 0, which
        // the list shows as 上限なし.
        limit.人ごとの上限[名前] = 数字(PersonAmountBox.Text);
        Save();
        PersonAmountBox.Text = "";
        ShowPerPerson();
        ShowNow();
        UpdateSummary();
    }

    private void Save()
    {
        // A failed save is reported in SummaryText instead of being thrown, and callers still
        // redraw afterwards.
        try { limit.Save(appName); }
        catch (System.Exception x) { SummaryText.Text = "保存できませんでした。" + x.Message; SummaryText.Foreground = Red; }
    }

    private void SaveNotification_Click(object sender, RoutedEventArgs e)
    {
        if (!Permission.SignedInIsAdmin) return;
        notification.Enabled = NotifyEnabledBox.IsChecked == true;
        // Index 0 maps to 0.7 and 2 maps to 0.9; any other index, including -1 for no selection,
        // maps to 0.8.
        notification.Ratio = NotifyRatioBox.SelectedIndex switch { 0 => 0.7, 2 => 0.9, _ => 0.8 };
        // On failure it shows the message and returns before the redraw and the success text.
        try { notification.Save(appName); }
        catch (System.Exception x) { SummaryText.Text = "保存できませんでした。" + x.Message; SummaryText.Foreground = Red; return; }
        ShowNow();
        SummaryText.Text = "通知設定を保存しました。";
        SummaryText.Foreground = Green;
    }

    private void OpenAdminAudit_Click(object sender, RoutedEventArgs e)
    {
        if (!Permission.SignedInIsAdmin) return;
        new AdminWindow { Owner = this }.ShowDialog();
    }

    private static int 数字(string value)
    {
        // Trims, removes commas and parses the text. Non-numeric, zero, negative and out-of-range
        // input all become 0; for example " 12,000 " gives 12000 and "-5" gives 0.
        return int.TryParse((value ?? "").Trim().Replace(",", ""), out var n) && n > 0 ? n : 0;
    }

    /// <summary>
    /// Notification settings are stored as indented JSON in a shared per-app file. A missing file,
    /// a null result or any read error gives the defaults: enabled with a ratio of 0.8.
    /// </summary>
    private sealed class AiUsageNotificationSettings
    {
        public bool Enabled { get; set; } = true;
        public double Ratio { get; set; } = 0.8;
        /// <summary>
        /// NaN, infinity, or any value outside [0.5, 1) falls back to 0.8; for example 1.2 gives
        /// 0.8 and 0.5 stays 0.5.
        /// </summary>
        public double NormalizedRatio => double.IsFinite(Ratio) && Ratio >= 0.5 && Ratio < 1 ? Ratio : 0.8;
        static string PathFor(string app) => NwsPaths.SharedFile(app, "AI通知設定.json");
        public static AiUsageNotificationSettings Load(string app)
        {
            try { var p = PathFor(app); return File.Exists(p) ? JsonSerializer.Deserialize<AiUsageNotificationSettings>(File.ReadAllText(p)) ?? new() : new(); }
            catch { return new(); }
        }
        public void Save(string app)
        {
            var p = PathFor(app);
            var text = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            NonDestructiveFile.WriteText(p, text, "AI通知設定更新前");
        }
    }

    private static System.Windows.Controls.TextBlock Text(string value)
    {
        // Builds the default row: gray, wrapping text with a small vertical margin. ShowNow
        // recolours some rows afterwards.
        return new System.Windows.Controls.TextBlock { Text = value, Foreground = Gray, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
    }

    private void Reload_Click(object sender, RoutedEventArgs e) => Reload();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
