/*
 * Declares the values passed across package activation: payload evidence, installed-package
 * evidence, an activation result and an acceptance policy. Payload evidence can be built only
 * inside the assembly, and it exposes path, media type, length and hash publicly while keeping its
 * bytes internal. The activation result is a success-or-failure value whose private constructor
 * pairs a successful outcome with a non-blank receipt hash and a failed outcome with no hash. Five
 * factories are its only way in. The policy is a plain record of values that nothing here reads or
 * checks.
 */
using System.Collections.Immutable;

namespace ProgressBoard.Domain.Markdown;

public sealed class PackagePayloadEvidence
{
    /// <summary>
    /// The values are stored exactly as given. Nothing here checks that ByteLength equals the
    /// length of Bytes or that ContentHash matches them, so the caller is responsible for keeping
    /// them consistent.
    /// </summary>
    internal PackagePayloadEvidence(
        string canonicalPath,
        string mediaType,
        ulong byteLength,
        string contentHash,
        ImmutableArray<byte> bytes)
    {
        CanonicalPath = canonicalPath;
        MediaType = mediaType;
        ByteLength = byteLength;
        ContentHash = contentHash;
        Bytes = bytes;
    }

    public string CanonicalPath { get; }
    public string MediaType { get; }
    public ulong ByteLength { get; }
    public string ContentHash { get; }
    /// <summary>
    /// Internal visibility means code outside the assembly sees only the descriptive properties,
    /// never the payload itself.
    /// </summary>
    internal ImmutableArray<byte> Bytes { get; }
}

/// <summary>
/// As a record, its generated equality compares Dependencies using the list object's own Equals.
/// Two records holding equal dependencies in separate list instances are therefore equal only if
/// that list type overrides Equals.
/// </summary>
public sealed record InstalledPackageEvidence(
    string PackageId,
    ulong Version,
    string ContentManifestHash,
    IReadOnlyList<PackageDependency> Dependencies);

public sealed class PackageActivationResult
{
    private PackageActivationResult(
        bool success,
        PackageActivationSuccessOutcome? successOutcome,
        PackageActivationFailureOutcome? failureOutcome,
        string? activationReceiptHash)
    {
        // A success needs a defined success outcome, no failure outcome and a receipt hash that is
        // not null, empty or whitespace. A failure is the mirror: a defined failure outcome, no
        // success outcome and a null hash. For example, a success with hash "  " throws here.
        var successInvariant = success
            && successOutcome.HasValue
            && Enum.IsDefined(
                typeof(PackageActivationSuccessOutcome),
                successOutcome.Value)
            && failureOutcome is null
            && !string.IsNullOrWhiteSpace(activationReceiptHash);
        var failureInvariant = !success
            && successOutcome is null
            && failureOutcome.HasValue
            && Enum.IsDefined(
                typeof(PackageActivationFailureOutcome),
                failureOutcome.Value)
            && activationReceiptHash is null;
        if (!successInvariant && !failureInvariant)
        {
            throw new ArgumentException(
                "Package activation result invariant is invalid.");
        }

        Success = success;
        SuccessOutcome = successOutcome;
        FailureOutcome = failureOutcome;
        ActivationReceiptHash = activationReceiptHash;
    }

    public bool Success { get; }

    public PackageActivationSuccessOutcome? SuccessOutcome { get; }

    public PackageActivationFailureOutcome? FailureOutcome { get; }

    public string? ActivationReceiptHash { get; }

    internal static PackageActivationResult Applied(
        string activationReceiptHash)
    {
        // Validating first reports a blank hash as an ArgumentException that names the parameter.
        // The constructor would also reject it, but without naming which argument was wrong.
        ValidateReceipt(activationReceiptHash);
        return new PackageActivationResult(
            success: true,
            PackageActivationSuccessOutcome.Applied,
            failureOutcome: null,
            activationReceiptHash);
    }

    internal static PackageActivationResult Idempotent(
        string activationReceiptHash)
    {
        // The Idempotent outcome is held to the same receipt rule as Applied, so both success
        // outcomes always carry a usable hash.
        ValidateReceipt(activationReceiptHash);
        return new PackageActivationResult(
            success: true,
            PackageActivationSuccessOutcome.Idempotent,
            failureOutcome: null,
            activationReceiptHash);
    }

    /// <summary>
    /// The failure factories take no arguments and always pass a null hash. They cannot violate the
    /// invariant.
    /// </summary>
    internal static PackageActivationResult Conflict()
    {
        return new PackageActivationResult(
            success: false,
            successOutcome: null,
            PackageActivationFailureOutcome.Conflict,
            activationReceiptHash: null);
    }

    internal static PackageActivationResult OutcomeUnknown()
    {
        return new PackageActivationResult(
            success: false,
            successOutcome: null,
            PackageActivationFailureOutcome.OutcomeUnknown,
            activationReceiptHash: null);
    }

    internal static PackageActivationResult ReconciliationRequired()
    {
        return new PackageActivationResult(
            success: false,
            successOutcome: null,
            PackageActivationFailureOutcome.ReconciliationRequired,
            activationReceiptHash: null);
    }

    private static void ValidateReceipt(string activationReceiptHash)
    {
        // A whitespace-only hash such as " " is rejected the same way as null or empty.
        if (string.IsNullOrWhiteSpace(activationReceiptHash))
        {
            throw new ArgumentException(
                "Activation receipt must not be empty.",
                nameof(activationReceiptHash));
        }
    }
}

/// <summary>
/// This is plain data. The type enforces no relation between the minimum versions and
/// LastPublishedSequence, or between the three capability sets.
/// </summary>
public sealed record PackageAcceptancePolicy(
    DateTimeOffset SnapshotNowUtc,
    string ExpectedTenantId,
    PackageTarget ExpectedTarget,
    string RequiredRingId,
    string CandidateRingId,
    ulong RingMinimumVersion,
    ulong TenantMinimumVersion,
    ulong LastPublishedSequence,
    bool TenantEnabled,
    bool IsOffline,
    IReadOnlySet<string> RingCapabilities,
    IReadOnlySet<string> TenantCapabilities,
    IReadOnlySet<string> RequiredCapabilities,
    IReadOnlyList<InstalledPackageEvidence> InstalledPackages,
    string ApplicationVersion,
    ulong AppliedMigrationVersion);
