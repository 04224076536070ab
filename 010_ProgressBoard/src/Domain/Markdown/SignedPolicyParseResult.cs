using System.Collections.ObjectModel;

namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// The outcome of parsing a signed policy fragment: either a <see cref="SignedPolicyDocument"/>
/// or the failures that prevented one; a failed parse carries no document.
/// </summary>
public sealed record SignedPolicyParseResult(SignedPolicyDocument? Document, IReadOnlyList<SignedPolicyFailure> Failures)
{
    /// <summary>
    /// Needs both a document and no failures; a document with failures still counts as failed.
    /// </summary>
    public bool IsSuccess => Document is not null && Failures.Count == 0;

    /// <summary>
    /// Builds a result with no document and exactly one failure.
    /// </summary>
    public static SignedPolicyParseResult Failed(SignedPolicyFailureCode code, int line = 0, string? field = null) =>
        new(null, new ReadOnlyCollection<SignedPolicyFailure>([new(code, line, field)]));
}
