/*
 * Sends the result of an automatic backup run to a server. Report first checks the static
 * SessionHandle, then reads the app's ServerUrl, then maps the app's folder name to one of three
 * URL slugs, then builds a Body with BuildBody. A missing handle, a failed settings load, a URL
 * that is not https (loopback excepted) or an unknown app returns false without sending.
 */
using System.Net.Http.Json;

namespace AltaRo;

/// <summary>
/// 自動バックアップの実行結果をサーバーへ知らせる。
/// 送信は裏で行い、オフラインや圏外で失敗しても呼び出し元を止めない。
/// </summary>
/// <remarks>
/// 受取口があるのは <c>A03_プロジェクト管理</c>（<c>/api/v3/apps/project-management/backup-run</c>）と
/// <c>A02_取引先管理</c>（<c>/api/v3/apps/partner-management/backup-run</c>）と
/// <c>A09_AIメール</c>（<c>/api/v3/apps/customer-mail-ai/backup-run</c>）の3つ
/// （それ以外のアプリでは送らない）。
/// </remarks>
public static class BackupRunReporter
{
    /// <summary>認証の身分証（<c>sessionHandle</c>）。未入力だったら送らない</summary>
    public static string? SessionHandle { get; set; }

    /// <summary>送信の差し替え口（アプリ名・行き先・本文）。未設定なら HTTP で送る</summary>
    public static Action<string, string, object>? Sender { get; set; }

    /// <summary>送信する本文を作る。結果は前後の空白を除き200文字までに切り、空なら "OK" にする</summary>
    public static Body BuildBody(string sessionHandle, DateTime ranAtUtc, string result)
    {
        var r = (result ?? "").Trim();
        // Trimming runs first, so surrounding spaces don't count; a 250-character result keeps its
        // first 200.
        if (r.Length > 200) r = r[..200];
        // Format "O" gives round-trip ISO 8601 text in UTC, and an empty or whitespace-only result
        // becomes "OK".
        return new Body(sessionHandle, ranAtUtc.ToUniversalTime().ToString("O"), r.Length == 0 ? "OK" : r);
    }

    /// <summary>
    /// 今のアプリ（<paramref name="appName"/>。<c>A03_プロジェクト管理</c>／<c>A02_取引先管理</c>／<c>A09_AIメール</c>）からサーバーへ知らせる。
    /// 送信を始めたら真、送らなかったら偽を返す。
    /// </summary>
    /// <param name="appName">アプリ名</param>
    /// <param name="ranAtUtc">実行した時刻（協定世界時）</param>
    /// <param name="result">結果の文言</param>
    /// <remarks>送る行き先はアプリの設定の <c>ServerUrl</c>。
    /// 未入力＝行き先が決まらない＝送らない。</remarks>
    public static bool Report(string appName, DateTime ranAtUtc, string result)
    {
        // Read once into a local, so the check and the send use the same value.
        var handle = SessionHandle;
        if (string.IsNullOrWhiteSpace(handle)) return false; // 身分証がない＝送れない

        string baseUrl;
        // Trailing slashes are dropped so the path built below has exactly one slash before "api".
        try { baseUrl = (NwsSettings.Load(appName).ServerUrl ?? "").TrimEnd('/'); }
        catch (Exception) { return false; }
        // Plain http passes only when the host is loopback.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != "https" && !uri.IsLoopback))
            return false; // 行き先が決まらない／https以外（ループバックを除く）＝送らない

        var appSlug = NwsPaths.FolderNameOf(appName) switch
        {
            "A03_プロジェクト管理" => "project-management",
            "A02_取引先管理"       => "partner-management",
            "A09_AIメール"         => "customer-mail-ai",
            _                      => ""
        };
        if (appSlug.Length == 0) return false;
        var path = $"{baseUrl}/api/v3/apps/{appSlug}/backup-run";

        var body = BuildBody(handle, ranAtUtc, result);
        var sender = Sender;
        // When the hook is set it runs synchronously instead of HTTP, and true is returned once it
        // finishes.
        if (sender != null)
        {
            sender(appName, path, body);
            return true;
        }

        // Not awaited, so true means the send was started, not that it succeeded.
        _ = Task.Run(async () =>
        {
            try
            {
                // When the 10-second timeout runs out, it surfaces as TaskCanceledException, which
                // is caught below.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using var res = await http.PostAsJsonAsync(path, body);
                _ = res.StatusCode; // 応答の内容は問わない
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                // 圏外・タイムアウト・想定外の応答＝静かに無視する
            }
        });
        return true;
    }

    /// <summary>送信する本文（<c>sessionHandle</c> ＋実行時刻＋結果）</summary>
    public sealed record Body(string sessionHandle, string ranAtUtc, string result);
}
