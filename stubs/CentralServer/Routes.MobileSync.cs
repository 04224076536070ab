// STAND-IN: the mobile-sync route of the central server that 010 ProgressBoard's
// Application/Mobile/MobileSendQueue posts to. It checks the batch, keeps it in memory and
// answers "accepted" once per operationId, "duplicate" after that.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace CentralServer;

public static partial class Routes
{
    /// <summary>Accepted sync batches by operationId.</summary>
    public static readonly ConcurrentDictionary<string, JsonObject> MobileSyncBatches = new(StringComparer.Ordinal);

    public static void MapMobileSync(WebApplication app)
    {
        app.MapPost("/api/v3/apps/project-management/mobile-sync", async (HttpRequest request) =>
        {
            JsonObject? body;
            try { body = await JsonNode.ParseAsync(request.Body) as JsonObject; }
            catch (System.Text.Json.JsonException) { body = null; }
            var operationId = body?["operationId"]?.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string?)body["operationId"] : null;
            var handle = body?["sessionHandle"]?.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string?)body["sessionHandle"] : null;
            if (body is null || string.IsNullOrWhiteSpace(operationId) || string.IsNullOrWhiteSpace(handle)
                || body["schedules"] is not JsonArray || body["threads"] is not JsonArray)
                return Results.BadRequest(new { state = "rejected", error = "operationId, sessionHandle, schedules and threads are required" });
            return Results.Ok(new { state = MobileSyncBatches.TryAdd(operationId, body) ? "accepted" : "duplicate" });
        });
    }
}
