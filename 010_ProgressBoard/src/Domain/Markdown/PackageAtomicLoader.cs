/*
 * Defines a request record holding two strings and two result types that each carry either a
 * success payload or a defined failure code, never both. Each result type's constructor is private
 * and checks that Success, the payload and the code agree. The Succeed and Fail factories are the
 * only way to build a result, and each validates its argument before calling the constructor.
 * Callers should test Success first, then read Input or Candidate on success, or FailureCode on
 * failure.
 */
namespace ProgressBoard.Domain.Markdown;

internal sealed record PackageInputLoadRequest(
    string AuthorityRootId,
    string CanonicalRelativeContainerPath);

internal sealed class RawPackageInputLoadResult
{
    private RawPackageInputLoadResult(
        bool success,
        RawPackageInput? input,
        PackageFailureCode? failureCode)
    {
        // Only two states pass this check. A success has a non-null payload and no code. A failure
        // has a null payload and a code that is a declared enum member. Any other mix throws, for
        // example success true with a null input.
        var successInvariant = success
            && input is not null
            && failureCode is null;
        var failureInvariant = !success
            && input is null
            && failureCode.HasValue
            && Enum.IsDefined(typeof(PackageFailureCode), failureCode.Value);
        if (!successInvariant && !failureInvariant)
        {
            throw new ArgumentException(
                "Raw package input load result invariant is invalid.");
        }

        Success = success;
        Input = input;
        FailureCode = failureCode;
    }

    internal bool Success { get; }
    internal RawPackageInput? Input { get; }
    internal PackageFailureCode? FailureCode { get; }

    internal static RawPackageInputLoadResult Succeed(RawPackageInput input)
    {
        // This null check runs before the constructor, so a null input raises
        // ArgumentNullException rather than the constructor's generic ArgumentException.
        ArgumentNullException.ThrowIfNull(input);
        return new RawPackageInputLoadResult(
            success: true,
            input,
            failureCode: null);
    }

    internal static RawPackageInputLoadResult Fail(
        PackageFailureCode failureCode)
    {
        // Checking the code here raises ArgumentOutOfRangeException that names the parameter and
        // its value. The constructor would reject the same code only with a generic
        // ArgumentException.
        if (!Enum.IsDefined(typeof(PackageFailureCode), failureCode))
        {
            throw new ArgumentOutOfRangeException(
                nameof(failureCode),
                failureCode,
                "Failure code must be defined.");
        }

        return new RawPackageInputLoadResult(
            success: false,
            input: null,
            failureCode);
    }
}

internal sealed class PackageCandidateParseResult
{
    private PackageCandidateParseResult(
        bool success,
        PackageCandidate? candidate,
        PackageFailureCode? failureCode)
    {
        // These are the same two allowed states as the load result, with Candidate as the payload.
        var successInvariant = success
            && candidate is not null
            && failureCode is null;
        var failureInvariant = !success
            && candidate is null
            && failureCode.HasValue
            && Enum.IsDefined(typeof(PackageFailureCode), failureCode.Value);
        if (!successInvariant && !failureInvariant)
        {
            throw new ArgumentException(
                "Package candidate parse result invariant is invalid.");
        }

        Success = success;
        Candidate = candidate;
        FailureCode = failureCode;
    }

    internal bool Success { get; }
    internal PackageCandidate? Candidate { get; }
    internal PackageFailureCode? FailureCode { get; }

    internal static PackageCandidateParseResult Succeed(
        PackageCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return new PackageCandidateParseResult(
            success: true,
            candidate,
            failureCode: null);
    }

    internal static PackageCandidateParseResult Fail(
        PackageFailureCode failureCode)
    {
        if (!Enum.IsDefined(typeof(PackageFailureCode), failureCode))
        {
            throw new ArgumentOutOfRangeException(
                nameof(failureCode),
                failureCode,
                "Failure code must be defined.");
        }

        return new PackageCandidateParseResult(
            success: false,
            candidate: null,
            failureCode);
    }
}
