/*
 * Immutable handoff request carrying identity, generation counters, target binary hash, SID
 * fingerprint and request time.
 */
namespace BriveNix.Core;

public sealed record ProjectManagementActorHandoffRequest(
    Guid RequestId, Guid Nonce, string SessionHandle, Guid TenantId, Guid UserId, Guid DeviceId,
    long SessionGeneration, long DeviceGeneration, string AppKey, string TargetBinarySha256,
    string WindowsSidFingerprint, DateTimeOffset RequestedAtUtc);
