/*
 * Adds a small question bar to the bottom of product windows and keeps a count badge in step with
 * the note file. AttachToEveryWindow registers a Loaded handler for every Window, filters out
 * dialogs and this component's own windows, takes a screen name from the title and passes it to
 * ReleaseFor. When ReleaseFor returns an identity and port, AttachReleaseTo marks the window once,
 * remembers it as the latest product window on Loaded and Activated, and at idle priority wraps
 * the window's content in a grid with the buttons underneath. Each button then refreshes every
 * three seconds, counting notes by state and blinking when the report file's write time changes.
 * Clicks open or bring forward a question window or a reply window, and each step is written to an
 * action log.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
namespace JalvoVo;

/// <summary>
/// 今開いている画面に付く小さなボタンを2つ。
///
/// 【質問】  その画面でそのまま開く
/// 【改善案】その画面で指摘が付いていると色が変わり、点滅する
///
/// 使う側は置くだけ。アプリ名と画面名を渡すだけ。
/// </summary>
public partial class ImproveButtons : UserControl
{
    /// <summary>
    /// When empty, Refresh counts the notes of every screen of the app, and the click handlers fall
    /// back to the owner window's title.
    /// </summary>
    public string ScreenName { get; set; } = "";
    public string AppName { get; set; } = "";

    /// <summary>いま使っている人（名前）。指摘の名簿と照らし合わせる手がかり。</summary>
    public Func<string?> CurrentUser { get; set; } = () => null;

    // ------------------------ 責任正本（2026-07-12）：画面単位のセットアップ ------------------------
    private Func<ApprovedImproveScreen>? approvedScreen;
    // 送信と取得は同じサーバーの交通窓口を使い、置き場所の接続設定は持たない。
    private ReleaseImproveIdentity? releaseIdentity;
    private IReleaseImprovePort? releasePort;

    public ImproveButtons()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 画面名から、その画面の送り先（利用者の識別と窓口）を引く。
    /// 引けない画面にはボタンを置かない。
    /// </summary>
    public static Func<string, (ReleaseImproveIdentity Identity, IReleaseImprovePort Port)?>? ReleaseFor { get; set; }

    /// <summary>実行中の窓から決まった画面を特定する。取れないときは null。</summary>
    public static Func<Window, string?>? ScreenIdFor { get; set; }

    /// <summary>
    /// ボタンを置いた窓に覚えた画面名を返す。置いていない窓は null。
    /// </summary>
    internal static string? ScreenNameOf(Window window) =>
        bodyNames.TryGetValue(window, out var name) ? name : null;

    /// <summary>
    /// 直近に生きていた画面の窓。最後に表示・有効になった画面の窓だけを返し、
    /// 閉じた・隠れた窓や質問の窓なら null（EXE-2157）。
    /// </summary>
    private static WeakReference<Window>? lastProductWindow;

    /// <summary>
    /// Yields the window only while the weak target is still alive, loaded and visible and is not
    /// an ImproveWindow. A collected, closed or hidden window gives null.
    /// </summary>
    internal static Window? CurrentProductWindow =>
        lastProductWindow is not null && lastProductWindow.TryGetTarget(out var w)
        && w.IsLoaded && w.IsVisible && w is not ImproveWindow ? w : null;

    /// <summary>
    /// 今開いている画面に、ボタンを置く。
    /// 送り先が引ける画面だけに置く。
    /// </summary>
    public static void AttachTo(Window target, string appName, string screenName,
        Func<string?>? currentUser = null)
    {
        if (target is null) return;
        // EXE-2162：「質問・改善案」は全画面で同じボタンにする。画面ごとの書き方にしない。
        if (ReleaseFor?.Invoke(screenName) is { } release)
        {
            // Only screens that ReleaseFor resolves get buttons. When ReleaseFor is null or
            // returns null for the name, nothing is attached.
            AttachReleaseTo(target, appName, screenName, release.Identity, release.Port);
            return;
        }
    }

    /// <summary>
    /// アプリの起動時に一度だけ呼んでおく。開いた窓ごとにボタンを置く。
    /// </summary>
    public static void AttachToEveryWindow(string appName)
    {
        // A class handler runs for the Loaded event of every Window in the app, including windows
        // created later. If this is registered twice, the handler runs twice, but the attached
        // flag in AttachReleaseTo makes the second attach return early.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is not Window w) return;

                if (ReleaseFor is not null)
                {
                    // この部品自身の窓（質問の窓など）には置かない。
                    if (w.GetType().Namespace == typeof(ImproveButtons).Namespace) return;

                    // 小さなダイアログ（名称を入れる窓など）にはボタンを置かない。
                    // 本体の窓（横幅のあるもの）だけに出す。
                    if (w.ResizeMode == ResizeMode.NoResize && w.ActualWidth < 480) return;

                    // 中身を差し替えられる窓だけに置く。
                    if (w.Content is not UIElement) return;

                    // The name is the last part after the full-width '｜', trimmed. For example,
                    // the title "販売管理｜受注一覧" gives "受注一覧". A title without the separator is used
                    // whole, and a blank title falls back to the window's class name.
                    string bodyName = string.IsNullOrWhiteSpace(w.Title)
                        ? w.GetType().Name
                        : w.Title.Split('｜')[^1].Trim();

                    if (ReleaseFor(bodyName) is var releaseIdentity && releaseIdentity is not null)
                    {
                        AttachReleaseTo(w, appName, bodyName, releaseIdentity.Value.Identity, releaseIdentity.Value.Port);
                        return;
                    }
                }
            }));
    }

    // ---- EXE-206／EXE-201：指摘ファイルを写さない置き方 ----
    private static readonly ConditionalWeakTable<Window, string> bodyNames = new();
    /// <summary>
    /// This is a per-window flag that is false by default. It records that the question bar has
    /// already been scheduled for that window.
    /// </summary>
    private static readonly DependencyProperty ReleaseAttachedProperty =
        DependencyProperty.RegisterAttached(
            "BrilevioReleaseQuestionAttached", typeof(bool), typeof(ImproveButtons),
            new PropertyMetadata(false));

    public static void AttachReleaseTo(Window target, string appName, string screenName,
        ReleaseImproveIdentity identity, IReleaseImprovePort port)
    {
        // An empty tenant or user GUID, or a null port, returns before the flag is set, so a later
        // call with valid values can still attach.
        if (target is null || identity.TenantId == Guid.Empty || identity.UserId == Guid.Empty || port is null) return;
        // The flag is set before the deferred TryAttach runs, so repeated calls for the same
        // window do not stack a second bar.
        if ((bool)target.GetValue(ReleaseAttachedProperty)) return;
        target.SetValue(ReleaseAttachedProperty, true);

        // この画面の質問ボタンを付けた窓を、窓ごとに覚える。生きている窓を画面から逆引きしない。
        bodyNames.AddOrUpdate(target, screenName);

        // On each Loaded or Activated event, this stores the window as the latest product window
        // and lets every open question window re-align itself to it. ToArray takes a snapshot of
        // the window list before looping over it.
        void RememberWindow()
        {
            lastProductWindow = new WeakReference<Window>(target);
            foreach (var improve in Application.Current.Windows.OfType<ImproveWindow>().ToArray())
                improve.RecoverAfterNavigation(target);
        }

        target.Activated += (_, _) => RememberWindow();
        target.Loaded += (_, _) => RememberWindow();

        // 本体アプリのウィンドウに後からボタンを足す。呼ばれる場所は編集しない。
        void TryAttach()
        {
            try
            {
                // CurrentUser returns the user GUID in hyphenated "D" form. Because Guid.Empty was
                // rejected above, CanUse always sees a non-blank value for these buttons.
                var b = new ImproveButtons
                {
                    AppName = appName,
                    ScreenName = screenName,
                    CurrentUser = () => identity.UserId.ToString("D"),
                    releaseIdentity = identity,
                    releasePort = port,
                };

                // この置き方では「質問」だけを出し、改善案ボタンは出さない。
                b.ReplyButton.Visibility = Visibility.Collapsed;
                // In this mode only one button shows, and it is relabelled as the question button.
                b.ImproveButton.Content = "質問";
                if (target.Content is UIElement content)
                {
                    // A WPF element can have only one logical parent, so the content is detached
                    // from the window before it is added to the grid.
                    target.Content = null;

                    var grid = new Grid();
                    // Row 0 is star-sized, so the original content takes all the remaining height.
                    // Row 1 is auto-sized, so it shrinks to the button bar.
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(content, 0);
                    Grid.SetRow(b, 1);
                    grid.Children.Add(content);
                    grid.Children.Add(b);
                    target.Content = grid;
                }

                // Polling starts only after the control has been created, whether or not the
                // content could be wrapped.
                b.Begin();
            }
            catch (Exception ex)
            {
                ImproveLog.Write(ImproveButtons.Folder(), "質問ボタンを配置できません", ex);
            }
        }

        void AttachWhenLoaded()
        {
            // ApplicationIdle priority runs TryAttach after pending higher-priority dispatcher
            // work, such as layout and rendering of the just-loaded window.
            target.Dispatcher.BeginInvoke(TryAttach, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // A window that is already loaded will not raise its first Loaded event again, so the
        // attach is scheduled directly.
        if (target.IsLoaded) AttachWhenLoaded();
        else target.Loaded += (_, _) => AttachWhenLoaded();
    }

    /// <summary>
    /// 責任正本の画面へ置く入口。現在はボタンを置かない。
    /// </summary>
    public static void AttachToApprovedBrilevioPmScreen(Window target, Func<ApprovedImproveScreen> provider,
        Func<string?>? currentUser = null)
    {
    }

    /// <summary>
    /// With no provider set, this returns without touching visibility. Otherwise the control is
    /// shown, and it takes the provider's screen name, only when the provider's screen id passes
    /// the review-screen check; in every other case it is collapsed. Refresh and both click
    /// handlers call it first.
    /// </summary>
    private void ResolveApprovedScreen()
    {
        // 前回表示時の識別は残さない。今回の窓と決まり方を都度照合する。
        if (approvedScreen is null) return;
        var current = approvedScreen();
        // 決まった画面だけを受け入れる。
        if (current is not null
            && ApprovedImproveScreens.IsBrilevioPmReviewScreen(current.ScreenId))
        {
            ScreenName = current.ScreenName;
            base.Visibility = Visibility.Visible;
            return;
        }

        base.Visibility = Visibility.Collapsed;
    }

    // ------------------------ 画面へのはめ込み ------------------------
    // このボタンの2つしかない。色と件数は、このボタンそのものが見せる。

    private readonly DispatcherTimer watch = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Holds the report file's last-write ticks as text from the previous refresh. It is empty
    /// while the file does not exist.
    /// </summary>
    private string lastStamp = "";

    /// <summary>
    /// The first refresh is immediate and never blinks. Later timer refreshes may blink. The timer
    /// stops when the control leaves the visual tree.
    /// </summary>
    private void Begin()
    {
        Refresh(blinkOnChange: false);
        watch.Tick += (_, _) => Refresh(blinkOnChange: true);
        watch.Start();

        // 画面から外れたら見張りを止める。
        Unloaded += (_, _) => watch.Stop();
    }

    /// <summary>
    /// NYAP-206 でツール箱から並べた件数ボタンを、置いた後に動かす。
    /// </summary>
    public void StartWatching() => Begin();

    /// <summary>
    /// 指摘ノートの置き場所。起動フォルダから上へたどり、最初に見つかった docs の下。
    /// 見つからなければ起動フォルダの下。
    /// </summary>
    public static string Folder()
    {
        // This walks from the base directory up to the drive root, and the first level that holds
        // a "docs" folder wins. For example, with base C:\app\bin\Debug\ and an existing
        // C:\app\docs, the result is C:\app\docs\画面の指摘. The folder itself is not created here.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var docs = Path.Combine(dir.FullName, "docs");
            if (Directory.Exists(docs)) return Path.Combine(docs, "画面の指摘");
        }
        return Path.Combine(AppContext.BaseDirectory, "画面の指摘");
    }

    /// <summary>
    /// 担当者が動かしている改善案（考えている・直している）の件数と、
    /// 届いた分（改善案が出ました・確認してください・修正済み）の件数を数え、ボタンに出す。
    /// </summary>
    private void Refresh(bool blinkOnChange)
    {
        try
        {
            // 画面が決まっているかを先に照合する。
            ResolveApprovedScreen();

            var folder = Folder();
            var reportPath = Path.Combine(folder, "画面の指摘.json");
            // The write time serves only as a change marker. A missing file yields "", so the
            // file's first appearance also counts as a change.
            var stamp = File.Exists(reportPath) ? File.GetLastWriteTimeUtc(reportPath).Ticks.ToString() : "";
            // Keeps the notes of this app, then of this screen unless ScreenName is empty, and
            // flattens all their notes into one list.
            var notes = ScreenReportBook.Load(folder).Of(AppName)
                .Where(r => ScreenName.Length == 0 || r.Screen == ScreenName)
                .SelectMany(r => r.Notes).ToList();
            // Notes that are waiting for the user count toward the badge. The two in-progress
            // states are counted separately for the status bar.
            var inbox = notes.Count(n => n.State is "改善案が出ました" or "修正済み" or "確認してください");
            var doing = notes.Count(n => n.State == "担当者が対応中");
            var fixing = notes.Count(n => n.State == "直しています");

            var working = doing + fixing;
            DoingBar.Visibility = working > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Fixing wins over thinking. For example, doing=2 and fixing=1 make working=3, so the
            // bar is visible and reads "担当者が直しています…" without a count, because fixing is 1.
            if (working > 0)
                DoingText.Text = fixing > 0
                    ? (fixing == 1 ? "担当者が直しています…" : $"担当者が直しています…（{fixing}件）")
                    : (doing == 1 ? "担当者が考えています…" : $"担当者が考えています…（{doing}件）");

            if (inbox > 0)
            {
                CountBadge.Visibility = Visibility.Visible;
                CountText.Text = inbox.ToString();
                ReplyButton.BorderBrush = new SolidColorBrush(Color.FromRgb(180, 35, 35));
                // Blinking starts only on a timer tick and only when the write time differs from
                // the last one seen. It repeats until the badge count falls to zero or the reply
                // button is clicked.
                if (blinkOnChange && stamp != lastStamp) Blink();
            }
            else
            {
                CountBadge.Visibility = Visibility.Collapsed;
                ReplyButton.BorderBrush = new SolidColorBrush(Color.FromRgb(185, 194, 204));
                StopBlink();
            }

            // The stamp is updated even when nothing is waiting, so a file change seen while the
            // count is zero does not cause a blink later.
            lastStamp = stamp;
        }
        catch (Exception ex)
        {
            // 分からなかったことを隠さない。自分の場所の記録へ書く。
            ImproveLog.Write(Folder(), "改善件数を更新できません", ex);
        }
    }

    /// <summary>指摘が新しく届いたことを、改善案ボタンを点滅させて知らせる。</summary>
    private void Blink()
    {
        // The button fades from full opacity to 0.35 over 550 ms and back again, which makes a 1.1
        // s cycle repeated forever.
        var animation = new DoubleAnimation(1.0, 0.35, TimeSpan.FromMilliseconds(550))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        ReplyButton.BeginAnimation(OpacityProperty, animation);
    }

    /// <summary>指摘が消えたときは止める。</summary>
    private void StopBlink()
    {
        // Passing null removes the animation. Until it is removed, the animated opacity overrides
        // the local value set on the next line.
        ReplyButton.BeginAnimation(OpacityProperty, null);
        ReplyButton.Opacity = 1;
    }

    // ------------------------ 操作記録（ボタン到達の確定） ------------------------
    // ボタンを押した瞬間・開く直前・終えた直後・しくじった直後に、必ず書く。
    // 書けない（フォルダを作れない）ことは無視する。記録のために止まるものではない。

    private static void Note(string line)
    {
        // Each line gets a time-only stamp and is appended to うごき.log under Folder(), creating the
        // folder if needed. A failure here goes to a separate log under the base directory, so the
        // click itself continues.
        try
        {
            var folder = Folder();
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "うごき.log"),
                $"{DateTime.Now:HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch (Exception ex)
        {
            // Note は呼び元の画面を止めないためここで握りつぶす。代わりに起動フォルダ直下の記録へ残す。
            ImproveLog.Write(System.IO.Path.Combine(System.AppContext.BaseDirectory, "改善ログ"),
                "操作記録を書けません", ex);
        }
    }

    // ① 改善する（質問） ------------------------------------------------
    /// <summary>
    /// 今使っている人が分からない間は、質問の窓を開かない。
    /// 名前が誰か分からない状態で書かせると後で引き当てられないので、断る。
    /// </summary>
    private bool CanUse(Window owner)
    {
        try
        {
            // A throwing CurrentUser is logged and treated the same as a blank name: the user is
            // warned and false is returned.
            if (!string.IsNullOrWhiteSpace(CurrentUser())) return true;
        }
        catch (Exception ex)
        {
            ImproveLog.Write(ImproveButtons.Folder(), "改善機能の利用者を確認できません", ex);
        }

        MessageBox.Show(owner,
            "ログイン中の利用者を確認できないため、改善機能を利用できません。\n再ログインしてからお試しください。",
            "改善", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void Improve_Click(object sender, RoutedEventArgs e)
    {
        // 押す前に、もう一度照合する。
        ResolveApprovedScreen();
        // The log label depends on whether a release identity was attached, not on which button
        // label is showing.
        Note(releaseIdentity is not null ? "【質問】を押した" : "【改善】を押した");
        try
        {
            var owner = Window.GetWindow(this);
            if (owner is null) { Note("★親の窓が取れない"); return; }
            if (!CanUse(owner)) { Note("★利用権限を確認できないため中止"); return; }

            // An empty ScreenName falls back to the owner window's title.
            var screen = ScreenName.Length > 0 ? ScreenName : owner.Title;

            // 開いている質問の窓があれば、それを前に出す（何度も積まない）。
            // ただし隠れたまま残った窓は、開いたままの内容ごと閉じて、新しく開く。
            var existing = Application.Current.Windows.OfType<ImproveWindow>()
                .FirstOrDefault(w => !w.IsClosed && !ReferenceEquals(w, owner));
            // Only a question window that is not closed and is not the owner itself is reused. A
            // hidden one is thrown away only when Discard reports success. Otherwise it is brought
            // back as it is.
            if (existing is not null && !existing.IsVisible && existing.Discard())
            {
                Note("　隠れたまま残った質問の窓を閉じて、新しく開く");
                existing = null;
            }
            if (existing is not null)
            {
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.RecoverAfterNavigation(owner);
                existing.ResumeQuestion();
                // Setting Topmost to true and then false raises the window above the others
                // without leaving it always on top.
                existing.Topmost = true;
                existing.Topmost = false;
                return;
            }

            // EXE-2127：確認中も書類の操作へ戻れる。質問の窓はモーダルにしない。
            var window = new ImproveWindow(owner,
                AppName, screen, ImproveButtons.Folder(), releaseIdentity, releasePort);
            // The original mode is kept for restoring later. While the question window is open,
            // any mode other than explicit shutdown becomes OnLastWindowClose. For example,
            // OnMainWindowClose turns into OnLastWindowClose, so closing the main window does not
            // end the app.
            var originalShutdownMode = Application.Current.ShutdownMode;
            Application.Current.ShutdownMode = ImproveLifetimePolicy.WhileOpen(originalShutdownMode);
            // On close, the original mode is restored only if some window other than this one, and
            // not a question window, is still open.
            window.Closed += (_, _) =>
            {
                // 質問の窓を閉じたら、本体の窓が残っているかで終わり方を戻す（EXE-2162）。
                Application.Current.ShutdownMode = ImproveLifetimePolicy.AfterClose(
                    originalShutdownMode,
                    Application.Current.Windows.Cast<Window>().Any(w => !ReferenceEquals(w, window) && w is not ImproveWindow));
            };
            Note("　改善の窓を作った。これから開く");

            // Show is non-modal and returns at once, so the lines after it run while the question
            // window is still open.
            window.Show();
            window.Activate();

            Note("　改善の窓を閉じた");
            Refresh(blinkOnChange: false);
        }
        catch (Exception ex)
        {
            Note("★改善でしくじった：" + ex.GetType().Name + " / " + ex.Message);
            MessageBox.Show(Window.GetWindow(this),
                "改善の窓を開けませんでした。\n\n" + ex.Message,
                "改善", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ② 改善案（読む） ------------------------------------------------
    private void Reply_Click(object sender, RoutedEventArgs e)
    {
        ResolveApprovedScreen();
        Note("【改善案】を押した");
        StopBlink();
        try
        {
            // The owner may be null here. The screen name then falls back to an empty string
            // instead of a title.
            var owner = Window.GetWindow(this);
            if (!CanUse(owner)) { Note("★利用権限を確認できないため中止"); return; }

            // 画面名が入っていないときは、開いている窓の題名で動かす。
            var screen = ScreenName.Length > 0 ? ScreenName : owner?.Title ?? "";

            // Only one reply window is allowed in the whole app. If one exists, it is activated
            // instead of opening another.
            var existingReply = Application.Current.Windows.OfType<ImproveReplyWindow>().FirstOrDefault();
            if (existingReply is not null)
            {
                existingReply.Activate();
                return;
            }

            Note($"　アプリ=[{AppName}] 画面=[{screen}] 置き場所=[{Folder()}]");
            var reply = new ImproveReplyWindow(AppName, screen, ImproveButtons.Folder(), false);
            reply.Owner = owner;
            Note("　改善案の窓を作った。これから開く");
            // ShowDialog blocks until the reply window closes, so the refresh that follows counts
            // the notes as they stand after reading, without blinking.
            reply.ShowDialog();

            Note("　改善案の窓を閉じた");
            Refresh(blinkOnChange: false);
        }
        catch (Exception ex)
        {
            Note("★改善案でしくじった：" + ex.GetType().Name + " / " + ex.Message);
            // どの行で落ちたかの手がかり。
            Note("　どこで：" + (ex.StackTrace ?? "").Replace(Environment.NewLine, " ／ "));
            MessageBox.Show(Window.GetWindow(this),
                "改善案の窓を開けませんでした。\n\n" +
                $"{ex.GetType().Name}\n{ex.Message}\n\n{ex.StackTrace}",
                "改善案", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
