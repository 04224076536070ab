// STAND-IN: the sign-in part of the central server. It answers the common login's request for a
// central session plainly from what it is asked: the organisation is the login name's mail
// domain, the tenant, user and device ids are derived from those names, and the session lasts 12
// hours. The apps a company has paid for start empty (unpaid); only a test's own call fills PaidApps.
// The company data folder is the folder named by the CompanyDataFolder setting given at start
// (e.g. --CompanyDataFolder /path/on/this/machine); without it no folder is returned.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace CentralServer;

public static partial class Routes
{
    /// <summary>App codes authorised per organisation code; empty unless a test sets them.</summary>
    public static readonly ConcurrentDictionary<string, string[]> PaidApps = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A session this stand-in issued: its expiry, the signed-in login name and its tenant.</summary>
    public sealed record IssuedSession(DateTimeOffset ExpiresAtUtc, string UserName, string TenantId);

    /// <summary>Session handles this stand-in issued.</summary>
    public static readonly ConcurrentDictionary<string, IssuedSession> IssuedSessions = new(StringComparer.Ordinal);

    /// <summary>The live session this stand-in issued under the handle, or null.</summary>
    static IssuedSession? LiveSession(string? handle) =>
        handle is not null && IssuedSessions.TryGetValue(handle, out var s) && s.ExpiresAtUtc > DateTimeOffset.UtcNow ? s : null;

    public sealed record SignInRequest(string? UserName, string? DisplayName, string? DeviceName);

    static partial void MapSignIn(WebApplication app)
    {
        app.MapPost("/api/v3/desktop/sign-in", (SignInRequest request) =>
        {
            var userName = request.UserName?.Trim().ToLowerInvariant() ?? "";
            var at = userName.IndexOf('@');
            if (at <= 0 || at == userName.Length - 1) return Results.BadRequest();
            var organization = userName[(at + 1)..];
            var device = string.IsNullOrWhiteSpace(request.DeviceName) ? "device" : request.DeviceName.Trim();
            var handle = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var expires = DateTimeOffset.UtcNow.AddHours(12);
            var tenant = NameGuid("tenant:" + organization);
            IssuedSessions[handle] = new IssuedSession(expires, userName, tenant);
            var dataFolder = app.Configuration["CompanyDataFolder"];
            return Results.Ok(new
            {
                SessionHandle = handle,
                TenantId = tenant,
                UserId = NameGuid("user:" + userName),
                DeviceId = NameGuid("device:" + organization + ":" + device),
                SessionGeneration = 1L,
                DeviceGeneration = 1L,
                ExpiresAtUtc = expires.ToString("O"),
                Revoked = false,
                OrganizationCode = organization,
                CompanyName = organization,
                AuthorizedAppCodes = PaidApps.TryGetValue(organization, out var paid) ? paid : [],
                DataFolder = string.IsNullOrWhiteSpace(dataFolder) ? null : Path.GetFullPath(dataFolder),
            });
        });
    }

    private static string NameGuid(string name) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name))).ToString("D");
}
