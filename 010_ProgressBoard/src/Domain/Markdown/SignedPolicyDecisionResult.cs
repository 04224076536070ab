/*
 * Holds the winning rules and the failures; success means no failures were recorded.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record SignedPolicyDecisionResult(
    IReadOnlyList<SignedPolicyRule> Winners,
    IReadOnlyList<SignedPolicyFailure> Failures)
{
    public bool IsSuccess => Failures.Count == 0;
}
