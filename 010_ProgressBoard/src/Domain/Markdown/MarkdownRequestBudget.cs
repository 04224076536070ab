namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// Provider-specific knowledge-context budget, deliberately subordinate to
/// <see cref="CompileLimitPolicy"/>. Estimator and provider identity are
/// intentionally absent until provider-private token APIs fail closed and a
/// selection-time sealed provider manifest exists.
/// </summary>
public sealed record MarkdownRequestBudget(
    string PolicyContentHash,
    int MaxCompiledBytes,
    int MaxRules,
    int MaxRequestTokens,
    int MaxSourceDocuments,
    long MaxContextSourceBytes,
    string BudgetHash)
{
    /// <summary>
    /// Copies the policy's content hash into the budget, so the budget is valid only against the
    /// policy with that hash. Values are taken as given, and IsSupported decides whether they fit
    /// under the policy's limits.
    /// </summary>
    public static MarkdownRequestBudget Create(
        CompileLimitPolicy policy,
        int maxCompiledBytes,
        int maxRules,
        int maxRequestTokens,
        int maxSourceDocuments,
        long maxContextSourceBytes)
    {
        // BudgetHash starts empty because the hash covers only the six limit fields and must be
        // computed from a complete record first.
        var budget = new MarkdownRequestBudget(
            policy.PolicyContentHash,
            maxCompiledBytes,
            maxRules,
            maxRequestTokens,
            maxSourceDocuments,
            maxContextSourceBytes,
            string.Empty);
        // The hash is sealed last, so any later `with` change to a limit leaves BudgetHash stale
        // and fails IsSupported.
        return budget with { BudgetHash = NwsMarkdownPolicyCanonicalizer.ComputeBudgetHash(budget) };
    }
}
