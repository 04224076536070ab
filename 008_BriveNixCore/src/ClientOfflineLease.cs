/*
 * Issues and checks offline leases signed with HMAC-SHA256 under a key of at least 32 bytes. Issue
 * vets the claims, dedupes and sorts the capabilities, serializes them to JSON and signs the
 * Base64 text itself. Validate recomputes that signature over the same text and compares it in
 * fixed time before parsing anything, then matches each binding against caller values and a
 * trusted clock. A separate policy admits outbound connections only to HTTPS on port 443 with all
 * three certificate checks passed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BriveNix.Core;

public sealed record ClientOfflineLease(string Payload, string Signature);

public sealed record ClientOfflineClaims(
    Guid TenantId,
    Guid UserId,
    Guid DeviceId,
    string AppId,
    string WindowsSid,
    string[] Capabilities,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset LastTrustedTime,
    long Generation);

public sealed class ClientOfflineLeaseAuthority
{
    private readonly byte[] _key;

    public ClientOfflineLeaseAuthority(ReadOnlySpan<byte> key) =>
        _key = key.Length >= 32 ? key.ToArray() : throw new ArgumentException("Offline key must be 256 bits.", nameof(key));

    public ClientOfflineLease Issue(ClientOfflineClaims claims)
    {
        // A lease must cover at least one instant, start its trusted clock no earlier than issue,
        // and carry generation 1 or higher.
        if (string.IsNullOrWhiteSpace(claims.WindowsSid)
            || claims.Capabilities.Length == 0
            || claims.ExpiresAt <= claims.IssuedAt
            || claims.LastTrustedTime < claims.IssuedAt
            || claims.Generation < 1)
            throw new InvalidOperationException("Offline claim is invalid.");
        // Ordinal dedupe and sort make equal sets serialize identically, e.g.
        // ["write","read","write"] becomes ["read","write"].
        var payload = Convert.ToBase64String(
            JsonSerializer.SerializeToUtf8Bytes(claims with
            {
                Capabilities = claims.Capabilities.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray()
            }));
        return new(payload, Sign(payload));
    }

    public bool Validate(
        ClientOfflineLease lease,
        Guid tenantId,
        Guid userId,
        Guid deviceId,
        string appId,
        string windowsSid,
        string requestedCapability,
        DateTimeOffset trustedNow,
        long currentGeneration)
    {
        byte[] supplied;
        try { supplied = Convert.FromHexString(lease.Signature); }
        catch (FormatException) { return false; }
        // Both sides are compared as bytes, so hex case in the supplied signature does not matter,
        // and a length mismatch just yields false.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(Sign(lease.Payload)), supplied)) return false;
        ClientOfflineClaims? claims;
        try { claims = JsonSerializer.Deserialize<ClientOfflineClaims>(Convert.FromBase64String(lease.Payload)); }
        catch (Exception ex) when (ex is FormatException or JsonException) { return false; }
        // Both window ends are inclusive, so trustedNow equal to ExpiresAt still passes, and
        // raising the current generation rejects every older lease.
        return claims is not null
            && claims.TenantId == tenantId && claims.UserId == userId && claims.DeviceId == deviceId
            && claims.AppId == appId && claims.WindowsSid == windowsSid && claims.Generation == currentGeneration
            && trustedNow >= claims.LastTrustedTime && trustedNow <= claims.ExpiresAt
            && claims.Capabilities.Contains(requestedCapability, StringComparer.Ordinal);
    }

    private string Sign(string payload) => Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(payload)));
}

public sealed class OutboundTlsPolicy
{
    public bool Authorize(Uri destination, bool certificateTrusted, bool hostnameMatched, bool revocationChecked) =>
        destination.Scheme == Uri.UriSchemeHttps && destination.Port == 443
        && certificateTrusted && hostnameMatched && revocationChecked;
}
