/*
 * Watches for a server warning that the session will be logged out for inactivity, and saves each
 * open screen's unsaved input as a draft before the app closes. A dispatcher timer polls the
 * server about every ten seconds through TickAsync. When a new deadline arrives and every draft is
 * saved, TickAsync writes a ready file and shows a countdown, and a second timer calls
 * CloseTimeReachedAsync at the deadline. If any screen's input cannot be kept as a draft, the app
 * stays open, the server is told, and that screen is brought forward. If the warning is withdrawn,
 * the countdown stops and the drafts made for it are discarded.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace ProgressBoard.Application;

/// <summary>サーバからの再ログイン予告を受けて、下書きを残してから閉じる指示（F3 / M-30-F）。
/// サーバはアクセスの記録からしか時間を測れない。アプリの表示の有無は知らないので、
/// こちらは 10 秒ごとに予告を聞きに行く。書きかけが残っているかはこちらにしかわからない。
/// 書きかけを捨てずに残すまでが仕事。</summary>
public sealed class ReloginWatch
{
    /// <summary>
    /// Both paths are relative and get appended to the server base address built in AskServerAsync
    /// and SendCancelAsync.
    /// </summary>
    public const string StatePath = "api/v3/desktop/session-state";
    public const string CancelPath = "api/v3/desktop/relogin-cancel";
    /// <summary>再ログインの用意ファイル名</summary>
    public const string ReadyFileName = "再ログインの用意.json";
    /// <summary>サーバから返るときの reason の値</summary>
    public const string ReasonIdle = "idle-90";

    /// <summary>F3 本文 §7 の文言</summary>
    public const string NoticeTitle = "ログアウトのお知らせ";
    public const string NoticeText =
        "1 時間半お使いがなかったため、まもなくログアウトします。書きかけの物を保存してください"
        + "（タスクと基本情報の書きかけは下書きに残します）。";
    public const string KeepOpenText =
        "保存していない入力があるため、ログアウトを止めました。この画面で保存してから閉じてください。";
    public const string ExitText =
        "1 時間半お使いがなかったため、ログアウトしました。タスクと基本情報の書きかけは下書きに残しています。"
        + "デスクトップの「IXVOFEN」からログインし直してください。";

    /// <summary>サーバに聞く。要求・回答は注入で、テストから外部通信を切り離す（Q-J2）</summary>
    private readonly Func<CancellationToken, Task<Answer?>> ask;
    /// <summary>閉じずに残すとき、サーバへ記録を残す（M-30-F §5）</summary>
    private readonly Func<CancellationToken, Task<bool>> sendCancel;
    /// <summary>
    /// An injectable clock, so the seconds left can be computed against a fixed time in tests.
    /// </summary>
    private readonly Func<DateTimeOffset> utcNow;
    /// <summary>
    /// The countdown notice currently on screen, if any. It is closed before a new one is shown and
    /// whenever the countdown stops or the app closes.
    /// </summary>
    private Window? notice;

    public ReloginWatch(Func<CancellationToken, Task<Answer?>> ask,
                        Func<CancellationToken, Task<bool>> sendCancel,
                        Func<DateTimeOffset>? utcNow = null)
    {
        this.ask = ask;
        this.sendCancel = sendCancel;
        // Without an injected clock, the system UTC time is used.
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>再ログインの用意ファイルを置く場所</summary>
    public Func<string> ReadyFolder { get; set; } = () => Path.Combine(A03LocalUserData.Root(), "IXVOFEN");

    /// <summary>下書きに残す手段を持たないのに、未保存の入力がある画面</summary>
    public Func<IReadOnlyList<Window>> UndraftableDirtyWindows { get; set; } = DefaultUndraftableDirtyWindows;

    /// <summary>下書きに残す対象の画面（既定は登録名簿）</summary>
    public Func<IReadOnlyList<IDraftable>> Draftables { get; set; } = () => Registered;

    /// <summary>おしらせで残り秒数を知らせる（F3 §7.1）。出した窓を返す（出せなければ null）</summary>
    public Func<int, Window?> ShowNotice { get; set; } = seconds =>
    {
        try
        {
            var w = UpdateHoldWatch.BuildNotice(NoticeText + "", NoticeTitle, seconds, TimeSpan.FromSeconds(1), showCountdown: true);
            w.Show();
            return w;
        }
        catch (Exception) { return null; }
    };

    /// <summary>下書きに残せなかったとき、書きかけのある画面を見せて残す（F3 §5.1）</summary>
    public Action<Window?> ShowKeepOpen { get; set; } = window =>
    {
        try
        {
            if (window is not null)
            {
                // A minimized window is restored first so that activating it actually brings it
                // into view.
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Activate();
            }
            // The box is owned by the screen only when that screen is visible; otherwise an
            // ownerless box is shown.
            if (window is not null && window.IsVisible)
                MessageBox.Show(window, KeepOpenText, NoticeTitle,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(KeepOpenText, NoticeTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception) { }
    };

    public Action Shutdown { get; set; } = () =>
    {
        // Seen is set before shutdown so that ExitMessage, called while closing, can choose the
        // inactivity text.
        Seen = true;
        System.Windows.Application.Current?.Shutdown();
    };

    /// <summary>直近の予告への対処（"saved" / "failed"、予告が無ければ空）</summary>
    public string LastResult { get; private set; } = "";

    /// <summary>この監視でアプリを閉じた。閉じるときの文言（F3 §7.3）に使う</summary>
    public static bool Seen { get; private set; }

    /// <summary>今の予告の締め切り。同じ締め切りならそろえ直さない（F3 §5.2）</summary>
    public DateTimeOffset? PendingAt { get; private set; }

    /// <summary>閉じずに残した記録をサーバへ送れていない。届くまで次の TickAsync で送り直す</summary>
    public bool CancelPending { get; private set; }

    /// <summary>閉じる処理へ進んだ</summary>
    public bool Closed { get; private set; }

    /// <summary>10 秒に 1 回呼ぶ。予告を聞き、新しい締め切りなら下書きをそろえ、用意ファイルを書き、おしらせを出す</summary>
    public async Task TickAsync(CancellationToken cancel = default)
    {
        if (Closed) return;

        // 閉じずに残した記録をまだ届けられていなければ送り直す（M-30-F §5）
        if (CancelPending && await TrySendCancel(cancel)) CancelPending = false;

        var answer = await ask(cancel);
        // A null answer means the server could not be reached, not that the warning was withdrawn.
        // The pending deadline and its notice are kept.
        if (answer is null) return; // 不達のうちは前回までの予告で待つ
        // A readable answer with no deadline means there is no warning, or it was withdrawn.
        if (answer.At is null)
        {
            StopCountdown();
            return;
        }
        // Repeated polls that return the same deadline do nothing, so drafts are not saved again
        // and the notice is not restarted.
        if (PendingAt == answer.At) return; // 同じ予告。そろえ直さない（F3 §5.2）
        PendingAt = answer.At;

        // The drafts are prepared before the ready file is written, so the file records whether
        // saving succeeded.
        var prepared = PrepareDrafts(out var failedWindow);
        WriteReady(answer.At.Value, prepared);
        if (!prepared)
        {
            // 下書きに残せない物があるので閉じずに残す（F3 §5.1）
            LastResult = "failed";
            var sent = await TrySendCancel(cancel); // 閉じずに残ったことをサーバへ（M-30-F §5）
            CancelPending = !sent;
            ShowKeepOpen(failedWindow);
            return;
        }

        LastResult = "saved";
        // The seconds left are rounded up: a deadline 30.2 s away gives 31. A deadline already
        // reached or passed gives 0 or less and closes at once.
        var seconds = (int)Math.Ceiling((answer.At.Value - utcNow()).TotalSeconds);
        if (seconds <= 0) { await CloseTimeReachedAsync(cancel); return; }
        notice?.Close();
        notice = ShowNotice(seconds);
    }

    /// <summary>締め切りに達したときの処理。書きかけを下書きに残して閉じる — 残し切れなければ閉じずに残す</summary>
    public async Task CloseTimeReachedAsync(CancellationToken cancel = default)
    {
        // Runs only while a deadline is pending whose drafts were all saved. After a failure, or
        // once closed, later timer firings do nothing.
        if (Closed || PendingAt is null || LastResult != "saved") return;

        // もう一回聞いて、予告が取り下げられたか締め切りが動いていれば待つのをやめる（F3 §5.3）
        var answer = await ask(cancel);
        if (answer is null) return; // 不達
        // The answer has no deadline or a different one, so the warning was withdrawn or moved.
        // Stopping clears PendingAt, so the next tick treats any deadline as new.
        if (answer.At != PendingAt) { StopCountdown(); return; }

        // The drafts are saved again because the user may have typed more during the countdown.
        if (!PrepareDrafts(out var failedWindow))
        {
            LastResult = "failed";
            WriteReady(answer.At.Value, false);
            // 閉じずに残ったことをサーバへ（F3 §5.1）
            var sent = await TrySendCancel(cancel);
            CancelPending = !sent;
            notice?.Close(); notice = null;
            ShowKeepOpen(failedWindow);
            return;
        }
        WriteReady(answer.At.Value, true);

        // Each draftable gets its cleanup call. A throwing screen does not stop the others or the
        // shutdown.
        foreach (var d in Draftables())
        {
            try { d.PrepareClose(); }
            catch (Exception) { }
        }

        notice?.Close(); notice = null;
        Closed = true;
        Shutdown(); // F3 §5.3
    }

    /// <summary>
    /// Clears the warning state, and discards drafts only when a deadline had been pending, since
    /// only then were drafts made for it.
    /// </summary>
    private void StopCountdown()
    {
        notice?.Close();
        notice = null;
        // 予告が取り下げられた＝延長された（F3 §5.3）。そろえて残した下書きは取り下げる
        if (PendingAt is not null)
        {
            foreach (var d in Draftables())
            {
                try { d.DiscardDraft(); }
                catch (Exception) { }
            }
        }
        PendingAt = null;
        LastResult = "";
    }

    /// <returns>サーバが受け付けたら true。送れなかったときも false</returns>
    private async Task<bool> TrySendCancel(CancellationToken cancel)
    {
        // Exceptions from the injected sender count as not sent, so the report is retried on the
        // next tick.
        try { return await sendCancel(cancel); }
        catch (Exception) { return false; }
    }

    /// <summary>開いている画面の書きかけを下書きに残す（F3 §6）。1 つでも残せなかったら false と最初のその画面を返す</summary>
    public bool PrepareDrafts(out Window? failedWindow)
    {
        failedWindow = null;
        var ok = true;
        // The loop continues past failures so that every screen gets its chance to save.
        // failedWindow keeps only the first screen that failed.
        foreach (var d in Draftables())
        {
            try
            {
                // Screens without unsaved input are skipped and count as success.
                if (!d.HasUnsaved) continue;
                if (d.TrySaveDraft(out _)) continue;
                ok = false;
                failedWindow ??= d.Window;
            }
            catch (Exception)
            {
                ok = false;
                failedWindow ??= d.Window;
            }
        }

        // 下書きに残す手段を持たない未保存の画面は残せていないとみなす（F3 §5.1）
        foreach (var w in UndraftableDirtyWindows())
        {
            ok = false;
            failedWindow ??= w;
        }
        return ok;
    }

    /// <returns>登録名簿に載った画面のスナップショット</returns>
    public static IReadOnlyList<IDraftable> Registered { get { lock (registered) return registered.ToList(); } }

    /// <summary>
    /// Writes the deadline and the save result as JSON. The file is written to a .tmp file and then
    /// moved over the real one, so a reader never sees a half-written file. Any failure is ignored.
    /// </summary>
    public void WriteReady(DateTimeOffset at, bool saved)
    {
        try
        {
            var dir = ReadyFolder();
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, ReadyFileName);
            var tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(new
            {
                reloginAtUtc = at.UtcDateTime.ToString("o"),
                result = saved ? "saved" : "failed",
                writtenAtUtc = utcNow().UtcDateTime.ToString("o"),
            }), new UTF8Encoding(false));
            System.IO.File.Move(tmp, path, overwrite: true);
        }
        catch (Exception) { }
    }

    /// <summary>書きかけを下書きに残せる画面の部品（F3 §8.1）</summary>
    public interface IDraftable
    {
        Window Window { get; }
        bool HasUnsaved { get; }
        bool TrySaveDraft(out string error);
        /// <summary>締め切りに間に合って閉じる前の後始末</summary>
        void PrepareClose();
        /// <summary>予告の取り下げのあと。そろえて残した下書きを取り下げる（F3 §5.3）</summary>
        void DiscardDraft();
    }

    /// <summary>
    /// Shared by every instance; each access locks on this list.
    /// </summary>
    private static readonly List<IDraftable> registered = new();

    /// <summary>画面を登録名簿に載せる（重複は無視）。閉じるときは Unregister で外す</summary>
    public static void Register(IDraftable d) { lock (registered) { if (!registered.Contains(d)) registered.Add(d); } }

    /// <summary>窓を閉じたときの登録外し（冪等）</summary>
    public static void Unregister(IDraftable d) { lock (registered) registered.Remove(d); }

    /// <summary>未保存を持ちながら登録されていない開いた画面。残し方を持たない画面として残せていない扱い</summary>
    private static IReadOnlyList<Window> DefaultUndraftableDirtyWindows()
    {
        var list = new List<Window>();
        var app = System.Windows.Application.Current;
        if (app is null) return list;
        // Registered screens are excluded here because PrepareDrafts already handles them.
        var hasRegistered = Registered.Select(x => x.Window).ToHashSet();
        foreach (Window w in app.Windows)
        {
            if (hasRegistered.Contains(w)) continue;
            // Only these two window kinds are checked for unsaved input; any other unregistered
            // window counts as clean.
            var dirty = w is PartnerWindow pw ? pw.HasUnsavedChanges
                      : w is Kaishitsu.KaishitsuWindowChrome.IDirtyScreen kw ? kw.HasUnsavedChanges
                      : false;
            if (dirty) list.Add(w);
        }
        return list;
    }

    /// <summary>
    /// One watcher and its two timers per process. Start fills these once.
    /// </summary>
    private static ReloginWatch? running;
    private static DispatcherTimer? timer;
    private static DispatcherTimer? closeTimer;

    /// <summary>締め切りの時刻に CloseTimeReachedAsync を呼ぶタイマーを仕掛ける（F3 §5.3）</summary>
    private static void ArmCloseTimer(DateTimeOffset at)
    {
        closeTimer?.Stop();
        // Uses the system clock, not the injected one. A deadline already past gives a zero
        // interval, so the timer fires on the next dispatcher pass.
        var due = at - DateTimeOffset.UtcNow;
        if (due < TimeSpan.Zero) due = TimeSpan.Zero;
        closeTimer = new DispatcherTimer { Interval = due };
        closeTimer.Tick += async (_, _) =>
        {
            // Stopped first so that the timer does not fire again while this call is running.
            closeTimer!.Stop();
            // The close attempt can end without closing if the server is unreachable, the deadline
            // moved, or saving failed.
            await running!.CloseTimeReachedAsync();
            // 不達で閉じられなかったときは、同じ締め切りのまま PollInterval 後にもう一度試す
            if (!running.Closed && running.PendingAt == at && running.LastResult == "saved")
            {
                closeTimer.Interval = PollInterval;
                closeTimer.Start();
            }
        };
        closeTimer.Start();
    }

    /// <summary>聞きに行く間隔（既定 10 秒）</summary>
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>サーバへ予告を聞きに行く監視を始める（一度だけ）</summary>
    public static void Start(string serverUrl, string handle)
    {
        // A second Start call, or an empty URL or handle, does nothing.
        if (running is not null
            || string.IsNullOrWhiteSpace(serverUrl)
            || string.IsNullOrWhiteSpace(handle)) return;
        running = new ReloginWatch(c => AskServerAsync(serverUrl, handle, c), c => SendCancelAsync(serverUrl, handle, c));
        // After the first tick, the interval is switched to PollInterval inside the handler.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) }; // 最初の 1 回だけ短く、以降 PollInterval（10 秒）
        timer.Tick += async (_, _) =>
        {
            timer!.Interval = PollInterval;
            // 新しい締め切りで下書きが残せたときだけ、締め切りのタイマーを仕掛ける（F3 §5.1・§5.3）
            var before = running!.PendingAt;
            await running.TickAsync();
            if (running.PendingAt is { } at && running.LastResult == "saved" && at != before) ArmCloseTimer(at);
        };
        timer.Start();
    }

    private static async Task<Answer?> AskServerAsync(string serverUrl, string handle, CancellationToken cancel)
    {
        try
        {
            // A new client with a five-second timeout is made for each call. Trimming and
            // re-adding one slash keeps any path in the server URL, so the relative StatePath is
            // appended to it.
            using var http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(5) };
            using var r = await http.PostAsJsonAsync(StatePath, new { handle }, cancel);
            // An error status is treated like an unreachable server: the method returns null, not
            // an empty answer.
            if (!r.IsSuccessStatusCode) return null;
            return Read(await r.Content.ReadAsStringAsync(cancel));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                      or InvalidOperationException or UriFormatException
                                      or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// At is the logout deadline in UTC; null means no warning is pending.
    /// </summary>
    public sealed record Answer(DateTimeOffset? At, string? Reason);

    /// <summary>この監視で閉じたときは ExitText、そうでなければ fallback を返す（F3 §7.3）</summary>
    public static string ExitMessage(string fallback) => Seen ? ExitText : fallback;

    /// <summary>サーバの回答を読む。読めないときは予告なしとして扱う（Q-J2）</summary>
    public static Answer Read(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // JSON that is not an object means no warning.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return new Answer(null, null);
            DateTimeOffset? at = null;
            // A missing, non-string or unparsable timestamp leaves At null, which TickAsync treats
            // as a withdrawn warning. A timestamp with no offset is read as UTC.
            if (doc.RootElement.TryGetProperty("reloginAtUtc", out var a)
                && a.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(a.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.AssumeUniversal
                       | System.Globalization.DateTimeStyles.AdjustToUniversal, out var t))
                at = t;
            var reason = doc.RootElement.TryGetProperty("reloginReason", out var rv) && rv.ValueKind == JsonValueKind.String
                ? rv.GetString() : null;
            return new Answer(at, reason);
        }
        catch (JsonException)
        {
            return new Answer(null, null);
        }
    }

    /// <summary>閉じずに残した記録をサーバへ（M-30-F §5）</summary>
    private static async Task<bool> SendCancelAsync(string serverUrl, string handle, CancellationToken cancel)
    {
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(5) };
            // The reason sent is always the same fixed value, since this report is made only after
            // a save failure.
            using var r = await http.PostAsJsonAsync(CancelPath, new { handle, reason = "draft-failed" }, cancel);
            return r.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                      or InvalidOperationException or UriFormatException
                                      or IOException)
        {
            return false;
        }
    }
}
