/*
 * Defines the claim shapes of two release documents: a lease with identifiers, a revocation
 * generation and four expiry times, and an activation state with a lease SHA-256 string and a last
 * trusted time.
 */
using System;

namespace ProgressBoard.Application.Release
{
    public sealed record ReleaseLeaseClaims(
        string Schema,
        string ReleaseId,
        string BuildId,
        string AppId,
        string PolicyVersion,
        string ActivationId,
        long RevocationGeneration,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ReleaseExpiresAtUtc,
        DateTimeOffset EntitlementExpiresAtUtc,
        DateTimeOffset DeviceExpiresAtUtc,
        DateTimeOffset OfflineExpiresAtUtc);

    /// <summary>
    /// Repeats the lease's identifiers, activation id and revocation generation, so the two
    /// documents can be matched field by field.
    /// </summary>
    public sealed record ReleaseActivationState(
        string Schema,
        string ReleaseId,
        string BuildId,
        string AppId,
        string ActivationId,
        long RevocationGeneration,
        string LeaseSha256,
        DateTimeOffset LastTrustedTimeUtc);
}
