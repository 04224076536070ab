// STAND-IN: the sign-in part of the central server. It answers the common login's request for a
// central session plainly from what it is asked: the organisation is the login name's mail
// domain, the tenant, user and device ids are derived from those names, and the session lasts 12
// hours. The apps a company has paid for start empty (unpaid); only a test's own call fills PaidApps.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace CentralServer;

public static partial class Routes
{
    /// <summary>App codes authorised per organisation code; empty unless a test sets them.</summary>
    public static readonly ConcurrentDictionary<string, string[]> PaidApps = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Session handles this stand-in issued, with their expiry.</summary>
    public static readonly ConcurrentDictionary<string, DateTimeOffset> IssuedSessions = new(StringComparer.Ordinal);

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
            IssuedSessions[handle] = expires;
            return Results.Ok(new
            {
                SessionHandle = handle,
                TenantId = NameGuid("tenant:" + organization),
                UserId = NameGuid("user:" + userName),
                DeviceId = NameGuid("device:" + organization + ":" + device),
                SessionGeneration = 1L,
                DeviceGeneration = 1L,
                ExpiresAtUtc = expires.ToString("O"),
                Revoked = false,
                OrganizationCode = organization,
                CompanyName = organization,
                AuthorizedAppCodes = PaidApps.TryGetValue(organization, out var paid) ? paid : [],
            });
        });
    }

    private static string NameGuid(string name) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name))).ToString("D");
}
