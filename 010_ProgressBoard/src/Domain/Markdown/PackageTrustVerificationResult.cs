namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// Represents the outcome of session package trust verification.
/// </summary>
/// <param name="IsVerified">Whether the package passed trust verification.</param>
/// <param name="FailureCode">The typed failure code when verification fails.</param>
/// <param name="EvidenceCode">A machine-readable evidence reference for audit and diagnostics.</param>

public sealed record PackageTrustVerificationResult(
    bool IsVerified,
    PackageFailureCode? FailureCode,
    string? EvidenceCode = null)
{
    /// <summary>
    /// Creates a successful trust verification result.
    /// </summary>
    public static PackageTrustVerificationResult Verified() => new(true, null);

    /// <summary>
    /// Creates a failed trust verification result with the specified code and evidence.
    /// </summary>
    /// <param name="code">The typed failure code.</param>
    /// <param name="evidence">The machine-readable evidence reference.</param>
    public static PackageTrustVerificationResult Failed(PackageFailureCode code, string evidence) => new(false, code, evidence);
}
