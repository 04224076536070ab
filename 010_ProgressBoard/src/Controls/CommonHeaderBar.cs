/*
 * Puts a shared header band at the top of selected windows. A class-level Loaded handler,
 * registered once, wraps the content of each listed window in a DockPanel with this control docked
 * on top. The left side shows a home link, company, code and user; the right side holds navigation
 * buttons, a usage badge, a Help button and a spacer for an overlay. FitBand moves buttons that do
 * not fit into an overflow menu. Clicks go through Open, which checks Ending, then the
 * per-instance Handle hook, then either handles the target itself or passes it to the static
 * Navigator.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ProgressBoard.Controls;

public sealed class CommonHeaderBar : UserControl
{
    /// <summary>
    /// Shared by every instance, so the class handler is registered only once per process however
    /// often InitializeForScreens is called.
    /// </summary>
    private static bool headerRuleStarted;
    /// <summary>
    /// Allows one deferred retry of the overlay search per instance. It is never reset, so later
    /// Loaded events do not retry again.
    /// </summary>
    private bool retriedOverlay;
    /// <summary>
    /// Defaults to an empty string. Open turns a blank value into "UNREGISTERED" before calling
    /// ScreenHelp.
    /// </summary>
    public static readonly DependencyProperty ScreenIdProperty = DependencyProperty.Register(
        nameof(ScreenId),
        typeof(string),
        typeof(CommonHeaderBar),
        new PropertyMetadata(""));
    public string ScreenId
    {
        get => (string)GetValue(ScreenIdProperty);
        set => SetValue(ScreenIdProperty, value);
    }
    /// <summary>
    /// The change callback copies the new value onto HelpButton's automation id. The default
    /// matches the id NavButton already sets, and the callback runs only when the value actually
    /// changes.
    /// </summary>
    public static readonly DependencyProperty HelpAutomationIdProperty = DependencyProperty.Register(
        nameof(HelpAutomationId),
        typeof(string),
        typeof(CommonHeaderBar),
        new PropertyMetadata("HDR-HELP", (d, e) => AutomationProperties.SetAutomationId(((CommonHeaderBar)d).HelpButton, (string)e.NewValue)));

    public string HelpAutomationId
    {
        get => (string)GetValue(HelpAutomationIdProperty);
        set => SetValue(HelpAutomationIdProperty, value);
    }

    /// <summary>
    /// Keys are compared against window.GetType().Name using ordinal, case-sensitive comparison.
    /// The namespace is ignored, so any window class with a listed short name gets the band. The
    /// values become ScreenId.
    /// </summary>
    private static readonly Dictionary<string, string> HeaderScreens = new(StringComparer.Ordinal)
    {
        ["MasterWindow"] = "SCR-023",
        ["AdminWindow"] = "SCR-022",
        ["PartnerWindow"] = "SCR-024",
        ["AiTokenWindow"] = "SCR-025",
        ["AiUserPolicyWindow"] = "SCR-026",
        ["ProjectDocumentsWorkspaceWindow"] = "SCR-011",
        ["ProjectScheduleWorkspaceWindow"] = "SCR-012",
        ["PersonalInboxWindow"] = "SCR-014",
        ["PileUpWindow"] = "SCR-020",
        ["ProjectManagementUsersWindow"] = "SCR-015",
        ["MyDailyReportsWindow"] = "SCR-050",
        ["AccountingExpenseWindow"] = "SCR-052",
        ["EmployeeDailyReportWindow"] = "SCR-066",
        ["AiNotesReviewWindow"] = "SCR-063",
        ["AiTokenMonthWindow"] = "SCR-064",
        ["AdminAiWishWindow"] = "SCR-065"
    };

    /// <summary>開いた窓へヘッダー帯を一律に差し込む。個別画面は単に通常窓として実装する。</summary>
    public static void InitializeForScreens()
    {
        if (headerRuleStarted)
        {
            return;
        }
        headerRuleStarted = true;
        // A class handler on Window runs for every Window instance that raises Loaded, including
        // windows created after this call.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is Window window)
            {
                AddHeaderIfNeeded(window);
            }
        }));
    }
    public static void AddHeaderIfNeeded(Window window)
    {
        // Exits in three cases: the window type is not listed, Content is not a UIElement (for
        // example null or a plain string), or a band is already present in the tree.
        if (!HeaderScreens.TryGetValue(window.GetType().Name, out var screenId) ||
            window.Content is not UIElement content || HasHeader(content))
        {
            return;
        }
        // 既存の Border/Grid/NavigationWindow/Frame には触れず、最上位の中身だけを DockPanel へ移す。
        window.Content = null;
        var root = new DockPanel();
        // The header is added first and docked top. The original content goes last, so it fills
        // the remaining space under DockPanel's default LastChildFill.
        var header = new CommonHeaderBar { ScreenId = screenId };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(content);
        window.Content = root;
    }

    /// <summary>
    /// Searches depth-first through visual children. It then falls back to the Content of a
    /// ContentControl with no visual children yet, and finally to the direct Children of a Panel,
    /// so a band is found even before the tree has been laid out.
    /// </summary>
    private static bool HasHeader(DependencyObject node)
    {
        if (node is CommonHeaderBar)
        {
            return true;
        }
        for (int index = 0, count = VisualTreeHelper.GetChildrenCount(node); index < count; index++)
        {
            if (HasHeader(VisualTreeHelper.GetChild(node, index)))
            {
                return true;
            }
        }
        // A ContentControl whose template has not been applied reports zero visual children, so
        // its Content is searched directly instead.
        if (node is ContentControl { Content: DependencyObject child } && VisualTreeHelper.GetChildrenCount(node) == 0 &&
            HasHeader(child))
        {
            return true;
        }
        // レイアウトツリーへ入る前でも Children を調べる。
        if (node is not Panel panel)
        {
            return false;
        }
        // Only direct children are checked here, not their descendants.
        foreach (var item in panel.Children)
        {
            if (item is CommonHeaderBar)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shared by all bands. While it is null, targets not handled elsewhere only show a message
    /// box.
    /// </summary>
    public static ICommonHeaderNavigator? Navigator { get; set; }
    /// <summary>
    /// A per-band hook called before the built-in handling. Returning true consumes the target;
    /// false or no hook falls through to the switch in Open.
    /// </summary>
    public Func<CommonHeaderTarget, bool>? Handle { get; set; }
    public Button MemberScheduleButton { get; }
    public Button MonthlyScheduleButton { get; }
    public Button EmployeeDailyReportButton { get; }
    public Button DailyReportListButton { get; }
    public Button SecretaryButton { get; }
    public Button HelpButton { get; }
    public Button MasterButton { get; }
    public Button AdminButton { get; }
    public Button AiNotesReviewButton { get; }
    private readonly TextBlock codeText = new() { Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0) };
    private readonly TextBlock companyText = new() { Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0) };
    private readonly TextBlock userText = new() { Foreground = Brushes.White, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 14, 0) };
    /// <summary>
    /// Starts at zero width. ReserveSpaceForCommonOverlay widens it to match an overlay panel so
    /// the Help button is not covered.
    /// </summary>
    private readonly Border overlayReserve = new() { Width = 0 };
    private readonly TextBlock tokenText = new() { FontSize = 12, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border tokenBadge = new() { CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel navGroup = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Kept in a field so FitBand can measure the left side's natural width.
    /// </summary>
    private StackPanel infoPanel = new();
    private Grid rows = new();
    /// <summary>
    /// Nav items currently removed from the band, kept in their original left-to-right order.
    /// </summary>
    private readonly List<FrameworkElement> overflowed = [];
    private readonly Button overflowButton;
    /// <summary>
    /// Snapshot of the original nav order. FitBand rebuilds the band from it on every pass.
    /// </summary>
    private readonly FrameworkElement[] navItems;
    /// <summary>
    /// Re-entry guard for FitBand while it moves children around.
    /// </summary>
    private bool fitting;
    public CommonHeaderBar()
    {
        MemberScheduleButton = NavButton("メンバー工程", "HDR-CALENDAR", "ProgressHeaderNavPlain", "メンバーの1週間の予定を、社員ごとに並べて見ます",
            CommonHeaderTarget.MemberSchedule);
        MonthlyScheduleButton = NavButton("スケジュール", "HDR-MONTH", "ProgressHeaderNavPlain", "月間カレンダーで予定を見ます", CommonHeaderTarget.MonthlySchedule);
        EmployeeDailyReportButton = NavButton("社員日報", "HDR-EMPLOYEE-DAILY", "ProgressHeaderNavPlain",
            "社員全員の日報を見ます（権限のある人だけ）", CommonHeaderTarget.EmployeeDailyReport);
        DailyReportListButton = NavButton("日報一覧", "HDR-DAILY-LIST", "ProgressHeaderNavPlain", "自分の日報の一覧を開きます", CommonHeaderTarget.DailyReportList);
        SecretaryButton = NavButton("秘書", "HDR-SECRETARY", "ProgressHeaderNavPlain", "自分だけの日々の業務（今日・明日・日々・工程）を登録します", CommonHeaderTarget.Secretary);
        HelpButton = NavButton("利用方法", "HDR-HELP", "ProgressHeaderHelp", "この画面の利用方法を開きます", CommonHeaderTarget.Help);
        HelpButton.Margin = new Thickness(8, 0, 8, 0);
        MasterButton = NavButton("マスター", "HDR-MASTER", "ProgressHeaderNavPlain", "属性・取引先などの決めごと。直せるのは管理者だけです", CommonHeaderTarget.Master);
        AdminButton = NavButton("管理", "HDR-ADMIN", "ProgressHeaderNavPlain", "緊急とプッシュの記録を確認します（管理者だけ）", CommonHeaderTarget.Admin);
        AiNotesReviewButton = NavButton("AIの覚えたこと", "HDR-AI-NOTES-REVIEW", "ProgressHeaderNavPlain", "チャットで残ったスキル・反省点を確認します（管理者だけ）", CommonHeaderTarget.AiNotesReview);
        // These three start collapsed. ShowIdentity shows them depending on permission checks.
        EmployeeDailyReportButton.Visibility = Visibility.Collapsed;
        AdminButton.Visibility = Visibility.Collapsed;
        AiNotesReviewButton.Visibility = Visibility.Collapsed;
        // 左は会社・利用者だけ（操作ボタンは右へ揃えて差を作る）
        var info = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var appIdentity = new TextBlock
        {
            Text = "NWS AI プロジェクト管理",
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center
        };
        appIdentity.Text = "IXVOFEN プロジェクト管理";
        // ロゴ画像が読めないなら文字だけへ 戻す
        UIElement brand = appIdentity;
        // If creating the image or bitmap throws, the exception is swallowed and brand stays the
        // plain text block.
        try
        {
            var logo = new Image
            {
                Height = 28,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Source = new BitmapImage(new Uri(
                    "pack://application:,,,/ProgressBoard;component/Assets/ixvofen-logo-band@2x.png"))
            };
            AutomationProperties.SetName(logo, "IXVOFEN");
            appIdentity.Text = "プロジェクト管理";
            brand = new StackPanel { Orientation = Orientation.Horizontal, Children = { logo, appIdentity } };
        }
        catch (System.Exception)
        {
        }
        // 押すと、開いたままの窓を閉じて、メイン画面まで一気に たどり着けるように戻る。
        var home = new Border
        {
            Child = brand,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 10, 0),
            CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = "押すと、メイン画面まで戻ります（上に開いている画面は閉じます）"
        };
        // A translucent white tint shows that the home area is clickable. It is cleared when the
        // mouse leaves.
        home.MouseEnter += (_, _) => home.Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
        home.MouseLeave += (_, _) => home.Background = Brushes.Transparent;
        home.MouseLeftButtonUp += (_, _) => GoHome();
        AutomationProperties.SetAutomationId(home, "HDR-HOME");
        AutomationProperties.SetName(home, "ホーム");
        info.Children.Add(home);
        info.Children.Add(companyText);
        info.Children.Add(codeText);
        AutomationProperties.SetAutomationId(codeText, "HDR-COMPANY-CODE");
        info.Children.Add(userText);
        tokenBadge.Child = tokenText;
        // Resource references rather than fixed brushes, so the badge follows the current theme
        // resources.
        tokenBadge.SetResourceReference(Border.BackgroundProperty, "WarnBg");
        tokenText.SetResourceReference(TextBlock.ForegroundProperty, "WarnInk");
        tokenBadge.ToolTip = "今日このPCのプロジェクト管理で使ったAIの、おおよその量です。押すと1か月分の日ごとの使用量と、先月・今月の累計を見られます";
        tokenBadge.Cursor = Cursors.Hand;
        tokenBadge.MouseLeftButtonUp += (_, _) => OpenTokenMonth();
        AutomationProperties.SetAutomationId(tokenBadge, "HDR-TOKENS");
        // This order is both the display order and the overflow order. FitBand removes visible
        // items from the right end first, so the admin-only buttons and the badge overflow before
        // the schedule buttons.
        foreach (FrameworkElement item in new FrameworkElement[] {
            MemberScheduleButton, MonthlyScheduleButton, EmployeeDailyReportButton, DailyReportListButton,
            SecretaryButton, MasterButton,
            tokenBadge, AdminButton, AiNotesReviewButton })
        {
            navGroup.Children.Add(item);
        }
        // Taken before the overflow button is added, so that button is not part of navItems and
        // always stays last in navGroup.
        navItems = navGroup.Children.OfType<FrameworkElement>().ToArray();
        AutomationProperties.SetAutomationId(navGroup, "HDR-NAV-GROUP");
        // 長い名前やアクセント、表示の拡大でも省略して表示し、フルは ToolTip で確認可能
        foreach (TextBlock label in new[] { companyText, codeText, userText })
        {
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Text") { Source = label });
        }
        companyText.MaxWidth = 140;
        userText.MaxWidth = 100;
        // Overrides the size of 13 set in the field initializer.
        userText.FontSize = 12;
        userText.Cursor = Cursors.Hand;
        userText.TextDecorations = TextDecorations.Underline;
        AutomationProperties.SetAutomationId(userText, "HDR-EMPLOYEE-SETTINGS");
        AutomationProperties.SetName(userText, "社員設定（Googleメール）");
        // Opens the employee settings dialog modally, owned by this window or by the main window
        // when the band is not inside a window.
        userText.MouseLeftButtonUp += (_, _) =>
        {
            if (Ending())
            {
                return;
            }
            var owner = Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;
            new ProgressBoard.Views.NotebookLm.EmployeeGoogleEmailSettingsWindow
            {
                Owner = owner
            }.ShowDialog();
        };
        // 幅に入らない操作は「…」の"その他"へ出す。
        var overflow = new Button
        {
            Content = "…",
            ToolTip = "その他の操作",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 6, 2),
            Visibility = Visibility.Collapsed
        };
        // Stays collapsed until FitBand finds that the nav items do not fit.
        overflowButton = overflow;
        overflowButton.SetResourceReference(StyleProperty, "ProgressHeaderNavPlain");
        AutomationProperties.SetAutomationId(overflowButton, "HDR-OVERFLOW");
        overflowButton.Click += (_, _) => OpenOverflow();
        navGroup.Children.Add(overflowButton);
        infoPanel = info;
        // Two columns: the info panel takes the star column and shrinks, while navGroup takes the
        // Auto column in column 1.
        rows = new Grid { VerticalAlignment = VerticalAlignment.Center };
        rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // 帯が幅を越えても 次の段へ下がらない（重ならないよう欄は見えなくする）
        info.ClipToBounds = true;
        rows.Children.Add(info);
        rows.Children.Add(navGroup);
        // Every size change of the grid reruns FitBand, which recomputes the overflow from
        // scratch.
        rows.SizeChanged += (_, _) => FitBand();
        Grid.SetColumn(navGroup, 1);
        navGroup.HorizontalAlignment = HorizontalAlignment.Right;
        // The spacer is docked right first, so it is outermost. Help docks just left of it, and
        // rows fills the rest, so Help never takes part in overflow.
        var rowPanel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(overlayReserve, Dock.Right);
        DockPanel.SetDock(HelpButton, Dock.Right);
        rowPanel.Children.Add(overlayReserve);
        rowPanel.Children.Add(HelpButton);
        rowPanel.Children.Add(rows);
        var bar = new Border { Padding = new Thickness(12, 6, 12, 6) };
        bar.Child = rowPanel;
        bar.SetResourceReference(StyleProperty, "ProgressHeader");
        // Padding is a local value, so it wins over any Padding a style setter provides.
        bar.Padding = new Thickness(12, 6, 12, 6);
        Content = bar;
        // Runs on every Loaded, so identity, permissions and the badge are re-read each time the
        // band is loaded into a tree.
        Loaded += (_, _) =>
        {
            ShowIdentity();
            ReserveSpaceForCommonOverlay();
        };
    }
    /// <summary>
    /// Builds one nav button with a themed style by resource key and an automation id. Its click is
    /// routed through Open with a fixed target.
    /// </summary>
    private Button NavButton(string label, string automationId, string style, string toolTip, CommonHeaderTarget target)
    {
        var button = new Button
        {
            Content = label,
            ToolTip = toolTip,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 6, 2)
        };
        button.SetResourceReference(StyleProperty, style);
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += (_, _) => Open(target);
        return button;
    }
    /// <summary>
    /// Does nothing without a window or main window, or when this band is already on the main
    /// window. Otherwise it calls WindowRule.CloseUpTo with WindowRule.Top, or this window when Top
    /// is null, and the main window.
    /// </summary>
    private void GoHome()
    {
        if (Ending())
        {
            return;
        }
        var current = Window.GetWindow(this);
        var main = System.Windows.Application.Current?.MainWindow;
        if (current is null || main is null || ReferenceEquals(current, main))
        {
            return;
        }
        WindowRule.CloseUpTo(WindowRule.Top ?? current, main);
    }

    /// <summary>アプリケーション終了中です。非表示の Owner から開かないように操作を止める。</summary>
    public static bool AppEnding { get; set; }
    /// <summary>
    /// True once AppEnding is set or the dispatcher has begun shutting down. Any exception while
    /// checking also counts as ending, so the action is skipped.
    /// </summary>
    private bool Ending()
    {
        try
        {
            return AppEnding || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished;
        }
        catch (System.Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// The order is Ending check, owner lookup, Handle hook, then the built-in switch. The owner
    /// falls back to the application's main window when the band is not inside a window.
    /// </summary>
    private void Open(CommonHeaderTarget target)
    {
        if (Ending())
        {
            return;
        }
        var owner = Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;
        if (Handle?.Invoke(target) == true)
        {
            return;
        }
        switch (target)
        {
            case CommonHeaderTarget.Help:
                ScreenHelp.Open(owner, string.IsNullOrWhiteSpace(ScreenId) ? "UNREGISTERED" : ScreenId);
                break;
            case CommonHeaderTarget.DailyReportList:
                // The returned task is not awaited, so Open returns immediately.
                ProgressBoard.Views.Project.DailyReportScope.OpenListAsync(owner, null, "自分の日報");
                break;
            case CommonHeaderTarget.EmployeeDailyReport:
                ProgressBoard.Views.Project.DailyReportScope.OpenEmployeeAsync(owner);
                break;
            default:
                // This branch covers member schedule, monthly schedule, secretary, master, admin
                // and AI notes review.
                if (Navigator is null)
                {
                    MessageBox.Show(owner, "メイン画面から開いてください。",
                        "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Navigator.Open(target, owner);
                break;
        }
    }
    /// <summary>共通のバンドに出す会社。センタからの所属会社（会社コード）を優先し、無ければローカルで設定した会社を採用する。表示と確認で同じ決め方を使う。</summary>
    public static (string Name, string Code) CompanyForHeader(string? centralName, string? centralCode, string localName, string localCode)
    {
        // A central name wins, and then only a blank central code falls back to the local code.
        // Example: (" A ", "", "B", "002") gives ("A", "002"). A blank central name returns the
        // local pair unchanged, even if a central code is set.
        return string.IsNullOrWhiteSpace(centralName)
            ? (localName, localCode)
            : (centralName.Trim(), string.IsNullOrWhiteSpace(centralCode) ? localCode : centralCode.Trim());
    }
    public static string MobileBandText(Guid? tenantId)
    {
        try
        {
            // A null or empty tenant id returns the fixed text without touching any files.
            if (tenantId is not { } tenant || tenant == Guid.Empty)
            {
                return "スマホ連携：使わない";
            }
            // Trimming the trailing separator first makes GetDirectoryName return the parent of
            // the auth folder rather than the folder itself. For example, "C:\d\auth\" becomes
            // "C:\d".
            var folder = Path.GetDirectoryName(AltaRo.NwsPaths.AuthFolder.TrimEnd(Path.DirectorySeparatorChar)) ?? "";
            return ProgressBoard.Application.Mobile.MobileSettingGate.Evaluate(folder, tenant).BandText;
        }
        catch (System.Exception)
        {
            // Any failure during lookup or evaluation falls back to the same fixed text.
            return "スマホ連携：使わない";
        }
    }
    private void ShowIdentity()
    {
        // Placeholders shown when no local or central company is found.
        string name = "会社未設定";
        string code = "未設定";
        try
        {
            var dataPath = MainWindow.FindDataPath();
            var folder = Path.GetDirectoryName(dataPath) ?? ".";
            var master = PartnerMaster.Load(PartnerMaster.台帳の場所(folder));
            var fallbackCode = master.DefaultOwnCompanyCode();
            // The code is taken whenever the default code is non-empty. If Find returns null, the
            // name stays the placeholder while the real code is shown.
            if (fallbackCode.Length > 0)
            {
                code = fallbackCode;
                name = master.Find(fallbackCode)?.DisplayName ?? name;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        (name, code) = CompanyForHeader(App.BrokerLogin?.CentralSession?.CompanyName, App.BrokerLogin?.CentralSession?.OrganizationCode, name, code);
        companyText.Text = name;
        codeText.Text = $"／ {code}";
        userText.Text = $"／ {MainWindow.CurrentPerson}";
        userText.ToolTip = MainWindow.CurrentPerson + "の社員設定を開きます（NotebookLMのGoogleメール）";
        // N0 adds digit grouping and no decimals in the current culture, for example 12345 becomes
        // "12,345" with comma grouping.
        tokenText.Text = $"本日のAI使用量 {TodayTokens():N0}";
        var isAdmin = Permission.IsAdminNow(MainWindow.CurrentPerson);
        // Visibility is settled before FitBand runs, so fitting measures only the buttons this
        // user actually sees.
        EmployeeDailyReportButton.Visibility = ProgressBoard.Views.Project.DailyReportScope.CanReadAllDailyReports()
            ? Visibility.Visible : Visibility.Collapsed;
        AdminButton.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        AiNotesReviewButton.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        FitBand();
    }
    private void OpenTokenMonth()
    {
        if (Ending())
        {
            return;
        }
        var owner = Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;
        // This local shadows the rows grid field inside this method only.
        IEnumerable<(string At, int Tokens)> rows;
        try
        {
            rows = AltaRo.NwsUsage.Load("プロジェクト管理").Records
                .Select(r => (r.At ?? "", r.EffectiveTokens)).ToList();
        }
        catch (System.Exception)
        {
            // A failed load opens the window with no records instead of aborting.
            rows = [];
        }
        var now = DateTime.Now;
        new ProgressBoard.Views.Ai.AiTokenMonthWindow(
                ProgressBoard.Views.Ai.AiTokenMonthWindow.Build(rows, now), now) { Owner = owner }
            .ShowDialog();
        // Refreshes the badge after the modal window closes.
        tokenText.Text = $"本日のAI使用量 {TodayTokens():N0}";
    }
    /// <summary>
    /// Sums records whose time parses and falls between local midnight and now, so unparseable or
    /// future times are skipped. Any failure returns 0, including the OverflowException that
    /// Enumerable.Sum throws when an int total overflows.
    /// </summary>
    private static int TodayTokens()
    {
        try
        {
            var start = DateTime.Today;
            var end = DateTime.Now;
            return AltaRo.NwsUsage.Load("プロジェクト管理").Records
                .Where(r => DateTime.TryParse(r.At, out var t) && t >= start && t <= end)
                .Sum(r => r.EffectiveTokens);
        }
        catch (System.Exception)
        {
            return 0;
        }
    }
    public bool NavOnSecondRow => false;
    /// <summary>
    /// Rebuilds the band at full length and compares its natural width with the room left of the
    /// info panel. It then removes visible items from the right until the band fits. Example: width
    /// 900 and info 400 leave 900 − 400 − 8 = 492 for the nav group.
    /// </summary>
    private void FitBand()
    {
        var width = rows.ActualWidth;
        // Does nothing before layout has given the grid a width.
        if (width <= 0 || fitting)
        {
            return;
        }
        fitting = true;
        try
        {
            // Removing then re-inserting every snapshot item restores the original order at
            // indices 0 to n−1, brings back items that overflowed earlier, and keeps the overflow
            // button last.
            foreach (var item in navItems)
            {
                navGroup.Children.Remove(item);
            }
            for (int index = 0; index < navItems.Length; index++)
            {
                navGroup.Children.Insert(index, navItems[index]);
            }
            overflowed.Clear();
            overflowButton.Visibility = Visibility.Collapsed;
            // Measuring with infinite space yields the panel's natural, untrimmed width.
            infoPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var available = Math.Max(0, width - infoPanel.DesiredSize.Width - 8);
            // Collapsed items are left out, so only shown buttons can move into the overflow menu.
            var visible = navGroup.Children.OfType<FrameworkElement>()
                .Where(x => x != overflowButton && x.Visibility == Visibility.Visible).ToArray();
            navGroup.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (navGroup.DesiredSize.Width <= available)
            {
                return;
            }
            // Shown before the loop so its own width counts against the available space.
            overflowButton.Visibility = Visibility.Visible;
            // Each pass measures first and removes second. If nothing fits, every visible item
            // ends up in overflowed. Inserting at index 0 keeps overflowed in left-to-right order.
            for (int index = visible.Length - 1; index >= 0; index--)
            {
                navGroup.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                if (navGroup.DesiredSize.Width <= available)
                {
                    return;
                }
                navGroup.Children.Remove(visible[index]);
                overflowed.Insert(0, visible[index]);
            }
        }
        finally
        {
            fitting = false;
        }
    }

    /// <summary>
    /// Always returns false; the arguments are not used.
    /// </summary>
    internal static bool NeedsSecondRow(double width, double navWidth, double otherIdentityWidth, double companyMargin)
    {
        return false;
    }

    private void OpenOverflow()
    {
        if (Ending())
        {
            return;
        }
        // The menu is rebuilt on every open, so it reflects the current overflowed list and
        // visibility.
        var menu = CreateOverflowMenu();
        overflowButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private ContextMenu CreateOverflowMenu()
    {
        var menu = new ContextMenu { PlacementTarget = overflowButton };
        foreach (var control in overflowed)
        {
            if (control.Visibility != Visibility.Visible)
            {
                continue;
            }
            var item = new MenuItem
            {
                Header = control is Button button ? button.Content : tokenText.Text,
                ToolTip = control.ToolTip,
                IsEnabled = control.IsEnabled
            };
            item.Click += (_, _) =>
            {
                // State is checked again at click time because visibility or enablement can change
                // while the menu is open.
                if (!control.IsEnabled || control.Visibility != Visibility.Visible)
                {
                    return;
                }
                if (control is Button button)
                {
                    // Raising ClickEvent runs the button's Click handlers, which route to Open
                    // with that button's target.
                    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
                else if (ReferenceEquals(control, tokenBadge))
                {
                    OpenTokenMonth();
                }
            };
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>
    /// Fixes the grid width and runs measure and arrange so ActualWidth is set before FitBand reads
    /// it.
    /// </summary>
    internal void FitForTest(double width)
    {
        // 狭い画面再現のための試験経路で、実表示では制約しない
        rows.Width = width;
        rows.Measure(new Size(width, double.PositiveInfinity));
        rows.Arrange(new Rect(0, 0, width, rows.DesiredSize.Height));
        FitBand();
    }
    private void ReserveSpaceForCommonOverlay()
    {
        var window = Window.GetWindow(this);
        if (window?.Content is null)
        {
            return;
        }
        // 各画面は最前面の右肩へ同じ帯を置く。
        var overlay = Descendants(window, 8).FirstOrDefault(x =>
            x is StackPanel && Panel.GetZIndex(x) == int.MaxValue && x.VerticalAlignment == VerticalAlignment.Top &&
            x.HorizontalAlignment == HorizontalAlignment.Right);
        if (overlay is null)
        {
            if (!retriedOverlay)
            {
                retriedOverlay = true;
                // At Background priority the retry runs after pending layout and loading work, so
                // an overlay added later in the same load can be found.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, ReserveSpaceForCommonOverlay);
            }
            else
            {
                overlayReserve.Width = 0;
            }
            return;
        }
        // The reserve equals the overlay width plus its right margin, for example 180 + 12 = 192.
        // It is kept in step whenever the overlay resizes.
        void SyncReserve() => overlayReserve.Width = overlay.ActualWidth + overlay.Margin.Right;
        overlay.SizeChanged += (_, _) => SyncReserve();
        SyncReserve();
    }

    /// <summary>
    /// Yields visual descendants in pre-order, at most depth levels below node. A depth of 1 yields
    /// only direct children. Children that are not FrameworkElements are not yielded, but their
    /// subtrees are still searched.
    /// </summary>
    internal static IEnumerable<FrameworkElement> Descendants(DependencyObject node, int depth)
    {
        if (node is null || depth <= 0)
        {
            yield break;
        }
        for (int index = 0, count = VisualTreeHelper.GetChildrenCount(node); index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(node, index);
            if (child is FrameworkElement element)
            {
                yield return element;
            }
            foreach (var descendant in Descendants(child, depth - 1))
            {
                yield return descendant;
            }
        }
    }
}
