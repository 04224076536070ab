/*
 * Talks to an AI endpoint on the configured server in two steps. 通行証をもらうAsync exchanges a session
 * token for an access token kept in this instance, and 聞くAsync then sends a question with that
 * token. Network, timeout and JSON errors come back as a Reply with a reason to show, not as
 * exceptions. A successful answer appends one usage record to the shared usage file, tagged with
 * the user given at token time.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace AltaRo;

/// <summary>
/// NWSサーバーのAIへの窓口。まず共通ログインの身分証で通行証（トークン）をもらい、
/// それを付けて聞く。住所はアプリの設定の ServerUrl。聞けたら使った分を AI使用量.json に残す。
/// </summary>
public sealed class IxvoFenClient
{
    /// <summary>返事。<paramref name="Ok"/> が偽なら <paramref name="Reason"/> に見せる文。</summary>
    public sealed record Reply(bool Ok, string Text, string Reason);

    /// <summary>
    /// Shown when the server URL is unusable or a request fails at the network, timeout or JSON
    /// level.
    /// </summary>
    public const string NoServer = "NWSサーバーへ接続できません。";
    public const string LoginAgain = "ログインの確かめができませんでした。共通ログインから開き直してください。";

    private readonly string appName;
    private readonly string serverUrl;
    /// <summary>
    /// Null until a token request succeeds. Each new request clears it first, so a failed retry
    /// leaves no stale token behind.
    /// </summary>
    private string? token;
    /// <summary>
    /// Set by the token request and written into each usage record.
    /// </summary>
    private string user = "";

    private IxvoFenClient(string appName, string serverUrl)
    {
        this.appName = appName;
        this.serverUrl = serverUrl;
    }

    /// <summary>アプリの設定のサーバーへつなぐ窓口。</summary>
    public static IxvoFenClient For(string appName)
        => new(appName, (NwsSettings.Load(appName).ServerUrl ?? "").Trim().TrimEnd('/'));

    /// <summary>通行証を持っているか。</summary>
    public bool 通行証がある => !string.IsNullOrEmpty(token);

    /// <summary>サーバーの呼び名（project-management など）。知らないアプリは空。</summary>
    private string AppCode => NwsPaths.FolderNameOf(appName) switch
    {
        "A03_プロジェクト管理" => "project-management",
        "A02_取引先管理" => "partner-management",
        "A09_AIメール" => "customer-mail-ai",
        _ => "",
    };

    /// <summary>通行証をもらう（POST /api/v1/auth/token {ra, si}）。もらえたら Ok。</summary>
    public async Task<Reply> 通行証をもらうAsync(string user, string ra, string sessionToken, CancellationToken cancel = default)
    {
        // Resetting first means every exit below that gets no token leaves 通行証がある false.
        this.user = user ?? "";
        token = null;
        if (string.IsNullOrWhiteSpace(sessionToken)) return new Reply(false, "", LoginAgain);
        // A blank or relative ServerUrl fails here without any network call.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _)) return new Reply(false, "", NoServer);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var res = await http.PostAsJsonAsync(serverUrl + "/api/v1/auth/token", new { ra = ra ?? "", si = sessionToken }, cancel);
            // Any non-success status is treated as a login problem, not as a server outage.
            if (!res.IsSuccessStatusCode) return new Reply(false, "", LoginAgain);
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(cancel));
            // Only a JSON object with a string token property counts. Anything else leaves token
            // null and yields LoginAgain.
            token = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("token", out var t)
                && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            return 通行証がある ? new Reply(true, "", "") : new Reply(false, "", LoginAgain);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException covers both the 15-second timeout and cancellation by the
            // caller.
            return new Reply(false, "", NoServer);
        }
    }

    /// <summary>AIに聞く（POST /api/v1/ai/ask、通行証は X-BRILEVIO-Token）。</summary>
    public async Task<Reply> 聞くAsync(string instruction, string body, CancellationToken cancel)
    {
        // No request is sent without a token from 通行証をもらうAsync.
        if (!通行証がある) return new Reply(false, "", LoginAgain);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            using var req = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/api/v1/ai/ask")
            {
                Content = JsonContent.Create(new { instruction, body, app = AppCode }),
            };
            req.Headers.Add("X-BRILEVIO-Token", token);
            using var res = await http.SendAsync(req, cancel);
            // The body is read whatever the status, because the server's reason text is shown on
            // failure.
            var json = await res.Content.ReadAsStringAsync(cancel);
            // An empty body is parsed as an empty object. It then ends in the failure reply with
            // the status code, not in a JsonException.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = doc.RootElement;
            // Only a literal true counts. A missing ok, or an ok of any other kind, means failure.
            bool ok = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            string Text(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            var text = Text("text");
            // An ok reply with empty text is also a failure. The server's reason is preferred;
            // otherwise status 502, for example, gives a message ending in (502).
            if (!ok || text.Length == 0)
                return new Reply(false, "", Text("reason") is { Length: > 0 } r ? r : $"AIの答えを受け取れませんでした（{(int)res.StatusCode}）。");
            // 使った分は、サーバーが数えた分があればそれを、無ければ送った文と答えの長さをおおよそとして残す。
            var tokens = root.TryGetProperty("tokens", out var n) && n.TryGetInt32(out var k) ? k
                : (instruction?.Length ?? 0) + (body?.Length ?? 0) + text.Length;
            // Reaching this point means root is an object, so the tokens lookup above cannot
            // throw. Without an integer tokens field, the estimate sums character counts: 10 + 200
            // + 50 gives 260.
            RecordUsage(tokens);
            return new Reply(true, text, "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new Reply(false, "", NoServer);
        }
    }

    /// <summary>
    /// Reloads the usage file, appends one record stamped with local time, and rewrites the whole
    /// file. Read, write and parse failures are swallowed, so the answer still reaches the caller.
    /// </summary>
    private void RecordUsage(int tokens)
    {
        try
        {
            var usage = NwsUsage.Load(appName);
            usage.Records.Add(new UsageRecord { At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), User = user, EffectiveTokens = tokens });
            File.WriteAllText(NwsPaths.SharedFile(appName, NwsUsage.FileName), JsonSerializer.Serialize(usage, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { /* 残せなくても答えは返す */ }
    }
}
