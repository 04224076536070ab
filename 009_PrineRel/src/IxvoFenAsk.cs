/*
 * Asks a remote server to draft text in two HTTP steps and turns every outcome into a
 * ServerDraftReply for display. AskAsync first trades the session for a token at the auth
 * endpoint. It then posts the instruction, body and AppCode to the ask endpoint with that token in
 * a header, and hands the status and raw body to Decide. Both requests share one linked
 * cancellation source capped at Timeout, so the 60 seconds cover the whole exchange rather than
 * each call. Failures come back as replies carrying one of the constant messages rather than as
 * thrown exceptions.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PrineRel;

/// <summary>承認サーバーへ代筆を頼む窓。叩く相手は承認済み BaseUrl だけで、宛先も PII もパスへ載せない。</summary>
public sealed class IxvoFenAsk(IHttpClientFactory clients)
{
    public const string AppCode = "customer-mail-ai";

    /// <summary>待ち時間の上限。 AI の1件は数十秒かかることがあるため 60秒を待ち、
    /// それを超えたら失敗にして再押しを促す。</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    public const string NoServer = "NWSサーバーへ接続できません。";
    public const string NotSupported = "NWSサーバーが、まだ AI に聞く仕組みに対応していません。";
    public const string LoginAgain = "ログインの確かめができませんでした。共通ログインから開き直してください。";
    public const string TimedOut = "AI の答えが時間内に返りませんでした。少し待ってから、もう一度押してください。";

    /// <summary>接続自体は通ったが、応答から答えを取り出せなかったときの表示。</summary>
    public const string NoAnswer = "AI から答えが返りませんでした。少し待ってから、もう一度押してください。";

    public async Task<ServerDraftReply> AskAsync(string session, string instruction, string body, CancellationToken cancel)
    {
        // A blank session cannot be traded for a token, so it is reported as a login problem
        // without any network call.
        if (string.IsNullOrWhiteSpace(session)) return new ServerDraftReply(false, "", LoginAgain);
        // Linking to the caller's token lets either the caller or the timer stop both requests,
        // and the timer starts here, so it spans the token exchange and the ask together.
        using var time = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        time.CancelAfter(Timeout);
        // Cancellation that did not come from the caller's token can only be the timer, so it maps
        // to TimedOut, while the listed network, parse and state exceptions map to NoServer.
        try
        {
            var http = clients.CreateClient("brilevio-server");
            string? token;
            using (var exchange = await http.PostAsJsonAsync("/api/v1/auth/token", new { ra = "", si = session }, time.Token))
            {
                // A 404 from the token endpoint is reported as the server lacking this feature,
                // not as a rejected login.
                if (exchange.StatusCode == System.Net.HttpStatusCode.NotFound) return new ServerDraftReply(false, "", NotSupported);
                if (!exchange.IsSuccessStatusCode) return new ServerDraftReply(false, "", LoginAgain);
                using var exchanged = JsonDocument.Parse(await exchange.Content.ReadAsStringAsync(time.Token));
                // The token is taken only from a string token property of a JSON object, and any
                // other shape leaves it null, which ends in LoginAgain below.
                token = exchanged.RootElement.ValueKind == JsonValueKind.Object
                    && exchanged.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString() : null;
            }
            if (string.IsNullOrWhiteSpace(token)) return new ServerDraftReply(false, "", LoginAgain);
            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/ai/ask")
            {
                Content = JsonContent.Create(new { instruction, body, app = AppCode })
            };
            req.Headers.Add("X-BRILEVIO-Token", token);
            using var res = await http.SendAsync(req, time.Token);
            var s = (int)res.StatusCode;
            // The body is read whatever the status, because Decide uses the reason field on error
            // replies too.
            var text = await res.Content.ReadAsStringAsync(time.Token);
            return Decide(s, text);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { return new ServerDraftReply(false, "", TimedOut); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        { return new ServerDraftReply(false, "", NoServer); }
    }

    /// <summary>返事を画面に出す言葉へ置く。状態コードと、応答の ok・text・reason から決める。</summary>
    public static ServerDraftReply Decide(int status, string json)
    {
        // These stay false or empty unless the body is a JSON object with correctly typed fields,
        // so malformed JSON is treated like an empty answer.
        var ok = false; var text = ""; var reason = "";
        try
        {
            // A blank body is parsed as an empty object, so it falls through to the defaults
            // instead of throwing.
            using var d = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (d.RootElement.ValueKind == JsonValueKind.Object)
            {
                ok = d.RootElement.TryGetProperty("ok", out var a) && a.ValueKind == JsonValueKind.True;
                text = d.RootElement.TryGetProperty("text", out var tx) && tx.ValueKind == JsonValueKind.String ? tx.GetString() ?? "" : "";
                reason = d.RootElement.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : "";
            }
        }
        catch (JsonException) { }
        // Example: 200 with {"ok":true,"text":" hi "} gives success with hi, and 200 with ok false
        // and no reason gives NoAnswer. A 429 with reason quota gives the limit message plus
        // （quota）, and an unlisted status such as 500 gives NoServer.
        return status switch
        {
            200 => ok && text.Trim().Length > 0
                ? new ServerDraftReply(true, text.Trim(), reason)
                : new ServerDraftReply(false, "", reason.Trim().Length > 0 ? reason.Trim() : NoAnswer),
            429 => new ServerDraftReply(false, "", "AI の使用量の上限で止まっています。" + (reason.Trim().Length > 0 ? "（" + reason.Trim() + "）" : "")),
            401 or 403 => new ServerDraftReply(false, "", LoginAgain),
            404 => new ServerDraftReply(false, "", NotSupported),
            _ => new ServerDraftReply(false, "", NoServer),
        };
    }
}
