/*
 * Runs the main diagnostic screen. A click reads the PC through an injected reader and steps
 * through five visible items. When allowed, it runs the speed sample on a worker thread with a
 * 30-second limit, then fills the status lines, verdict card and checked-items grid and may write
 * a completion marker. The reader and preview-window factories come in through constructors so
 * tests can replace them. The readout and cancellation fields are shared by the read, sample and
 * cancel handlers.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace A12.PcDiagnostic;

/// <summary>
/// PC診断 メイン画面。非技術者向けの3状態UI（初期表示 / 確認中 / 結果表示）で、
/// 技術用語をそのまま出さず、読みやすさ・心理的安全性・用途説明を重視する。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// When false, a read stops after the four system items, and the speed step is left to the
    /// sample button. It also decides whether the verdict says measuring continues.
    /// </summary>
    internal bool AutoMeasure { get; set; }
    internal const string ReadFailedMessage = "このパソコンの情報を読めませんでした。もう一度［この PC を調べる］を押してください。";

    private readonly Func<PcReadout> readPc;
    private readonly Func<SamplePreviewWindow> createPreview;
    /// <summary>
    /// Set only while a sample task runs and cleared in finally, so Cancel_Click does nothing
    /// between runs.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Null until the first read returns from readPc; Sample_Click returns early while it is null.
    /// </summary>
    private PcReadout? readout;

    /// <summary>
    /// The parameterless constructor reads the real PC and turns on automatic measuring; the
    /// internal constructors leave AutoMeasure false.
    /// </summary>
    public MainWindow() : this(PcProbe.Read, () => new SamplePreviewWindow()) { AutoMeasure = true; }

    internal MainWindow(Func<PcReadout> readPc) : this(readPc, () => new SamplePreviewWindow()) { }

    internal MainWindow(Func<PcReadout> readPc, Func<SamplePreviewWindow> createPreview)
    {
        this.readPc = readPc;
        this.createPreview = createPreview;
        InitializeComponent();
        VersionText.Text = "PC診断　版 A12.0930.A0017";
        BrilevioQuestionClient.AttachButton(this, "PC診断", "PC診断");
        // 前回残った一時ファイルの確認結果を出す。失敗しても診断は止めない。
        try { ResultText.Text += "\n" + SafeSample.RecoverResidualRuns(); }
        catch (Exception) { ResultText.Text += "\n前回の一時ファイルを確認できませんでした。自動では削除していません。"; }
    }

    private async void Read_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled before the first await, so a second click cannot start another
        // read while one is still running.
        ReadButton.IsEnabled = false;
        try { await ReadAndShowAsync(); }
        catch (Exception)
        {
            // 取得例外で確認中のまま固まらないよう、必ず初期状態へ戻す。
            ResultText.Text = ReadFailedMessage;
            AppStatusText.Text = ReadFailedMessage;
            AppStatusText.Foreground = Brushes.DarkOrange;
            ReadButton.Content = "この PC を調べる";
        }
        finally
        {
            ProgressText.Visibility = Visibility.Collapsed;
            ReadButton.IsEnabled = true;
        }
    }


    /// <summary>調べ手順の 5 項目。</summary>
    private static readonly string[] StepNames = ["メモリ", "空き容量", "Windows の版", "CPU", "速さ"];
    private static readonly SolidColorBrush StepGreen = new(Color.FromRgb(29, 122, 77));
    private static readonly SolidColorBrush StepBlue = new(Color.FromRgb(29, 78, 216));
    private static readonly SolidColorBrush StepGray = new(Color.FromRgb(138, 147, 160));

    /// <summary>
    /// 各項目を調べ終わるたびの待ち時間。項目が 1 つ進むごとに画面を更新する間隔。
    /// テストでは TimeSpan.Zero にできる。
    /// </summary>
    internal static TimeSpan StepDelay { get; set; } = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Rebuilds the whole list on each call. Indexes below done get a green check, index current
    /// gets a bold blue arrow, and the rest stay gray. For example, ShowSteps(2, 2) checks items
    /// 1–2, highlights item 3 and sets the progress text to 3/5.
    /// </summary>
    private void ShowSteps(int done, int current)
    {
        StepsPanel.Children.Clear();
        for (int i = 0; i < StepNames.Length; i++)
        {
            // Index 4 is the speed step, the only one whose label carries the note about test
            // data.
            string label = (i + 1) + "　" + StepNames[i] +
                (i == 4 ? "（試験用のデータを使います。お客様のファイルには触れません）" : "");
            var line = new TextBlock { FontSize = 14, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
            if (i < done) { line.Text = "✓ " + label; line.Foreground = StepGreen; }
            else if (i == current) { line.Text = "▶ " + label; line.Foreground = StepBlue; line.FontWeight = FontWeights.Bold; }
            else { line.Text = "　 " + label; line.Foreground = StepGray; }
            // IDs A12-STEP-1 to A12-STEP-5 let UI automation find each line.
            AutomationProperties.SetAutomationId(line, "A12-STEP-" + (i + 1));
            StepsPanel.Children.Add(line);
        }
        StepsPanel.Children.Add(new TextBlock
        {
            Text = "結果は、5 つとも調べ終わってから出します。",
            FontSize = 12, Foreground = StepGray, Margin = new Thickness(0, 6, 0, 0)
        });
        // A negative current highlights nothing and leaves the progress text as it was.
        if (current >= 0) ProgressText.Text = "調べています（" + (current + 1) + "/5 " + StepNames[current] + "）";
    }

    private static async Task PauseAsync()
    {
        // With StepDelay at zero nothing is awaited, so tests run through the steps without
        // waiting.
        if (StepDelay > TimeSpan.Zero) await Task.Delay(StepDelay);
    }

    private async Task ReadAndShowAsync()
    {
        ReadHintText.Visibility = Visibility.Collapsed;
        VerdictCard.Visibility = Visibility.Collapsed;
        CheckedCard.Visibility = Visibility.Collapsed;
        DetailExpander.Visibility = Visibility.Collapsed;

        // 調べ手順を、1 項目ずつ進めて見せる。
        ProgressText.Visibility = Visibility.Visible;
        StepsPanel.Visibility = Visibility.Visible;
        ShowSteps(0, 0); await PauseAsync();
        // The single read runs on the UI thread after the first frame; if it throws, Read_Click's
        // catch restores the screen.
        readout = readPc();
        // The data is already read, so these frames only pace the display. After step 3, items 1–3
        // are checked and CPU is highlighted.
        for (int step = 1; step <= 3; step++) { ShowSteps(step, step); await PauseAsync(); }

        ResultText.Text = readout.ToDisplay(true, null);
        // The sample button follows only DiagnosticSupported, independent of AppOsSupported and
        // AutoMeasure.
        SampleButton.IsEnabled = readout.DiagnosticSupported;

        SampleResult? sample = null;
        // If any of the three conditions is false, sample stays null. The screen then shows the
        // Windows-only result with four items done.
        bool measure = AutoMeasure && readout.DiagnosticSupported && readout.AppOsSupported;
        if (measure)
        {
            ShowSteps(4, 4);
            CancelButton.Visibility = Visibility.Visible; CancelButton.IsEnabled = true; SampleButton.IsEnabled = false;
            // The source cancels by itself after 30 seconds. Storing it in cancellation lets
            // Cancel_Click end it sooner, and it is disposed when this block ends.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            cancellation = cts;
            // Any exception from the sample run becomes a 失敗 result with a fixed reason, so the
            // status, verdict and grid still render.
            try { sample = await Task.Run(() => SafeSample.Run(cts.Token)); }
            catch (Exception) { sample = new SampleResult { Code = "失敗", Reason = "動作の速さを確認できませんでした。" }; }
            finally { cancellation = null; CancelButton.IsEnabled = false; CancelButton.Visibility = Visibility.Collapsed; SampleButton.IsEnabled = true; }
            // Here sample is always non-null, either from the run or from the catch.
            ResultText.Text = readout.ToDisplay(false, sample) + "\n\n" + sample.ToDisplay();
        }

        StepsPanel.Children.Clear(); StepsPanel.Visibility = Visibility.Collapsed;
        ProgressText.Text = ""; ProgressText.Visibility = Visibility.Collapsed;
        ShowStatus(readout, sample);

        DoneText.Text = measure ? "5 つとも調べ終わりました（5/5）。" : "4 つを調べました。速さは、まだ調べていません。";
        // The grid gets this timestamp. The marker below takes its own DateTime.Now and gets
        // VersionText with its label prefix removed, for example A12.0930.A0017.
        ShowChecked(readout, sample, measure, DateTime.Now);
        // 印ファイルは速さの試験まで完了したときだけ書く。
        if (DiagnosticDoneMark.ShouldWrite(measure, sample))
            DiagnosticDoneMark.Write(
                DiagnosticDoneMark.ResolveUser(BrilevioHandoffReceiver.Current?.UserId, Environment.GetEnvironmentVariable(DiagnosticDoneMark.UserEnvName)),
                DateTime.Now, VersionText.Text.Replace("PC診断　版 ", ""));
        DetailExpander.Visibility = Visibility.Visible;
        ReadButton.Content = "もう一度調べる";
    }

    /// <summary>調べた日時と、調べた内容を残す表を出す。</summary>
    internal void ShowChecked(PcReadout pc, SampleResult? sample, bool measured, DateTime at)
    {
        CheckedGrid.Children.Clear();
        CheckedGrid.RowDefinitions.Clear();
        CheckedGrid.ColumnDefinitions.Clear();
        CheckedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        CheckedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // If nothing was measured, the text says not checked. A 完了 sample shows seconds with one
        // decimal, for example 1234 ms gives 1.2 秒, and anything under 100 ms gives a fixed
        // shorter-than phrase. Any other code shows its word with the reason in brackets, and
        // CodeWord receives "X" when sample is null.
        string sp = !measured ? "調べていません"
            : sample?.Code == "完了" ? (sample.ElapsedMs < 100 ? "0.1 秒より短い" : (sample.ElapsedMs / 1000.0).ToString("0.0") + " 秒")
            : SampleResult.CodeWord(sample?.Code ?? "X") + "（" + sample?.Reason + "）";
        // Each row is label, value and automation ID; the ID also picks out the speed row for its
        // warning colour.
        var rows = new[]
        {
            new[] { "メモリ", pc.Memory, "A12-CHECKED-MEMORY" },
            new[] { "空き容量（C ドライブ）", pc.Disk, "A12-CHECKED-DISK" },
            new[] { "Windows の版", pc.Os, "A12-CHECKED-OS" },
            new[] { "CPU", pc.Cpu, "A12-CHECKED-CPU" },
            new[] { "速さの試験", sp, "A12-CHECKED-SPEED" },
            new[] { "調べた日時", at.ToString("yyyy-MM-dd HH:mm"), "A12-CHECKED-AT" }
        };
        for (int i = 0; i < rows.Length; i++)
        {
            CheckedGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new TextBlock { Text = rows[i][0], FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(90, 100, 114)), Margin = new Thickness(0, 3, 8, 3) };
            // A value turns orange when it begins with 未確認, or, for the speed row only, when a
            // measured sample did not end as 完了.
            bool warn = rows[i][1].StartsWith("未確認", StringComparison.Ordinal)
                || (rows[i][2] == "A12-CHECKED-SPEED" && measured && sample?.Code != "完了");
            var value = new TextBlock
            {
                Text = rows[i][1], FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3),
                Foreground = warn ? Brushes.DarkOrange : new SolidColorBrush(Color.FromRgb(27, 36, 48))
            };
            AutomationProperties.SetAutomationId(value, rows[i][2]);
            Grid.SetRow(name, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
            CheckedGrid.Children.Add(name); CheckedGrid.Children.Add(value);
        }
        CheckedCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Checks an unconfirmed OS before support flags, so an OS string starting with 未確認 never shows
    /// the not-usable text. The sample line adds a reason only when one is present, prefixed with
    /// 理由 unless the code is 完了.
    /// </summary>
    internal void ShowStatus(PcReadout pc, SampleResult? sample = null)
    {
        StatusPanel.Visibility = Visibility.Collapsed;
        if (pc.Os.StartsWith("未確認", StringComparison.Ordinal))
        {
            AppStatusText.Text = "OS条件：確認できませんでした。ご利用不可と決定したわけではありません。";
            AppStatusText.Foreground = Brushes.DarkOrange;
        }
        else if (!pc.DiagnosticSupported || !pc.AppOsSupported)
        {
            AppStatusText.Text = "ご利用不可：IXVOFEN の各アプリの動作条件を満たしていません。";
            AppStatusText.Foreground = Brushes.Firebrick;
        }
        else
        {
            AppStatusText.Text = "OS条件：問題ありません。アプリの動作を保証するものではありません。";
            AppStatusText.Foreground = Brushes.DarkGreen;
        }
        UnknownStatusText.Text = pc.UnconfirmedCount == 0
            ? "未確認の項目：0 件"
            : "未確認の項目：" + pc.UnconfirmedCount + " 件。理由はそれぞれの項目の横に表示しています。未確認のみを理由にご利用不可とは判定しません。";
        SampleStatusText.Text = sample == null ? "動作確認：未実施"
            : "動作確認：" + SampleResult.CodeWord(sample.Code) + (string.IsNullOrWhiteSpace(sample.Reason) ? "" : (sample.Code == "完了" ? "。" : "。理由：") + sample.Reason);
        SampleStatusText.Foreground = sample?.Code == "完了" ? Brushes.DarkGreen : Brushes.DarkOrange;
        // The grade is matched by substring, with caution tested before sufficient and standard.
        // Any other grade falls to the not-confirmed text, and the line is hidden when no sample
        // exists.
        string perf = PerformanceGrade.Evaluate(pc, sample);
        PerformanceStatusText.Visibility = sample == null ? Visibility.Collapsed : Visibility.Visible;
        PerformanceStatusText.Text = perf.Contains("PC性能：注意が必要") ? "性能：注意が必要です。ご利用不可ではありませんが、ご利用になるかはお客様のご判断となります。"
            : perf.Contains("PC性能：十分") ? "性能：十分です。実際のアプリでの動作を保証するものではありません。"
            : perf.Contains("PC性能：標準的") ? "性能：標準的です。実際のアプリでの動作を保証するものではありません。"
            : "性能：確認できていません。測定できない項目だけでご利用不可とは判定しません。";
        PerformanceStatusText.Foreground = perf.Contains("PC性能：十分") || perf.Contains("PC性能：標準的") ? Brushes.DarkGreen : Brushes.DarkOrange;
        ShowVerdict(pc, sample, perf);
    }

    /// <summary>大きな判定（✓ / ⚠ / ✕）と理由（非技術者向けの平易な一文）を表示する。</summary>
    private void ShowVerdict(PcReadout pc, SampleResult? sample, string grade)
    {
        // Cases are tested in order: unknown OS, unsupported, no sample yet, caution grade,
        // sufficient or standard grade. Last comes a supported OS whose grade matched none of
        // those texts.
        VerdictCard.Visibility = Visibility.Visible;
        if (pc.Os.StartsWith("未確認", StringComparison.Ordinal))
        {
            VerdictText.Text = "⚠ この PC の Windows の版を確認できませんでした";
            VerdictText.Foreground = Brushes.DarkOrange;
            // The sentence pointing to the question button is added only when a handoff session is
            // present.
            VerdictReason.Text = UnknownOsGuidance(BrilevioHandoffReceiver.Current != null);
        }
        else if (!pc.DiagnosticSupported || !pc.AppOsSupported)
        {
            VerdictText.Text = "✕ この PC では IXVOFEN をご利用いただけません";
            VerdictText.Foreground = Brushes.Firebrick;
            VerdictReason.Text = "IXVOFEN のご利用には Windows 10 以降が必要です。この PC は「" + pc.Os + "」です。";
        }
        else if (sample == null)
        {
            VerdictText.Text = "✓ Windows は動作条件を満たしています";
            VerdictText.Foreground = Brushes.DarkGreen;
            VerdictReason.Text = AutoMeasure ? "続けて動作の速さを確認しています…" : "";
        }
        else if (grade.Contains("PC性能：注意が必要"))
        {
            VerdictText.Text = "⚠ IXVOFEN はご利用いただけますが、動作が遅くなる場合があります";
            VerdictText.Foreground = Brushes.DarkOrange;
            VerdictReason.Text = "この PC は処理速度やメモリに余裕が少ない状態です。ほかのアプリを閉じてご利用いただくか、新しい PC のご検討をおすすめします。";
        }
        else if (grade.Contains("PC性能：十分") || grade.Contains("PC性能：標準的"))
        {
            VerdictText.Text = "✓ IXVOFEN のアプリのご利用が可能です";
            VerdictText.Foreground = Brushes.DarkGreen;
            VerdictReason.Text = grade.Contains("PC性能：十分") ? "動作の速さも十分です。" : "標準的な速さでご利用いただけます。";
        }
        else
        {
            VerdictText.Text = "✓ Windows は動作条件を満たしています（速さは確認できませんでした）";
            VerdictText.Foreground = Brushes.DarkGreen;
            VerdictReason.Text = "もう一度「この PC を調べる」を押すと、速さを確認し直します。";
        }
    }

    private async void Sample_Click(object sender, RoutedEventArgs e)
    {
        // A sample needs a stored readout, so nothing happens before the first read.
        if (readout == null) return;
        var preview = createPreview();
        preview.Owner = this;
        // Only a DialogResult of true starts the sample; closing or cancelling the preview returns
        // with the screen unchanged.
        if (preview.ShowDialog() != true) return;
        SampleButton.IsEnabled = false; CancelButton.IsEnabled = true;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        cancellation = cts;
        try
        {
            var sample = await Task.Run(() => SafeSample.Run(cts.Token));
            ResultText.Text = readout.ToDisplay(false, sample) + "\n\n" + sample.ToDisplay();
            ShowStatus(readout, sample);
        }
        catch (Exception)
        {
            // A thrown exception is shown as a 失敗 result, so ShowStatus and the verdict still
            // update.
            var failed = new SampleResult { Code = "失敗", Reason = "動作確認の処理に失敗しました。この結果だけでご利用不可とは判定しません。" };
            ResultText.Text = readout.ToDisplay(false, failed) + "\n\n" + failed.ToDisplay();
            ShowStatus(readout, failed);
        }
        finally { cancellation = null; CancelButton.IsEnabled = false; SampleButton.IsEnabled = true; }
    }

    /// <summary>
    /// Only signals the token; the sample run decides when to stop, after which the awaiting
    /// handler resumes.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => cancellation?.Cancel();

    /// <summary>
    /// The extra sentence about the question button is added only when a question channel exists.
    /// </summary>
    internal static string UnknownOsGuidance(bool questionAvailable) => "もう一度「この PC を調べる」を押してください。" + (questionAvailable ? "改善しない場合は、「質問」からお知らせください。" : "");

    /// <summary>「利用方法」ダイアログの本文。</summary>
    internal static string HelpText(bool questionAvailable) =>
        "PC診断の利用方法\n\n" +
        "1. 「この PC を調べる」を押してください。\n" +
        "2. 数秒から1分ほどお待ちください（Windows・メモリ・空き容量・動作の速さを確認します）。\n" +
        "3. 結果が画面に表示されます。\n" +
        "   ✓ IXVOFEN のアプリのご利用が可能です … そのまま IXVOFEN をお使いください。\n" +
        "   ⚠ 動作が遅くなる場合があります … ほかのアプリを閉じるか、新しい PC のご検討をおすすめします。\n" +
        "   ✕ ご利用いただけません … Windows 10 以降の PC が必要です。\n\n" +
        "・お客様のファイルや設定には触れません。結果を外部へ送信することもありません。\n" +
        "・判定の理由は「くわしく（PC の情報）」からご確認いただけます。\n" +
        (questionAvailable ? "・ご不明な点は「質問」からお知らせください。\n" : "") +
        "\n【免責事項】\n" +
        "1. 本アプリ（PC診断）は、NWSAIにご登録いただいたお客様に無料でご提供するものです。\n" +
        "2. 本アプリは、パソコンの情報（Windowsの種類、メモリ、空き容量など）を確認し、試験用のデータを使って短い動作確認を行います。お客様のファイルや設定を変更することはありません。\n" +
        "3. 診断で確認したパソコンの情報は、このパソコンの画面に表示するだけで、当社を含む外部へ送信・保存することはありません" +
        (questionAvailable ? "（［質問］でお客様が入力して送信された内容を除きます）" : "") + "。\n" +
        "4. 診断の結果は目安です。NWSAIの各アプリの動作を保証するものではありません。\n" +
        "5. 本アプリのご利用、または診断結果をもとにしたご判断により生じたパソコンの故障・データの消失その他の損害について、当社は補償いたしかねます。\n" +
        "6. 大切なデータは、ご利用前にバックアップをお取りください。\n" +
        "7. 本アプリは、予告なく内容を変更し、または提供を終了する場合があります。\n\n株式会社サンプルシステムズ";

    /// <summary>
    /// Questions count as available whenever the handoff receiver holds a current session. With no
    /// session, the help text drops the question line and the exception clause in item 3 of the
    /// notice.
    /// </summary>
    private void Help_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show(this, HelpText(BrilevioHandoffReceiver.Current != null), "PC診断｜利用方法", MessageBoxButton.OK, MessageBoxImage.Information);

}
