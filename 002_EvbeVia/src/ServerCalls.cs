/*
 * Reports sign-in presence to the central server, fetches the user's own AI token usage,
 * re-prompts for company share credentials and sends F1 questions from any window. Every server
 * call builds a fresh client from ServerHttp and reads the session handle from SessionGate.Handle
 * at call time. A blank handle means nothing is sent. Presence runs on a dispatcher timer: it
 * sends once when started, then on each tick, and stops when SendSignedOut sends the final report.
 * Expected network, timeout and JSON failures are caught and turned into silence, null or a
 * warning dialog, so callers never see them.
 */
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Threading;

namespace EvbeVia;

/// <summary>この PC にサインインしていることを、中央サーバーへ伝えます（POST api/v3/desktop/presence）。</summary>
public static class PresenceReporter
{
    /// <summary>
    /// Relative path, so it resolves against the BaseAddress that ServerHttp.Create sets from the
    /// configured server URL.
    /// </summary>
    public const string Path = "api/v3/desktop/presence";
    /// <summary>
    /// Read only inside Start, so changing it after the timer exists has no effect on the interval.
    /// </summary>
    public static TimeSpan Every { get; set; } = TimeSpan.FromMinutes(1);
    static DispatcherTimer? timer;

    /// <summary>
    /// Safe to call repeatedly: only the first call creates the timer. The callback is evaluated
    /// again for every send, so each report carries the window's state at that moment.
    /// </summary>
    public static void Start(Dispatcher dispatcher, Func<bool> projectManagementOpen)
    {
        if (timer is not null) return;
        timer = new DispatcherTimer(Every, DispatcherPriority.Background,
            async (_, _) => await SendAsync("signed-in", projectManagementOpen(), TimeSpan.FromSeconds(10)), dispatcher);
        timer.Start();
        // The first report goes out now instead of one interval later. The task is discarded
        // because SendAsync already swallows the failures it expects.
        _ = SendAsync("signed-in", projectManagementOpen(), TimeSpan.FromSeconds(10));
    }

    /// <summary>閉じる時に一度だけ。待つのは 3 秒まで。</summary>
    public static void SendSignedOut()
    {
        // Stopping first keeps a late tick from reporting signed-in after the signed-out report.
        timer?.Stop();
        // Running on the thread pool lets the awaits inside SendAsync continue without the
        // dispatcher this call blocks. The Wait caps the blocking at the same 3 seconds as the
        // HTTP timeout.
        Task.Run(() => SendAsync("signed-out", false, TimeSpan.FromSeconds(3))).Wait(TimeSpan.FromSeconds(3));
    }

    static async Task SendAsync(string state, bool projectManagementOpen, TimeSpan timeout)
    {
        // The handle is read at send time, so the reports follow whatever session the sign-in has
        // set.
        if (SessionGate.Handle?.Invoke() is not { Length: > 0 } handle) return;
        // With no server URL the client has no BaseAddress and the relative POST throws
        // InvalidOperationException, which the filter below absorbs like a network failure.
        try
        {
            using var http = ServerHttp.Create(timeout);
            // The response is disposed unread, because presence is best effort and the status code
            // is not checked.
            using var _ = await http.PostAsJsonAsync(Path, new { handle, state, projectManagementOpen });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { }
    }
}

/// <summary>自分の AI の使った分（POST api/v3/ai/usage/own）。</summary>
public sealed class TokenUsageClient(HttpClient http, string handle)
{
    public const string OwnPath = "api/v3/ai/usage/own";

    /// <summary>
    /// A null or zero LimitTokens makes OwnText drop the limit and percentage part.
    /// </summary>
    public sealed record Usage(long UsedTokens, long? LimitTokens);

    /// <summary>サーバーの URL と会期が決まっている時だけ作ります。</summary>
    public static TokenUsageClient? FromEnvironment() =>
        ServerHttp.ServerUrl() is not null && SessionGate.Handle?.Invoke() is { Length: > 0 } handle
            ? new TokenUsageClient(ServerHttp.Create(TimeSpan.FromSeconds(10)), handle) : null;

