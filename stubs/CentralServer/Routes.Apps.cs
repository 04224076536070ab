// STAND-IN: the central server's per-app routes (api/v3/apps/{app}/...). Only what the suite calls.
using System.Collections.Concurrent;
using System.Text.Json;

namespace CentralServer;

public static partial class Routes
{
    /// <summary>Backup-run reports received since start, newest last (kept in memory only).</summary>
    public static readonly ConcurrentQueue<BackupRunReport> BackupRuns = new();

    private static readonly string[] BackupApps = { "project-management", "partner-management", "customer-mail-ai" };

    static partial void MapApps(WebApplication app)
    {
        // AltaRo.BackupRunReporter: body { sessionHandle, ranAtUtc, result }.
        app.MapPost("/api/v3/apps/{appSlug}/backup-run", (string appSlug, BackupRunBody body) =>
        {
            if (!BackupApps.Contains(appSlug)) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(body.sessionHandle)) return Results.Unauthorized();
            BackupRuns.Enqueue(new BackupRunReport(appSlug, body.sessionHandle, body.ranAtUtc ?? "", body.result ?? ""));
            return Results.Ok(new { ok = true });
        });

        // 009 ActiveEmployeeDirectory: body {sessionHandle, tenantId, ...} → {tenantId, activeAddresses}:
        // the login names of the live sessions this stand-in issued in the caller's tenant, less the
        // users it was told are deleted (DeletedEmailHashes).
        app.MapPost("/api/v3/apps/customer-mail-ai/people", (JsonElement request) =>
        {
            if (LiveSession(AiRequest.Text(request, "sessionHandle")) is not { } caller) return Results.Unauthorized();
            var now = DateTimeOffset.UtcNow;
            var addresses = IssuedSessions.Values
                .Where(s => s.TenantId == caller.TenantId && s.ExpiresAtUtc > now && !IsDeleted(s.UserName))
                .Select(s => s.UserName).Distinct().Order(StringComparer.Ordinal).ToArray();
            return Results.Ok(new { tenantId = caller.TenantId, activeAddresses = addresses });
        });
    }
}

public sealed record BackupRunBody(string? sessionHandle, string? ranAtUtc, string? result);

public sealed record BackupRunReport(string App, string SessionHandle, string RanAtUtc, string Result);
