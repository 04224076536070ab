/*
 * Holds the company-wide switches for the AI workspace and NotebookLM in static state, and hides
 * AI workspace entry points in the UI when they are off. LoadFromServer stores the URL and session
 * handle, then blocks for a few seconds while Apply parses the reply's top-level booleans into the
 * server fields. The Allowed properties read those fields through replaceable delegates and fall
 * back when a value is unknown. AiWorkspaceAllowedBeforeSendAsync repeats the query just before
 * sending, and HideEntriesEverywhere registers WPF class handlers that check the policy each time
 * a matching element loads.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ProgressBoard.Application.Options;

/// <summary>
/// 会社ごとに管理者が決められる共通オプション（共通ログインの［オプション］）。
/// 使わない設定の機能は、画面の入口を出さない。
/// 情報が取れないときの扱いは <see cref="AllowWhenUnknown"/> で決める。
/// </summary>
public static class CompanyOptions
{
    /// <summary>AI ワークスペースを安全に拒否したときの案内（クラウドが使えない方の拒否と同じ表現）。</summary>
    public const string AiWorkspaceRefuseText =
        "AI ワークスペースは、この会社では使わない設定になっています"
        + "（共通ログインの［オプション］で管理者が変えられます）。今までの資料は消えていません。";

    public const string NotebookLmRefuseText =
        "NotebookLM は、この会社では使わない設定になっています"
        + "（共通ログインの［オプション］で管理者が変えられます）。";

    /// <summary>「AI ワークスペースを使うか」の参照元（既定はサーバから取れた値）。</summary>
    public static Func<bool?> AiWorkspaceFromLogin { get; set; } = () => serverAiWorkspace;

    /// <summary>
    /// Both delegates can be replaced to change where the switches come from. By default they
    /// return whatever Apply last stored, and the AI workspace one also feeds the pre-send check.
    /// </summary>
    public static Func<bool?> NotebookLmFromLogin { get; set; } = () => serverNotebookLm;

    /// <summary>AI ワークスペースを使ってよいか（取れないときは <see cref="AllowWhenUnknown"/>）。</summary>
    public static bool AiWorkspaceAllowed => Read(AiWorkspaceFromLogin) ?? AllowWhenUnknown;

    /// <summary>NotebookLM を使ってよいか（取れないときは使わない）。</summary>
    public static bool NotebookLmAllowed => Read(NotebookLmFromLogin) ?? false;

    /// <summary>
    /// These stay null until Apply reads a boolean, and Apply resets them to null on unparsable
    /// input. A null value, or a delegate that throws, makes AiWorkspaceAllowed fall back to
    /// AllowWhenUnknown but NotebookLmAllowed fall back to false, so an unreachable server leaves
    /// the AI workspace usable and NotebookLM off.
    /// </summary>
    private static bool? serverAiWorkspace;
    private static bool? serverNotebookLm;

    /// <summary>送信前の問い合わせに使う直近の URL と受取票。</summary>
    private static string? lastServerUrl;
    private static string? lastSessionHandle;

    /// <summary>共通オプションを問い合わせる資料サーバ上のパス。</summary>
    public const string AppOptionsPath = "api/v3/desktop/app-options";

    /// <summary>
    /// サーバへ問い合わせて方針を読む。起動を止めないよう、わずかしか待たない。
    /// URL＋受取票は <see cref="AiWorkspaceAllowedBeforeSendAsync"/> の問い合わせ用に保存する。
    /// </summary>
    public static void LoadFromServer(string serverUrl, string sessionHandle)
    {
        // Blank arguments return early and leave any previously stored URL, handle and values
        // untouched.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(sessionHandle)) return;
        lastServerUrl = serverUrl;
        lastSessionHandle = sessionHandle;

        try
        {
            // The 4-second wait outlasts the 3-second HTTP timeout. If the wait still expires, the
            // task keeps running and its Apply may land later. Failures, including a non-success
            // status, leave the previous values in place.
            Task.Run(async () =>
            {
                using var http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(3) };
                using var r = await http.PostAsJsonAsync(AppOptionsPath, new { SessionHandle = sessionHandle, SystemId = "project-management" });
                if (!r.IsSuccessStatusCode) return;
                Apply(await r.Content.ReadAsStringAsync());
            }).Wait(TimeSpan.FromSeconds(4));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>検証用：サーバへ問い合わせず、この値を応答本文として使う。</summary>
    public static Func<Task<string?>>? ReadAppOptionsForTest { get; set; }

    /// <summary>
    /// 送信の直前にサーバへ問い合わせて AI ワークスペースを使ってよいか決める。
    /// 問い合わせ先がなければ <see cref="AiWorkspaceAllowed"/>、応答が取れないときは false。
    /// </summary>
    public static async Task<bool> AiWorkspaceAllowedBeforeSendAsync()
    {
        // The test hook takes priority. Without it, and without a stored URL and handle, the
        // cached decision is returned with no network call.
        if (ReadAppOptionsForTest is null
            && (string.IsNullOrWhiteSpace(lastServerUrl) || string.IsNullOrWhiteSpace(lastSessionHandle)))
        {
            return AiWorkspaceAllowed;
        }

        string? body;
        try
        {
            if (ReadAppOptionsForTest is { } readForTest)
            {
                body = await readForTest();
            }
            else
            {
                using var http = new HttpClient { BaseAddress = new Uri(lastServerUrl!.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(3) };
                using var r = await http.PostAsJsonAsync(AppOptionsPath, new { SessionHandle = lastSessionHandle, SystemId = "project-management" });
                body = r.IsSuccessStatusCode ? await r.Content.ReadAsStringAsync() : null;
            }
        }
        catch (Exception)
        {
            body = null;
        }

        // Unlike the cached path, a failed or non-success query denies the AI workspace.
        if (body is null) return false;           // 取れない＝安全側
        Apply(body);
        // A reply without a boolean useAiWorkspace still falls back to AllowWhenUnknown.
        return Read(AiWorkspaceFromLogin) ?? AllowWhenUnknown;
    }

    public static void Apply(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Each name is read separately, and a missing or non-boolean property, or a root that
            // is not an object, gives null. Example: {"useAiWorkspace":false} leaves the AI
            // workspace denied and NotebookLM unknown, so NotebookLM is denied too.
            bool? BoolOf(JsonElement root, string name) =>
                root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var e)
                && e.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? e.GetBoolean() : null;
            serverAiWorkspace = BoolOf(doc.RootElement, "useAiWorkspace");
            serverNotebookLm = BoolOf(doc.RootElement, "useNotebookLm");
        }
        catch (Exception)
        {
            serverAiWorkspace = serverNotebookLm = null;
        }
    }

    /// <summary>取れないとき（単体起動・オフライン）。現状どおり使えるようにする。</summary>
    public static bool AllowWhenUnknown { get; set; } = true;

    private static bool? Read(Func<bool?> source)
    {
        try { return source(); }
        catch (Exception) { return null; }
    }

    /// <summary>AI ワークスペースの入口か（AutomationId・ボタンの文字・見出しの文字）。</summary>
    public static bool IsAiWorkspaceEntry(FrameworkElement element)
    {
        var id = AutomationProperties.GetAutomationId(element) ?? "";
        // Matches ids that begin with the prefix or carry it after a | separator inside a
        // composite id.
        if (id.StartsWith("AI-WORKSPACE-", StringComparison.Ordinal) || id.Contains("|AI-WORKSPACE-", StringComparison.Ordinal))
        {
            return true;
        }

        // Only buttons whose content is a plain string are checked; other content never matches
        // here.
        var text = (element as Button)?.Content as string;
        if (text is not null && text.StartsWith("AIワークスペース", StringComparison.Ordinal)) return true;

        return element is TextBlock t && t.Text == "AIワークスペース";
    }

    /// <summary>
    /// 方針で使わないときは、表示された AI ワークスペースの入口をどの画面でも隠す。
    /// </summary>
    public static void HideEntriesEverywhere()
    {
        void Hide(object sender, RoutedEventArgs e)
        {
            // The policy is read at each Loaded event, so elements that load while the workspace
            // is allowed are left alone.
            if (sender is not FrameworkElement el || AiWorkspaceAllowed || !IsAiWorkspaceEntry(el)) return;
            if (el.Visibility != Visibility.Collapsed) el.Visibility = Visibility.Collapsed;
            if (el is Button btn) btn.IsEnabled = false;
            // 他の処理で表示に戻されても、表示のたびに隠す。
            el.IsVisibleChanged -= Recollapse;
            // Together with the removal just above, this keeps a single Recollapse subscription
            // when the same element loads more than once.
            el.IsVisibleChanged += Recollapse;
        }

        void Recollapse(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Checks the policy again on each change, so once the workspace is allowed a shown
            // element stays visible; a button stays disabled, since nothing here re-enables it.
            if (sender is FrameworkElement el && el.IsVisible && !AiWorkspaceAllowed)
            {
                el.Visibility = Visibility.Collapsed;
            }
        }

        // Class handlers apply to every instance of these types and their subclasses; a TextBox
        // can only match through its AutomationId.
        foreach (var type in new[] { typeof(Button), typeof(TextBox), typeof(TextBlock) })
        {
            EventManager.RegisterClassHandler(type, FrameworkElement.LoadedEvent, (RoutedEventHandler)Hide);
        }
    }
}
