/*
 * Sends a question about one project to the server's AI ask endpoint and turns every outcome into
 * a ProjectAiChatSendResult. Before asking, it trades the session handle for a token and keeps
 * that token in _token, so later calls on the same instance reuse it. A 401 on the first attempt
 * clears the token, fetches a new one and sends once more. A 429 becomes LimitReached. Connection
 * failures and timeouts become Offline, unless the caller itself cancelled.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>プロジェクトのAI相談をサーバーへ送る。POST /api/v1/ai/ask。まずトークンをもらい、認証が切れていたら取り直して1回だけ送り直す。</summary>
public sealed class A00ProjectAiChatSender : IProjectAiChatSender
{
    /// <summary>
    /// Sent as appCode in every ask request body.
    /// </summary>
    public const string AppCode = "project-management";
    public const string Offline = "NWSサーバーにつながらないため、AIに送れませんでした。入力は残しています。";
    /// <summary>AIへの指示文。</summary>
    public const string Instruction =
        "あなたは NWS AI プロジェクト管理の相談相手です。社員の質問に、日本語で、短く具体的に答えてください。分からないことは分からないと言ってください。";
    /// <summary>AIの上限に達したときに見せる理由。</summary>
    public const string LimitReached = "AI の上限に達しました。管理者に相談してください。";
    /// <summary>
    /// Web defaults use camelCase names and read case-insensitively, so JSON "ok", "text" and
    /// "reason" fill Ok, Text and Reason.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _serverUrl;
    private readonly string _sessionHandle;
    private readonly HttpClient _client;
    /// <summary>
    /// Shared across SendAsync calls; null means the next attempt must fetch a token first.
    /// </summary>
    private string? _token;

    public A00ProjectAiChatSender(string serverUrl, string sessionHandle, HttpClient? client = null)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _sessionHandle = sessionHandle;
        // When the default 120 s timeout expires, HttpClient throws TaskCanceledException while
        // the caller's token is not cancelled, so the catch below reports Offline.
        _client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
    }

    /// <summary>送る本文。プロジェクトの情報を添えて、質問を送る。</summary>
    public static string BodyFor(ProjectData project, string question)
        => $"プロジェクト名：{project.Name}\n属性：{project.Kind}\n状態：{project.Status}\n終了予定日：{project.EndDate}\n\n" +
           $"質問：{question.Trim()}";

    public async Task<ProjectAiChatSendResult> SendAsync(ProjectData project, string question, CancellationToken cancellationToken, IReadOnlyList<ProjectAiImage>? images = null)
    {
        // Input is checked before any network call, so a blank question never fetches a token.
        if (project == null || string.IsNullOrWhiteSpace(question))
            return new ProjectAiChatSendResult(false, "AI相談の対象または内容を確認してください。", "");

        try
        {
            // At most two passes: the first uses the cached or a new token, and the second runs
            // only after a 401 on the first.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // ??= fetches only when no token is cached; a failed fetch leaves null and returns
                // at once, without a second try.
                _token ??= await GetTokenAsync(cancellationToken);
                if (_token == null) return new ProjectAiChatSendResult(false, "ログインを確かめられないため、AIに送れませんでした。共通ログインからアプリを開き直してください。", "");

                using var request = new HttpRequestMessage(HttpMethod.Post, _serverUrl + "/api/v1/ai/ask")
                {
                    Content = JsonContent.Create(new
                    {
                        instruction = AdminAiWishStore.指示に足す(Instruction),
                        body = BodyFor(project, question),
                        images = (images ?? Array.Empty<ProjectAiImage>()).Select(image => new { mediaType = image.MediaType, base64 = image.Base64 }).ToArray(),
                        appCode = AppCode
                    }, options: Json)
                };
                request.Headers.Add("X-NWS-Token", _token);

                using var response = await _client.SendAsync(request, cancellationToken);
                // A 401 on the second pass is not retried; it falls through and becomes a failure
                // result carrying the status code or the server's reason.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    _token = null; // 期限切れ。だめで元々で取り直す。
                    continue;
                }
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    return new ProjectAiChatSendResult(false, LimitReached, "");

                Answer? answer = null;
                // An unreadable body leaves answer null, so a 500 with an HTML body yields
                // "…（500）。" plus the input-kept note.
                try { answer = await response.Content.ReadFromJsonAsync<Answer>(Json, cancellationToken); }
                catch (JsonException) { /* Webの戻りの型が変わっても壊さない */ }

                // Success needs both Ok true and non-blank text; Ok with an empty text is treated
                // as a failure.
                if (answer is { Ok: true } && !string.IsNullOrWhiteSpace(answer.Text))
                    return new ProjectAiChatSendResult(true, "", answer.Text);
                var reason = answer?.Reason;
                // A non-empty server reason is shown in place of the generic status-code message.
                var detail = reason is { Length: > 0 } ? reason : $"AIの答えを受け取れませんでした（{(int)response.StatusCode}）。";
                return new ProjectAiChatSendResult(false, detail + "\u3000入力は残しています。", "");
            }
            return new ProjectAiChatSendResult(false, "ログインを確かめられないため、AIに送れませんでした。共通ログインからアプリを開き直してください。", "");
        }
        catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            return new ProjectAiChatSendResult(false, Offline, "");
        }
    }

    /// <summary>
    /// Returns null when the status is not a success, the body cannot be parsed, Ok is false or the
    /// token is blank; SendAsync treats null as a login failure.
    /// </summary>
    private async Task<string?> GetTokenAsync(CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync(_serverUrl + "/api/v1/auth/token", new { sessionHandle = _sessionHandle }, Json, cancellationToken);
        if (!response.IsSuccessStatusCode) return null;
        TokenAnswer? answer = null;
        try { answer = await response.Content.ReadFromJsonAsync<TokenAnswer>(Json, cancellationToken); }
        catch (JsonException) { }
        return answer is { Ok: true } && !string.IsNullOrWhiteSpace(answer.Token) ? answer.Token : null;
    }

    private sealed class Answer { public bool Ok { get; set; } public string? Text { get; set; } public string? Reason { get; set; } }
    private sealed class TokenAnswer { public bool Ok { get; set; } public string? Token { get; set; } }
}
