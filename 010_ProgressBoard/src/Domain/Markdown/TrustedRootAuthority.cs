/*
 * Sets the size and count limits for root trust input, and lists the evidence codes that trust
 * checks report. The internal enum tells an advancing trust-floor acceptance apart from an
 * idempotent one.
 */
using System.Security.Cryptography;

namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// The keyset byte limit 262_144 is 256 × 1024, and the revocation byte limit 1_048_576 is 1024 ×
/// 1024.
/// </summary>
public static class RootTrustInputLimitsV1
{
    public const int MaxKeysetCanonicalBytes = 262_144;
    public const int MaxSigningKeyCount = 256;
    public const int MaxRevocationCanonicalBytes = 1_048_576;
    public const int MaxRevokedKeyIdCount = 4_096;
    public const int MaxRevokedPackageIdCount = 4_096;
}

public enum RootTrustEvidenceCode
{
    Verified,
    PinUnavailable,
    PinInvalid,
    KeysetSchemaInvalid,
    KeysetHashMismatch,
    KeysetSignatureInvalid,
    RevocationSchemaInvalid,
    RevocationHashMismatch,
    RevocationSignatureInvalid,
    RevocationStale,
    OfflineGraceUnavailable,
}

internal enum TrustFloorAcceptanceSuccessOutcome
{
    Advanced,
    Idempotent,
}
