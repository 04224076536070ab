// STAND-IN: the central server's routes that the launcher (002 EvbeVia) calls: desktop version,
// setup and manual, presence, mobile notices, deleted employees (filled only by a test's own call), own AI usage and
// own AI prompt. Everything is kept in memory and answered from what was sent; what nobody has sent
// yet answers "nothing known" (no version, no setup, no manual, no notices, no deleted employees,
// no usage, an empty prompt). It is not the real server.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace CentralServer;

public static partial class Routes
{
    /// <summary>Versions per app ("desktop", "project-management"); empty until a test's own call sets one.</summary>
    public static readonly ConcurrentDictionary<string, DesktopVersion> DesktopVersions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Mail hashes (SHA-256 hex of the trimmed lower-case address) of employees deleted on other PCs.</summary>
    public static readonly ConcurrentBag<string> DeletedEmailHashes = new();

    /// <summary>Whether the login name's mail hash is among DeletedEmailHashes.</summary>
    static bool IsDeleted(string userName) => DeletedEmailHashes.Contains(Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(userName.Trim().ToLowerInvariant()))), StringComparer.OrdinalIgnoreCase);

    /// <summary>Notices waiting per session handle; each is handed out once.</summary>
    public static readonly ConcurrentDictionary<string, ConcurrentQueue<string>> MobileNotices = new();

    /// <summary>The last presence each session reported.</summary>
    public static readonly ConcurrentDictionary<string, Presence> Presences = new();

    /// <summary>Tokens used per session handle (other routes may add to it).</summary>
    public static readonly ConcurrentDictionary<string, long> AiUsage = new();

    private static readonly ConcurrentDictionary<string, string> OwnPrompts = new();

    public static void MapLauncher(WebApplication app)
    {
        // DesktopUpdate.CheckAsync: ?app=desktop|project-management → { latestVersion, minimumVersion, changes }.
        app.MapGet("/api/v3/desktop/version", ([Microsoft.AspNetCore.Mvc.FromQuery(Name = "app")] string? appName) =>
            DesktopVersions.TryGetValue(appName ?? "desktop", out var v)
                ? Results.Ok(new { latestVersion = v.Latest, minimumVersion = v.Minimum, changes = v.Changes ?? [] })
                : Results.Ok(new { }));
        // No setup and no manual are known here.
        app.MapGet("/api/v3/desktop/setup", () => Results.NotFound());
        app.MapMethods("/api/v3/desktop/manual", ["GET", "HEAD"], () => Results.NotFound());

        app.MapPost("/api/v3/desktop/presence", (PresenceBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.handle)) return Results.Unauthorized();
            Presences[body.handle] = new Presence(body.state ?? "", body.projectManagementOpen, DateTimeOffset.UtcNow);
            return Results.Ok(new { ok = true });
        });

        app.MapPost("/api/v3/desktop/mobile-notices", (HandleBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.handle)) return Results.Unauthorized();
            var notices = new List<string>();
            if (MobileNotices.TryGetValue(body.handle, out var queue))
                while (queue.TryDequeue(out var n)) notices.Add(n);
            return Results.Ok(new { notices });
        });

        app.MapPost("/api/v3/desktop/deleted-users", (HandleBody body) =>
            string.IsNullOrWhiteSpace(body.handle) ? Results.Unauthorized()
            : Results.Ok(new { emailHashes = DeletedEmailHashes.Distinct().ToList() }));

        app.MapPost("/api/v3/ai/usage/own", (HandleBody body) =>
            string.IsNullOrWhiteSpace(body.handle) ? Results.Unauthorized()
            : Results.Ok(new { usedTokens = AiUsage.GetValueOrDefault(body.handle), limitTokens = (long?)null }));

        app.MapPost("/api/v3/ai-prompts/own/read", (HandleBody body) =>
            string.IsNullOrWhiteSpace(body.handle) ? Results.Unauthorized()
            : Results.Ok(new { text = OwnPrompts.GetValueOrDefault(body.handle, "") }));
        app.MapPut("/api/v3/ai-prompts/own", (PromptBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.handle)) return Results.Unauthorized();
            OwnPrompts[body.handle] = body.text ?? "";
            return Results.Ok(new { ok = true });
        });
    }
}

public sealed record DesktopVersion(string? Latest, string? Minimum, string[]? Changes);

public sealed record Presence(string State, bool ProjectManagementOpen, DateTimeOffset AtUtc);

public sealed record HandleBody(string? handle);

public sealed record PresenceBody(string? handle, string? state, bool projectManagementOpen);

public sealed record PromptBody(string? handle, string? text);
