/*
 * One failure code with an optional line and field, defaulting to 0 and null.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record SignedPolicyFailure(SignedPolicyFailureCode Code, int Line = 0, string? Field = null);
