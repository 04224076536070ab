using System.Net.Http.Json;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>
/// ファイルを外へ出す前（PDF保存など）に、共通ログインのセッションで会社のサーバーへ許可を尋ねる。
/// POST /api/v3/desktop/file-export-check。答えが読めないときは許可しない。
/// </summary>
public sealed class A00FileExportCheck
{
    public const string CheckPath = "api/v3/desktop/file-export-check";
    private const string Unchecked = "サーバーで許可を確かめられないため、ファイルを出していません。";
    private readonly string serverUrl;
    private readonly string sessionHandle;
    private readonly HttpClient client;

    public A00FileExportCheck(string serverUrl, string sessionHandle, HttpClient? client = null)
    {
        // A trailing slash is trimmed so that serverUrl + "/" + CheckPath has exactly one slash. A
        // null URL or handle becomes "".
        this.serverUrl = serverUrl?.TrimEnd('/') ?? "";
        this.sessionHandle = sessionHandle?.Trim() ?? "";
        // The default client gives up after 8 seconds. A timeout arrives as TaskCanceledException
        // and is reported as not allowed.
        this.client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    }

    /// <summary>現在の共通ログインのセッションを使う窓口（ログインがないか URL がないときは null）。</summary>
    public static A00FileExportCheck? FromCurrentCommonLogin()
    {
        var commonLogin = App.BrokerLogin?.CentralSession;
        string serverUrl = AltaRo.NwsSettings.ServerUrlFromLauncher();
        return commonLogin is null || string.IsNullOrWhiteSpace(serverUrl)
            ? null
            : new A00FileExportCheck(serverUrl, commonLogin.SessionHandle);
    }

    /// <summary>action（save-pdf など）・device（pc）・ファイル名を送り、{ allowed, message } を読む。</summary>
    public async Task<Result> CheckAsync(string action, string device, string fileName, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.PostAsJsonAsync(serverUrl + "/" + CheckPath,
                new { SessionHandle = sessionHandle, SystemId = "project-management", Action = action, Device = device, FileName = fileName },
                cancellationToken).ConfigureAwait(false);
            // Any non-success status denies without reading the body.
            if (!response.IsSuccessStatusCode) return new Result(false, Unchecked);
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), cancellationToken: cancellationToken).ConfigureAwait(false);
            var root = document.RootElement;
            // Only a JSON literal true allows. The string "true", 1, a missing property or a
            // non-object root all deny.
            var allowed = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("allowed", out var a) && a.ValueKind == JsonValueKind.True;
            var message = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() ?? "" : "";
            // The server's message is used when present. Otherwise an allowed answer has an empty
            // message and a denied one gets the fixed refusal text.
            return new Result(allowed, message.Length > 0 ? message : allowed ? "" : "このファイルを出すことは許可されていません。");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // A cancel by the caller's token that surfaces as TaskCanceledException is also
            // returned as not allowed, not rethrown. Other exception types propagate.
            return new Result(false, Unchecked);
        }
    }

    public sealed record Result(bool Allowed, string Message);
}
