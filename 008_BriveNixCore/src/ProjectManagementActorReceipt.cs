/*
 * Holds a handoff decision bound to one request, nonce, binary hash and SID fingerprint, and
 * checks and hashes it. IsUsable accepts only allowed, unexpired receipts for the fixed app key
 * and NewProject use.
 */
namespace BriveNix.Core;

using System.Security.Cryptography;
using System.Text;

public sealed record ProjectManagementActorReceipt(
    Guid TenantId, Guid UserId, Guid DeviceId, long SessionGeneration, long DeviceGeneration,
    string AppKey, string Use, bool Allowed, string DecisionCode, DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc, string AuthorityVersion, Guid RequestId, Guid Nonce,
    string TargetBinarySha256, string WindowsSidFingerprint, string ReceiptFingerprint)
{
    public const int ContractVersion = 3;
    public const string ProjectManagementAppKey = "brilevio.progressboard";
    public const string NewProjectUse = "NewProject";
    /// <summary>
    /// Expiry is strict, so a receipt expiring exactly at now fails; 64 is the hex length of a
    /// SHA-256 digest, which is not recomputed here.
    /// </summary>
    public bool IsUsable(DateTimeOffset now) => Allowed && DecisionCode == "OK" && TenantId != Guid.Empty && UserId != Guid.Empty && DeviceId != Guid.Empty && SessionGeneration > 0 && DeviceGeneration > 0 && AppKey == ProjectManagementAppKey && Use == NewProjectUse && ExpiresAtUtc > now && ReceiptFingerprint.Length == 64;
    /// <summary>
    /// UtcTicks makes equal instants with different offsets hash alike; fields join with '|' into
    /// upper-case hex.
    /// </summary>
    public static string Fingerprint(Guid tenantId, Guid userId, Guid deviceId, long sessionGeneration, long deviceGeneration, string appKey, string use, DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc, string authorityVersion, Guid requestId, Guid nonce, string binarySha256, string sidFingerprint)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', tenantId, userId, deviceId, sessionGeneration, deviceGeneration, appKey, use, issuedAtUtc.UtcTicks, expiresAtUtc.UtcTicks, authorityVersion, requestId, nonce, binarySha256, sidFingerprint))));
}