    /// <summary>
    /// Returns null for a non-success status, an unreachable server, a timeout or a malformed body,
    /// and OwnText shows all of these as unreadable.
    /// </summary>
    public async Task<Usage?> OwnAsync()
    {
        try
        {
            using var response = await http.PostAsJsonAsync(OwnPath, new { handle });
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<Usage>() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// The percentage uses integer division capped at 100. For example, 333 used of 1,000 shows
    /// 33%, and 1,500 of 1,000 shows 100%. N0 adds group separators in the current culture.
    /// </summary>
    public static string OwnText(Usage? usage) =>
        usage is null ? "AI の使った分：読めませんでした"
        : "AI の使った分：" + usage.UsedTokens.ToString("N0") + " トークン" +
          (usage.LimitTokens is { } l and > 0 ? "（上限 " + l.ToString("N0") + "、" + Math.Min(100, usage.UsedTokens * 100 / l) + "%）" : "");
}

/// <summary>会社の共有フォルダーの資格情報を入れ直します（Windows だけ）。</summary>
public static class ShareCredentials
{
    /// <summary>
    /// Only a UNC path starting with two backslashes is accepted. A blank or local path gets an
    /// information message instead.
    /// </summary>
    public static void Reenter(Window owner, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !folder.StartsWith(@"\\", StringComparison.Ordinal))
        {
            MessageBox.Show(owner, "会社の共有フォルダーがまだ決まっていません。会社の管理者にご連絡ください。", "共有フォルダー",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Off Windows it returns quietly, after the missing-folder check has already run.
        if (!OperatingSystem.IsWindows()) return;
        // For a folder such as \\server\share\sub\dir, the parts are server, share, sub and dir,
        // and only the first two form the share root.
        var parts = folder[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // A bare \\server with no share name has nothing to reconnect, so it stops here.
        if (parts.Length < 2) return;
        var share = @"\\" + parts[0] + @"\" + parts[1];
        try
        {
            // 覚えたつなぎを外し、エクスプローラーで開き直して、名前とパスワードを聞いてもらう。
            using (var net = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("net")
                   { ArgumentList = { "use", share, "/delete", "/y" }, UseShellExecute = false, CreateNoWindow = true }))
                net?.WaitForExit(10000);
            // Explorer is started without waiting, so the credential prompt belongs to Explorer,
            // not to this window.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", share) { UseShellExecute = false });
            AppLog.Write("共有フォルダー：資格情報を入れ直してもらう");
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { AppLog.Error("共有フォルダー", e); }
    }
}

/// <summary>
/// 当社への質問（POST api/v3/improvements）。どの窓でも F1 で開きます。送る形は、ほかのアプリの改善の依頼
/// （009 の A08ImprovementClient）と同じ：中央の会期（ハンドル・テナント・利用者・端末）と、製品・画面・種別・本文。
/// </summary>
public static class QuestionButton
{
    /// <summary>
    /// The same relative path style as the other calls, resolved against the client's BaseAddress.
    /// </summary>
    public const string Path = "api/v3/improvements";

    /// <summary>玄関の製品名（サーバーが玄関の更新・AI に使う呼び名と同じ）。</summary>
    public const string ProductId = "desktop";

    /// <summary>質問を送ります。中央の会期が無い時は送らずに false。</summary>
    public static async Task<bool> SendAsync(HttpClient http, LandeRia.Wpf.CentralSessionContext? central, string screenId, string title, string body)
    {
        // Without a central session it returns false and makes no request, and the caller turns
        // that into a retry message.
        if (central is null) return false;
        // The anonymous object's property names come from the member names, so SessionHandle,
        // TenantId, UserId and DeviceId are sent under those names. A new OperationId is made on
        // every call, so each press of the button sends a distinct request.
        using var r = await http.PostAsJsonAsync(Path, new
        {
            central.SessionHandle, central.TenantId, central.UserId, central.DeviceId,
            OperationId = Guid.NewGuid().ToString("D"), ProductId, ScreenId = screenId, OccurredAtUtc = DateTime.UtcNow,
            Category = "質問", Message = "【" + title + "】\n" + body
        });
        // Only the status code decides the result. Transport errors and timeouts propagate to the
        // caller.
        return r.IsSuccessStatusCode;
    }

    /// <summary>
    /// A class handler fires for every Window instance, including windows created later, so one
    /// call covers the whole application.
    /// </summary>
    public static void Install() =>
        EventManager.RegisterClassHandler(typeof(Window), UIElement.KeyDownEvent,
            new System.Windows.Input.KeyEventHandler((s, e) =>
            {
                if (e.Key != System.Windows.Input.Key.F1 || s is not Window w) return;
                // Marking the key handled stops other handlers and the window from also processing
                // F1.
                e.Handled = true;
                // The window title becomes the question's title and the body starts empty.
                OpenWithBody(w, "L10", w.Title, "");
            }));

    public static void OpenWithBody(Window owner, string screenId, string title, string body)
    {
        var text = new System.Windows.Controls.TextBox
        {
            Text = body, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160, MinWidth = 420,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };
        var send = new System.Windows.Controls.Button { Content = "当社に送る", IsDefault = true, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "困っていることを書いて送ってください。", Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(text);
        panel.Children.Add(send);
        // The dialog is owned by the window that asked and is centered on it, so it stays in front
        // of that window.
        var window = new Window { Title = "質問：" + title, Content = panel, Owner = owner, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        send.Click += async (_, _) =>
        {
            // Disabled while the await runs, so repeated clicks cannot send the same text twice.
            send.IsEnabled = false;
            try
            {
                using var http = ServerHttp.Create(TimeSpan.FromSeconds(15));
                // A false result, meaning no central session or a non-success status, is turned
                // into an exception so it reaches the same catch and message as a network failure.
                if (!await SendAsync(http, LandeRia.Wpf.BrilevioLoginWindow.LastCentralSession, screenId, title, text.Text))
                    throw new HttpRequestException("not sent");
                MessageBox.Show(window, "送りました。", window.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                // The window closes only after a confirmed send, so a failure keeps the typed text
                // for a retry.
                window.Close();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                AppLog.Error("質問", e);
                MessageBox.Show(window, "送れませんでした。少し待ってから、もう一度送ってください。", window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                // Re-enabled only on failure, because on success the window has already closed.
                send.IsEnabled = true;
            }
        };
        // Shown modeless, so the owner window stays usable while the question is written.
        window.Show();
    }
}
