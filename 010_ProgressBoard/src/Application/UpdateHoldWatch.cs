/*
 * Polls the server for an update hold on non-admin desktops, shows a self-closing notice, and
 * shapes the exit notice once a hold has been seen. Start creates one DispatcherTimer whose ticks
 * call AskAsync, which parses the reply with ReadHold and ReadCloseAt. Each tick records HoldSeen
 * and LastCloseAt in static state. ShowExitNoticeAndWait, ExitDelayFor and ExitMessage read that
 * state later. BuildNotice builds both kinds of notice window, and each window counts down on its
 * own timer.
 */
namespace ProgressBoard.Application;

using System.Globalization;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Controls;
using System.Windows.Threading;

// クライアント側で「アップデート開始」待機（admin 操作）をサーバーに問い合わせ、
// admin でないデスクトップに案内を表示する。案内は約1分後に自動で閉じる。
//
// 通信できない・想定外のレスポンスの場合は何もしない（事実のない案内を出さない）。
//
// POST api/v3/desktop/session-state の返答
// body = {"updateHold":true|false, "updateHoldCloseAtUtc":"ISO UTC"}。
public static class UpdateHoldWatch
{
    public const string StatePath = "api/v3/desktop/session-state";

    /// <summary>
    /// The single polling timer; while it is non-null, further Start calls return early.
    /// </summary>
    private static DispatcherTimer? timer;
    /// <summary>
    /// True once the current run of holding answers has been warned about; any answer that is not
    /// true clears it.
    /// </summary>
    private static bool warned;

    /// <summary>
    /// Latches to true on the first holding answer and is only cleared by ResetForTest.
    /// </summary>
    public static bool HoldSeen { get; private set; }

    /// <summary>
    /// Holding is null when the body could not be read; CloseAt is null when no usable deadline was
    /// sent.
    /// </summary>
    public sealed record HoldAnswer(bool? Holding, DateTimeOffset? CloseAt);

    /// <summary>
    /// Math.Max keeps a tick that overshoots zero from displaying a negative count.
    /// </summary>
    public static string CountdownText(int remaining) =>
        $"{Math.Max(0, remaining)} 秒後に閉じます。［OK］で小窓だけ閉じます。";

