// STAND-IN (part of the stand-in central server, see Program.cs): the AI token, the AI ask route and
// the company AI prompts. The AI answer is a plain text built from the request and marked as the
// stand-in's; no model is asked.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CentralServer;

public static partial class Routes
{
    /// <summary>Tokens handed out by /api/v1/auth/token, with the session handle they were made for.</summary>
    static readonly ConcurrentDictionary<string, string> AiTokens = new(StringComparer.Ordinal);

    static partial void MapAi(WebApplication app)
    {
        // 009 sends {ra, si}; 010 sends {sessionHandle}. A token is given only for a live session
        // this stand-in issued at sign-in.
        app.MapPost("/api/v1/auth/token", (JsonElement request) =>
        {
            var session = AiRequest.Text(request, "si") ?? AiRequest.Text(request, "sessionHandle");
            if (LiveSession(session) is null)
                return Results.Json(new { ok = false, reason = "session not known" }, statusCode: 401);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            AiTokens[token] = session!;
            return Results.Ok(new { ok = true, token });
        });

        // 009 sends the token as X-BRILEVIO-Token with {instruction, body, app}; 010 as X-NWS-Token
        // with {instruction, body, images, appCode}. Both read {ok, text, reason}.
        app.MapPost("/api/v1/ai/ask", (HttpRequest http, JsonElement request) =>
        {
            var token = http.Headers["X-BRILEVIO-Token"].FirstOrDefault() ?? http.Headers["X-NWS-Token"].FirstOrDefault();
            if (token is null || !AiTokens.ContainsKey(token))
                return Results.Json(new { ok = false, text = "", reason = "token not known" }, statusCode: 401);
            var body = AiRequest.Text(request, "body") ?? "";
            if (body.Trim().Length == 0)
                return Results.BadRequest(new { ok = false, text = "", reason = "empty body" });
            var appCode = AiRequest.Text(request, "app") ?? AiRequest.Text(request, "appCode") ?? "";
            // The answer repeats the request's last paragraph (where the callers put the user's
            // input) under a stand-in mark.
            var last = body.Replace("\r\n", "\n").Trim().Split("\n\n")[^1].Trim();
            var text = $"［代役サーバーの応答 / stand-in reply for {appCode}］\n{(last.Length > 400 ? last[..400] : last)}";
            return Results.Ok(new { ok = true, text, reason = "" });
        });

        // 009 (CentralCompanyPromptProvider) sends the session values and AppId "customer-mail-ai" and
        // reads CompanyPromptReceipt {allowed, code, appId, version, prompt, promptHash}.
        app.MapPost("/api/v3/ai-prompts/effective", (JsonElement request) =>
        {
            var session = AiRequest.Text(request, "sessionHandle");
            var appId = AiRequest.Text(request, "appId") ?? "";
            if (string.IsNullOrWhiteSpace(session))
                return Results.Json(new { allowed = false, code = "SESSION_DENIED", appId, version = 0L, prompt = (string?)null, promptHash = (string?)null }, statusCode: 403);
            var fullAppId = appId.StartsWith("brilevio.", StringComparison.Ordinal) ? appId : "brilevio." + appId;
            // The stand-in keeps no company policy: every company has the empty prompt, version 1.
            var prompt = "";
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prompt)));
            return Results.Ok(new { allowed = true, code = "OK", appId = fullAppId, version = 1L, prompt, promptHash = hash });
        });
    }
}

/// <summary>Reads the plain values of a JSON request; callers send camelCase or PascalCase names.</summary>
static class AiRequest
{
    /// <summary>A string property by its name, ignoring case; other values as their JSON text.</summary>
    public static string? Text(JsonElement o, string name)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in o.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    _ => p.Value.GetRawText()
                };
        return null;
    }
}
