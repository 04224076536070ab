/*
 * Records exchanged by the release gate: the signed envelope read from disk, the lease and
 * activation-state payloads inside it, the gate input, the metadata identity and the decision.
 * Strict deserialization requires JSON member names to match these property names exactly.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard.Application.Release;

/// <summary>
/// Both values are base64, and the signature covers the decoded payload bytes.
/// </summary>
public sealed record SignedReleaseDocument(
    string PayloadBase64,
    string SignatureBase64);

public sealed record ReleaseLeaseClaims(
    string Schema,
    string ReleaseId,
    string BuildId,
    string AppId,
    string ActivationId,
    long RevocationGeneration,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ReleaseExpiresAtUtc,
    DateTimeOffset EntitlementExpiresAtUtc,
    DateTimeOffset DeviceExpiresAtUtc,
    DateTimeOffset OfflineExpiresAtUtc);

/// <summary>
/// LeaseSha256 is the hex SHA-256 of the signed lease payload, and LastTrustedTimeUtc is the
/// earliest current time the gate accepts.
/// </summary>
public sealed record ReleaseActivationState(
    string Schema,
    string ReleaseId,
    string BuildId,
    string AppId,
    string ActivationId,
    long RevocationGeneration,
    DateTimeOffset LastTrustedTimeUtc,
    string LeaseSha256);

public sealed record ReleaseGateInput(
    string ExpectedReleaseId,
    string ExpectedBuildId,
    string ExpectedAppId,
    string PublicKeyPem,
    SignedReleaseDocument Lease,
    SignedReleaseDocument ActivationState,
    DateTimeOffset CurrentUtc);

public sealed record ReleaseInstallationIdentity(
    string ReleaseId,
    string BuildId,
    string AppId);

public sealed record ReleaseGateDecision(
    bool Allowed,
    string ReasonCode,
    DateTimeOffset? EffectiveUntilUtc,
    string DegradedMode)
{
    /// <summary>
    /// Denials always carry no expiry and the SECURITY_BLOCK mode.
    /// </summary>
    public static ReleaseGateDecision Denied(string reasonCode) =>
        new(false, reasonCode, null, "SECURITY_BLOCK");
}
