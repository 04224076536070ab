using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalvoVo;

/// <summary>
/// 質問の窓。今の画面について質問を書き、画面の写真を添えて送る。
/// モーダルにしない（EXE-2127）。送った内容は置き場所の「画面の指摘」にも残す。
/// 窓口がない置き方では、画面の指摘に残すだけにする。
/// </summary>
public sealed class ImproveWindow : Window
{
    private readonly string app;
    private readonly string folder;
    private readonly ReleaseImproveIdentity? identity;
    private readonly IReleaseImprovePort? port;
    private string screen;
    private Window? product;
    private Guid? improvementId;
    private bool sending;
    private readonly List<CaptureChoice<BitmapSource>> shots = new();

    private readonly TextBlock head = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly ComboBox kind = new() { Width = 160, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox body = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        MinHeight = 140,
    };
    private readonly TextBlock shotText = new() { Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock tell = new() { Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x3A, 0x5F)), Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly Button send;

    public bool IsClosed { get; private set; }

    public ImproveWindow(Window owner, string app, string screen, string folder,
        ReleaseImproveIdentity? identity = null, IReleaseImprovePort? port = null)
    {
        this.app = app;
        this.screen = screen;
        this.folder = folder;
        this.identity = identity;
        this.port = port;
        product = owner;
        Width = 560;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF6, 0xF8));

        kind.ItemsSource = new[] { "質問", "不具合" }.Concat(ScreenReport.ProblemKinds).ToList();
        kind.SelectedIndex = 0;
        send = Action("送る", Send);

        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(Action("今の画面を写す", CaptureCurrent));
        buttons.Children.Add(Action("画像ファイルを選ぶ", ChooseFile));
        buttons.Children.Add(send);

        var top = new StackPanel();
        top.Children.Add(head);
        top.Children.Add(kind);
        var bottom = new StackPanel();
        bottom.Children.Add(shotText);
        bottom.Children.Add(buttons);
        bottom.Children.Add(tell);
        var dock = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        dock.Children.Add(top);
        dock.Children.Add(bottom);
        dock.Children.Add(body);
        Content = dock;

        ShowScreen();
        ShowShots();
        Closed += (_, _) => IsClosed = true;
        改善の改善.取り付ける(this, "");
    }

    /// <summary>隠れたまま残った窓を、書きかけごと閉じる。送っている間は閉じない。</summary>
    public bool Discard()
    {
        if (sending || IsClosed) return false;
        Close();
        return true;
    }

    /// <summary>利用者が別の画面へ移ったら、写す窓と画面名をその画面へ付け直す。</summary>
    public void RecoverAfterNavigation(Window target)
    {
        if (target is null || target is ImproveWindow || IsClosed || sending) return;
        product = target;
        screen = ImproveButtons.ScreenNameOf(target) ?? screen;
        ShowScreen();
    }

    /// <summary>書きかけの質問へ戻る。</summary>
    public void ResumeQuestion()
    {
        if (!IsVisible) Show();
        Activate();
        body.Focus();
    }

    private static Button Action(string caption, Action action)
    {
        var button = new Button { Content = caption, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
        button.Click += (_, _) => action();
        return button;
    }

    private void ShowScreen()
    {
        Title = "質問　—　" + screen;
        head.Text = $"{app}　{screen}　について";
    }

    private void ShowShots() => shotText.Text = shots.Count == 0
        ? "写真はまだ付いていません。"
        : "付けた写真：" + string.Join("、", shots.Select((s, i) => $"{i + 1}. {s.Screen}"));

    private bool RoomForShot()
    {
        if (shots.Count < ScreenReport.MaxPages) return true;
        tell.Text = $"写真は {ScreenReport.MaxPages} 枚までです。";
        return false;
    }

    private void CaptureCurrent()
    {
        var target = product is { IsLoaded: true, IsVisible: true } ? product : ImproveButtons.CurrentProductWindow;
        if (target is null) { tell.Text = "写す画面が見つかりません。画面を開いてからもう一度押してください。"; return; }
        if (!RoomForShot()) return;
        shots.Add(CaptureChoice<BitmapSource>.Current(() => Capture(target), screen));
        ShowShots();
    }

    private void ChooseFile()
    {
        if (!RoomForShot()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "画像|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog(this) != true) return;
        shots.Add(CaptureChoice<BitmapSource>.File(new BitmapImage(new Uri(dialog.FileName)), dialog.FileName));
        ShowShots();
    }

    private static BitmapSource Capture(Window window)
    {
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)window.ActualWidth),
            Math.Max(1, (int)window.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        return bitmap;
    }

    private async void Send()
    {
        var text = body.Text.Trim();
        if (text.Length == 0) { tell.Text = "質問を書いてください。"; return; }
        if (sending) return;
        sending = true;
        send.IsEnabled = false;
        try
        {
            var category = kind.SelectedItem as string ?? "質問";
            // 送る識別の画面は、決まった画面が引ければその画面にする。
            var who = identity is null ? null : identity with
            {
                ScreenId = (product is null ? null : ImproveButtons.ScreenIdFor?.Invoke(product)) ?? identity.ScreenId,
            };
            // 送り直しても同じ受付印を使い、同じ報告書に残す。
            improvementId ??= who is not null && port is not null ? port.GetOrCreateImprovementId(who) : Guid.NewGuid();
            var report = Keep(text, category);
            if (who is null || port is null)
            {
                tell.Text = $"受け付けました（受付番号 {report.Id}）。";
                Clear();
                return;
            }

            tell.Text = "送っています…";
            var submitted = await port.SubmitAsync(
                new ReleaseImproveRequest(improvementId.Value, who, category, text, DateTimeOffset.UtcNow),
                CancellationToken.None);
            // 送れなかったときの状態は利用者向けの文言。入力は残す。
            if (!submitted.Saved) { tell.Text = submitted.Status; return; }
            var own = await port.SearchOwnAsync(who, CancellationToken.None);
            var shown = ReleaseImproveResultSelector.ExactOrSubmitted(improvementId.Value, own, submitted);
            tell.Text = $"送りました（受付番号 {report.Id}／状態 {shown.Status}）。"
                + (submitted.Message.Length > 0 ? "\n" + submitted.Message : "")
                + (shown.AdminReply.Length > 0 ? "\n返事：" + shown.AdminReply : "");
            Clear();
        }
        catch (Exception ex)
        {
            ImproveLog.Write(folder, "質問を送れません", ex);
            tell.Text = "送れませんでした：" + ex.Message + "　入力は残っています。";
        }
        finally
        {
            sending = false;
            send.IsEnabled = true;
        }
    }

    private void Clear()
    {
        body.Clear();
        shots.Clear();
        improvementId = null;
        ShowShots();
    }

    /// <summary>質問を画面の指摘に残す。同じ受付印の報告書があれば、それを使う。</summary>
    private ScreenReport Keep(string text, string category)
    {
        var book = ScreenReportBook.Load(folder);
        var (report, created) = ReleaseLocalReportGuard.FindOrStart(book, improvementId!.Value, app, screen,
            DateTime.Now, identity is null ? "改善の窓" : "質問の窓", folder);
        if (!created) return report;
        report.ProblemKind = category;
        for (int i = 0; i < shots.Count; i++)
        {
            var file = $"{report.Id}_{i + 1}.png";
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(shots[i].Value));
            using (var stream = File.Create(Path.Combine(folder, file))) encoder.Save(stream);
            report.AddPage(file, shots[i].Screen, shots[i].FromFile);
        }
        report.Add(0, 0, 0, 0, text, 1, screen);
        book.Save(folder);
        return report;
    }
}

/// <summary>改善の窓そのものにも質問の棒を付ける（改善の改善）。</summary>
public static class 改善の改善
{
    public static void 取り付ける(Window window, string screen)
        => ImproveButtons.AttachTo(window, nameof(改善の改善),
            string.IsNullOrWhiteSpace(screen) ? window.Title : screen);
}
