/*
 * Asks the server for a company's shared options using only the current common-login session
 * handle, and turns the reply into a Result with two flags without storing anything.
 * FromCurrentCommonLogin builds a client from the active login. FetchAsync wraps FetchCoreAsync so
 * that network, JSON and timeout failures come back as an all-false Result. FetchCoreAsync posts
 * the handle and scans the reply's app-options array for typed boolean entries.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AltaRo;
using ProgressBoard.Application.Options;

namespace ProgressBoard.Application.NotebookLm;

/// <summary>
/// 会社ごとの共通オプションを、共通ログインのセッションの受取票だけで読む入口。
/// 本文は現在値だけを読み、保存しない。
/// </summary>
public sealed class A00AppOptionsClient
{
    private readonly string serverUrl;
    private readonly string sessionHandle;
    private readonly HttpClient client;

    public A00AppOptionsClient(string serverUrl, string sessionHandle, HttpClient? client = null)
    {
        // A trailing slash is dropped so that joining with the path gives exactly one slash, and a
        // null URL or handle becomes empty instead of throwing.
        this.serverUrl = serverUrl?.TrimEnd('/') ?? "";
        this.sessionHandle = sessionHandle?.Trim() ?? "";
        // Without an injected client, requests give up after 8 seconds.
        this.client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    }

    /// <summary>現在の共通ログインのセッションを使う取得窓口（ログインがないか URL がないときは null）。</summary>
    public static A00AppOptionsClient? FromCurrentCommonLogin()
    {
        var commonLogin = App.BrokerLogin?.CentralSession;
        string serverUrl = NwsSettings.ServerUrlFromLauncher();
        return commonLogin is null || string.IsNullOrWhiteSpace(serverUrl)
            ? null
            : new A00AppOptionsClient(serverUrl, commonLogin.SessionHandle);
    }

    /// <summary>読めないときは Available:false。</summary>
    public async Task<Result> FetchAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await FetchCoreAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the cancellation did not come from the caller's token, such as the
            // client timeout; a cancel by the caller still propagates.
            return new Result(false, false, false);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException)
        {
            return new Result(false, false, false);
        }
    }

    private async Task<Result> FetchCoreAsync(CancellationToken cancellationToken)
    {
        using var response = await client.PostAsJsonAsync(
            serverUrl + "/" + CompanyOptions.AppOptionsPath,
            new { SessionHandle = sessionHandle },
            cancellationToken);
        // A non-success status gives the same all-false Result as a failed request.
        if (!response.IsSuccessStatusCode) return new Result(false, false, false);

        // サーバが変わっても既存の画面の応答を素直に読めるように、タイプ付けで探す。
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
        if (!document.RootElement.TryGetProperty("app-options", out var options)) return new Result(false, false, false);

        // Returns null when app-options is not an array. Otherwise it returns true only if some
        // object entry has the given type and a boolean value of true; a false value, a string
        // value or no matching entry all give false.
        bool? UsesOf(string type)
            => options.ValueKind == JsonValueKind.Array
                ? options.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.Object
                    && e.TryGetProperty("type", out var t) && t.GetString() == type
                    && e.TryGetProperty("value", out var v)
                    && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                    && v.GetBoolean())
                : null;

        var notebookLm = UsesOf("useNotebookLm");
        var aiWorkspace = UsesOf("useAiWorkspace");
        // Available is true whenever app-options is an array, even if neither type appears.
        // Example: [{"type":"useNotebookLm","value":true}] gives Available true, UseNotebookLm
        // true and UseAiWorkspace false.
        return notebookLm is null && aiWorkspace is null
            ? new Result(false, false, false)
            : new Result(Available: true, UseNotebookLm: notebookLm == true, UseAiWorkspace: aiWorkspace == true);
    }

    public sealed record Result(bool Available, bool UseNotebookLm, bool UseAiWorkspace);
}
