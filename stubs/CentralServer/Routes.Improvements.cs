// STAND-IN (part of the stand-in central server, see Program.cs): improvement requests, kept in
// memory. 009 (A08ImprovementClient) and 004 (A00ImprovePort) post to the same two routes with
// different field names; both shapes are read here.
using System.Collections.Concurrent;
using System.Text.Json;

namespace CentralServer;

/// <summary>One improvement request as the suite reads it back.</summary>
public sealed record ImprovementItem(
    Guid ImprovementId, Guid TenantId, Guid UserId, string CompanyName, string UserName,
    string ProductId, string ScreenId, DateTime OccurredAtUtc, string Category, string Body,
    string Status, string AdminReply, string HandledBy, DateTime? HandledAtUtc);

public static partial class Routes
{
    /// <summary>Items by tenant, user, product and the caller's own key (operationId or improvementId).</summary>
    static readonly ConcurrentDictionary<string, ImprovementItem> Improvements = new(StringComparer.Ordinal);

    static partial void MapImprovements(WebApplication app)
    {
        app.MapPost("/api/v3/improvements", (JsonElement request) =>
        {
            var owner = ImprovementOwner(request);
            if (owner is null)
                return Results.Json(new { allowed = false, code = "SESSION_DENIED", message = "session not known" }, statusCode: 403);
            var message = AiRequest.Text(request, "message") ?? "";
            var productId = AiRequest.Text(request, "productId") ?? "";
            if (message.Trim().Length == 0 || productId.Trim().Length == 0)
                return Results.BadRequest(new { allowed = false, code = "INVALID_REQUEST", message = "message and productId are required" });
            // 009 names its request by operationId, 004 by improvementId; the same name again is a replay.
            var given = AiRequest.Text(request, "improvementId");
            var key = AiRequest.Text(request, "operationId") ?? given ?? Guid.NewGuid().ToString("N");
            var id = Guid.TryParse(given, out var parsed) ? parsed : Guid.NewGuid();
            var occurred = DateTime.TryParse(AiRequest.Text(request, "occurredAtUtc"), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
                ? at : DateTime.UtcNow;
            var item = new ImprovementItem(id, owner.Value.Tenant, owner.Value.User, "", "", productId,
                AiRequest.Text(request, "screenId") ?? "", occurred,
                AiRequest.Text(request, "category") ?? AiRequest.Text(request, "inquiryCategory") ?? "",
                message, "Open", "", "", null);
            var stored = Improvements.GetOrAdd($"{owner.Value.Tenant:N}/{owner.Value.User:N}/{productId}/{key}", item);
            return Results.Ok(new { allowed = true, code = "OK", item = stored, replayed = !ReferenceEquals(stored, item), message = "" });
        });

        app.MapPost("/api/v3/improvements/own/search", (JsonElement request) =>
        {
            var owner = ImprovementOwner(request);
            if (owner is null) return Results.Json(new { allowed = false, code = "SESSION_DENIED" }, statusCode: 403);
            var productId = AiRequest.Text(request, "productId") ?? "";
            return Results.Ok(Improvements.Values
                .Where(x => x.TenantId == owner.Value.Tenant && x.UserId == owner.Value.User && x.ProductId == productId)
                .OrderBy(x => x.OccurredAtUtc).ToArray());
        });
    }

    /// <summary>The tenant and user of a request that carries a live session this stand-in issued
    /// (009: sessionHandle, 004: sessionToken), when they are that session's own.</summary>
    static (Guid Tenant, Guid User)? ImprovementOwner(JsonElement request)
    {
        var session = LiveSession(AiRequest.Text(request, "sessionHandle") ?? AiRequest.Text(request, "sessionToken"));
        return session is not null
               && Guid.TryParse(AiRequest.Text(request, "tenantId"), out var tenant) && tenant.ToString() == session.TenantId
               && Guid.TryParse(AiRequest.Text(request, "userId"), out var user) && user.ToString() == NameGuid("user:" + session.UserName)
            ? (tenant, user) : null;
    }
}
