/*
 * Issues signed, single-use handoff envelopes that bind parent and child PIDs, app, file path,
 * hash, user SID and expiry. Issue checks the fields and HMAC-signs the JSON text. TryConsume
 * verifies that signature in fixed time, parses, compares each binding, and finally records the
 * request ID in an in-memory set so the same envelope succeeds only once per authority instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BriveNix.Core;

public sealed record HandoffRequest(
    Guid RequestId,
    int ParentPid,
    int ChildPid,
    string AppId,
    string CanonicalPath,
    string Sha256,
    string WindowsUserSid,
    long SessionGeneration,
    DateTimeOffset ExpiresAt);

public sealed record HandoffEnvelope(string Payload, string Signature);

public sealed class OneTimeHandoffAuthority
{
    private readonly byte[] _key;
    /// <summary>
    /// Grows with every successful consume; nothing shown removes entries.
    /// </summary>
    private readonly HashSet<Guid> _consumed = [];

    public OneTimeHandoffAuthority(ReadOnlySpan<byte> key) =>
        _key = key.Length >= 32 ? key.ToArray() : throw new ArgumentException("A 256-bit key is required.", nameof(key));

    public HandoffEnvelope Issue(HandoffRequest request)
    {
        // Only the length of the hash is checked, 64 matching hex SHA-256.
        if (request.ParentPid <= 0 || request.ChildPid <= 0 || string.IsNullOrWhiteSpace(request.AppId)
            || string.IsNullOrWhiteSpace(request.CanonicalPath) || request.Sha256.Length != 64 || string.IsNullOrWhiteSpace(request.WindowsUserSid))
            throw new ArgumentException("Invalid handoff binding.", nameof(request));
        var payload = JsonSerializer.Serialize(request);
        return new(payload, Sign(payload));
    }

    public bool TryConsume(HandoffEnvelope envelope, DateTimeOffset now, int parentPid, int childPid,
        string appId, string canonicalPath, string sha256, string windowsUserSid, out HandoffRequest? request)
    {
        // Every false return leaves request null.
        request = null;
        byte[] supplied;
        try { supplied = Convert.FromHexString(envelope.Signature); }
        catch (FormatException) { return false; }
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(Sign(envelope.Payload)), supplied))
            return false;
        HandoffRequest? claim;
        try { claim = JsonSerializer.Deserialize<HandoffRequest>(envelope.Payload); }
        catch (JsonException) { return false; }
        // Expiry is strict here, so ExpiresAt equal to now fails. Paths are resolved against the
        // current directory and compared ignoring case. The ID is recorded last, so a failed check
        // does not use it up.
        if (claim is null || claim.ExpiresAt <= now || claim.ParentPid != parentPid || claim.ChildPid != childPid
            || !string.Equals(claim.AppId, appId, StringComparison.Ordinal)
            || !string.Equals(Path.GetFullPath(claim.CanonicalPath), Path.GetFullPath(canonicalPath), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(claim.Sha256, sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(claim.WindowsUserSid, windowsUserSid, StringComparison.Ordinal)
            || !_consumed.Add(claim.RequestId))
            return false;
        request = claim;
        return true;
    }

    private string Sign(string payload) => Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(payload)));
}