    // true/false だけを返答の正本とする。それ以外（欠落・null・文字列）は読めなかったことにする。
    public static bool? ReadHold(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The Object check comes first because TryGetProperty throws on a non-object root such
            // as an array.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("updateHold", out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? value.GetBoolean()
                    : null;
        }
        catch (JsonException) { return null; }
    }

    // サーバーの締切案内（updateHoldCloseAtUtc）。読めないなら null。
    public static DateTimeOffset? ReadCloseAt(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A timestamp without an offset is taken as UTC, and any offset is normalized to
            // +00:00.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("updateHoldCloseAtUtc", out var value)
                && value.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
                    ? at
                    : null;
        }
        catch (JsonException) { return null; }
    }

    // サーバーの締切までの残り秒数（5〜600 秒）。案内が読めないときは CloseDelay（60 秒）。
    public static int SecondsToCount(DateTimeOffset? closeAt, DateTimeOffset now) =>
        closeAt is { } at ? (int)Math.Clamp((at - now).TotalSeconds, 5, 600) : (int)CloseDelay.TotalSeconds;

    // 連続する admin でないデスクトップ区間で案内済みなら再び案内しない。
    public static bool ShouldWarn(bool? holding, bool isAdmin, bool alreadyWarned) =>
        holding == true && !isAdmin && !alreadyWarned;

    /// <summary>
    /// Returns null on a non-success status or on any of the listed exceptions. Otherwise it
    /// returns an answer whose two fields may each be null independently.
    /// </summary>
    public static async Task<HoldAnswer?> AskAsync(
        string serverUrl, string handle, CancellationToken cancel)
    {
        try
        {
            using var http = new HttpClient
            {
                BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(5),
            };
            // PostAsJsonAsync uses web serializer defaults, so the property is sent camel-cased as
            // "handle".
            using var response = await http.PostAsJsonAsync(StatePath, new { Handle = handle }, cancel);
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsStringAsync(cancel);
            return new HoldAnswer(ReadHold(body), ReadCloseAt(body));
        }
        catch (Exception exception) when (exception is
            HttpRequestException or TaskCanceledException or InvalidOperationException
            or UriFormatException or IOException)
        {
            return null;
        }
    }

    // 最初は FirstPollDelay 後、以降は PollInterval ごとにサーバーへ問い合わせ、
    // アップデート待機中なら一度だけ案内を表示する。admin は対象に含めない。
    public static void Start(string serverUrl, string handle, bool isAdmin)
    {
        if (isAdmin || timer is not null
            || string.IsNullOrWhiteSpace(serverUrl)
            || string.IsNullOrWhiteSpace(handle)) return;

        // The first tick comes after FirstPollDelay, which is 5 s by default.
        timer = new DispatcherTimer { Interval = FirstPollDelay };
        timer.Tick += async (_, _) =>
        {
            // From the first tick on, polls come every PollInterval.
            timer.Interval = PollInterval;
            var answer = await AskAsync(serverUrl, handle, CancellationToken.None);
            var holding = answer?.Holding;
            // A deadline only ever overwrites LastCloseAt. An answer without one keeps the
            // previous value for ExitDelayFor.
            if (answer?.CloseAt is { } closeAt) LastCloseAt = closeAt;
            if (holding == true) HoldSeen = true;
            // A false, unreadable or failed answer ends the run, so the next true answer warns
            // again.
            if (holding != true)
            {
                warned = false;
                return;
            }

            // Start has already rejected admins, so this check reduces to "not yet warned in this
            // run".
            if (!ShouldWarn(holding, isAdmin, warned)) return;
            // The flag is set before showing, so a notice that fails to appear still counts as
            // warned.
            warned = true;

            // サーバーが締切（updateHoldCloseAtUtc）を案内した場合は出さない。
            // 締切の案内がないときだけ自前の案内を表示する。
            if (!ShouldShowOwnNotice(answer?.CloseAt))
            {
                return;
            }

            try
            {
                // Passing null makes the count CloseDelay (60 s by default). With a 1 s tick, the
                // window closes after about 60 ticks.
                var notice = BuildNotice(ClosingText, NoticeTitle,
                    SecondsToCount(null, DateTimeOffset.UtcNow), TimeSpan.FromSeconds(1));
                // Show is non-modal, so the tick handler finishes at once.
                notice.Show();
            }
            catch (Exception)
            {
                // 案内の表示失敗で運用を止めない。
            }
        };
        timer.Start();
    }

    public static bool ShouldShowOwnNotice(DateTimeOffset? closeAt) => closeAt is null;

    // 終了案内を表示し、閉じられるまで待つ。アップデート待機を見た後はカウントダウンを出さない。
    public static void ShowExitNoticeAndWait(string message, string title,
        TimeSpan? delay = null, TimeSpan? tick = null)
    {
        // HoldSeen is read once so the delay and the countdown visibility agree.
        var update = HoldSeen;
        var notice = BuildNotice(
            message,
            title,
            (int)(delay ?? ExitDelayFor(update)).TotalSeconds,
            tick ?? TimeSpan.FromSeconds(1),
            showCountdown: !update);
        // PushFrame runs a nested message loop until Closed clears Continue. The caller is blocked
        // while the window stays responsive.
        var frame = new DispatcherFrame();
        notice.Closed += (_, _) => frame.Continue = false;
        notice.Show();
        Dispatcher.PushFrame(frame);
    }

    // --- 共通の案内ウィンドウ -----------------------------
    // 秒数が尽きるか［OK］を押すと閉じる。
    public static Window BuildNotice(string message, string title, int seconds, TimeSpan tick, bool showCountdown = true)
    {
        var panel = new StackPanel { Margin = new Thickness(20) };
        var body = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            MaxWidth = 520,
        };
        AutomationProperties.SetAutomationId(body, "A03-UPDATE-NOTICE-TEXT");
        panel.Children.Add(body);
        var countdown = new TextBlock
        {
            Text = CountdownText(seconds),
            FontSize = 13,
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = showCountdown ? Visibility.Visible : Visibility.Collapsed,
        };
        countdown.SetResourceReference(TextBlock.ForegroundProperty, "WarnInk");
        AutomationProperties.SetAutomationId(countdown, "A03-UPDATE-NOTICE-COUNTDOWN");
        panel.Children.Add(countdown);
        // IsDefault and IsCancel let both Enter and Esc trigger OK.
        var ok = new Button
        {
            Content = "OK",
            MinWidth = 96,
            Padding = new Thickness(16, 6, 16, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            IsDefault = true,
            IsCancel = true,
            Margin = new Thickness(0, 16, 0, 0),
        };
        ok.SetResourceReference(FrameworkElement.StyleProperty, "BrilevioButtonPrimary");
        AutomationProperties.SetAutomationId(ok, "A03-UPDATE-NOTICE-OK");
        panel.Children.Add(ok);
        var window = new Window
        {
            Title = title,
            MinWidth = 380,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true,
            ShowActivated = true,
            ShowInTaskbar = true,
            Content = BrandBand.WithSmall(panel, title),
        };
        window.SetResourceReference(Control.BackgroundProperty, "PageBg");

        // The handler captures and decrements remaining. With seconds 60 and a 1 s tick, the
        // window closes on the 60th tick. A start at 0 closes on the first tick, and the text
        // shows 0.
        var remaining = seconds;
        var clock = new DispatcherTimer { Interval = tick };
        clock.Tick += (_, _) =>
        {
            remaining -= 1;
            countdown.Text = CountdownText(remaining);
            if (remaining <= 0)
            {
                clock.Stop();
                // Close is called only while the window is still shown.
                if (window.IsVisible) window.Close();
            }
        };
        // The clock stops whichever way the window closes, so it does not keep ticking.
        window.Closed += (_, _) => clock.Stop();
        ok.Click += (_, _) => window.Close();
        // The countdown starts when the window loads, not when it is built.
        window.Loaded += (_, _) =>
        {
            clock.Start();
            window.Activate();
        };
        return window;
    }

    // アップデート時はサーバーの締切+7 秒までの残り（1〜5 秒）、締切不明なら 5 秒。
    // それ以外は ExitNoticeDelay。
    public static TimeSpan ExitDelayFor(bool update) =>
        ExitDelayFor(update, LastCloseAt, DateTimeOffset.UtcNow);

    /// <summary>
    /// Worked cases for an update: a deadline 2 s ahead gives 9 s, clamped to 5 s. A deadline 5 s
    /// past gives 2 s. A deadline 10 s past gives -3 s, raised to 1 s.
    /// </summary>
    public static TimeSpan ExitDelayFor(bool update, DateTimeOffset? closeAt, DateTimeOffset now) =>
        update
            ? (closeAt is { } at
                ? TimeSpan.FromSeconds(Math.Clamp((at.AddSeconds(7) - now).TotalSeconds, 1, 5))
                : TimeSpan.FromSeconds(5))
            : ExitNoticeDelay;

    // サーバーの締切（updateHoldCloseAtUtc）。アップデート終了待ちと定期ポーリングで共有する。
    public static DateTimeOffset? LastCloseAt { get; private set; }

    public const string NoticeTitle = "アップデート";

    public const string ClosingText =
        "アップデートのため、プロジェクト管理を閉じます。入力中の物は保存してください。";

    // アップデート待機を見た後は専用の終了文言を返す。
    public static string ExitMessage(string fallback, string reason) => HoldSeen
        ? ExitTextForUpdate
        : fallback;

    public const string ExitTextForUpdate =
        "アップデートのため、プロジェクト管理を閉じました。管理者が「完了」を押すまで、"
        + "プロジェクト管理は開けません。入力中の内容は保存されていない場合があります。";

    /// <summary>
    /// The timer is stopped and dropped so Start can run again.
    /// </summary>
    public static void ResetForTest(bool holdSeen = false, DateTimeOffset? closeAt = null)
    {
        HoldSeen = holdSeen;
        LastCloseAt = closeAt;
        warned = false;
        timer?.Stop();
        timer = null;
    }

    // テストから置き換えられる。
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Sets how long the notice from the polling tick counts down.
    /// </summary>
    public static TimeSpan CloseDelay { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Sets the exit notice length when no hold has been seen.
    /// </summary>
    public static TimeSpan ExitNoticeDelay { get; set; } = TimeSpan.FromSeconds(15);
    public static TimeSpan FirstPollDelay { get; set; } = TimeSpan.FromSeconds(5);
}
