// STAND-IN: desktop routes of the central server that 010 ProgressBoard calls
// (ReloginWatch, UpdateHoldWatch, Options/CompanyOptions, NotebookLm/A00AppOptionsClient, A00FileExportCheck).
// State lives in memory; nothing is announced until a test's own call sets it.
using System.Collections.Concurrent;
using System.Text.Json;

namespace CentralServer;

public static partial class Routes
{
    /// <summary>Per session handle: a relogin notice and an update hold, as the desktop reads them.</summary>
    public sealed record DesktopSessionState(DateTimeOffset? ReloginAtUtc = null, string? ReloginReason = null,
        bool UpdateHold = false, DateTimeOffset? UpdateHoldCloseAtUtc = null);

    public static readonly ConcurrentDictionary<string, DesktopSessionState> DesktopSessions = new(StringComparer.Ordinal);

    /// <summary>Relogin notices the desktop kept open (handle, reason), in arrival order.</summary>
    public static readonly ConcurrentQueue<(string Handle, string Reason)> ReloginCancels = new();

    /// <summary>Company app options per session handle; an unknown handle has every option off.</summary>
    public static readonly ConcurrentDictionary<string, (bool UseNotebookLm, bool UseAiWorkspace)> AppOptions = new(StringComparer.Ordinal);

    static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object
        && body.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: JsonValueKind.String } p
            ? p.Value.GetString() : null;

    static partial void MapDesktop(WebApplication app)
    {
        app.MapPost("/api/v3/desktop/session-state", (JsonElement body) =>
        {
            var handle = Text(body, "handle");
            if (string.IsNullOrWhiteSpace(handle)) return Results.BadRequest(new { error = "handle required" });
            var s = DesktopSessions.GetValueOrDefault(handle) ?? new DesktopSessionState();
            return Results.Ok(new
            {
                reloginAtUtc = s.ReloginAtUtc?.ToString("O"),
                reloginReason = s.ReloginReason,
                updateHold = s.UpdateHold,
                updateHoldCloseAtUtc = s.UpdateHoldCloseAtUtc?.ToString("O"),
                // A session this stand-in issued to a user it was told is deleted (DeletedEmailHashes).
                sessionDeleted = IssuedSessions.TryGetValue(handle, out var issued) && IsDeleted(issued.UserName),
            });
        });

        app.MapPost("/api/v3/desktop/relogin-cancel", (JsonElement body) =>
        {
            var handle = Text(body, "handle");
            if (string.IsNullOrWhiteSpace(handle)) return Results.BadRequest(new { error = "handle required" });
            ReloginCancels.Enqueue((handle, Text(body, "reason") ?? ""));
            return Results.Ok(new { ok = true });
        });

        app.MapPost("/api/v3/desktop/app-options", (JsonElement body) =>
        {
            var handle = Text(body, "sessionHandle");
            if (string.IsNullOrWhiteSpace(handle)) return Results.Unauthorized();
            var (notebookLm, aiWorkspace) = AppOptions.GetValueOrDefault(handle);
            // Both shapes the desktop reads: flat flags (CompanyOptions) and typed entries (A00AppOptionsClient).
            return Results.Ok(new Dictionary<string, object>
            {
                ["systemId"] = Text(body, "systemId") ?? "project-management",
                ["useNotebookLm"] = notebookLm,
                ["useAiWorkspace"] = aiWorkspace,
                ["app-options"] = new[]
                {
                    new { type = "useNotebookLm", value = notebookLm },
                    new { type = "useAiWorkspace", value = aiWorkspace },
                },
            });
        });

        // A file leaves the PC (PDF save) only for a request made with a live session this stand-in issued.
        app.MapPost("/api/v3/desktop/file-export-check", (JsonElement body) =>
            LiveSession(Text(body, "sessionHandle")) is not null
                ? Results.Ok(new { allowed = true, message = "" })
                : Results.Ok(new { allowed = false, message = "セッションが確かめられません。" }));
    }
}
