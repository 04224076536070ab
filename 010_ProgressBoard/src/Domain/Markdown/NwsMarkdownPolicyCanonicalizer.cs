/*
 * Turns compile-limit policies and request budgets into fixed JSON-shaped text, formatted with the
 * invariant culture, and hashes its UTF-8 bytes with NwsMarkdownCanonicalizer.Sha256Upper.
 * NwsMarkdownDialectPolicy compares these hashes with the stored ones, so any change to key names,
 * key order or formatting breaks every existing hash.
 */
using System.Text;

namespace ProgressBoard.Domain.Markdown;

/// <summary>Culture-free hashes for policy and budget authority.</summary>
public static class NwsMarkdownPolicyCanonicalizer
{
    public static string ComputePolicyHash(CompileLimitPolicy policy)
    {
        // Keys are in alphabetical order; PublishedAtUtc keeps only milliseconds, so two times
        // differing below a millisecond hash the same.
        var payload = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{{\"contextSourceBytes\":{policy.MaxContextSourceBytes}," +
            $"\"graphEdgeLimit\":{policy.MaxGraphEdges}," +
            $"\"graphNodeLimit\":{policy.MaxGraphNodes}," +
            $"\"includeDepthLimit\":{policy.MaxIncludeDepth}," +
            $"\"maxCompiledBytes\":{policy.MaxCompiledBytes}," +
            $"\"maxRequestTokens\":{policy.MaxRequestTokens}," +
            $"\"maxRules\":{policy.MaxRules}," +
            $"\"minAppVersion\":\"{policy.MinAppVersion}\"," +
            $"\"policyId\":\"{policy.PolicyId}\"," +
            $"\"profile\":\"{policy.Profile}\"," +
            $"\"publishedAtUtc\":\"{policy.PublishedAtUtc:yyyy-MM-dd'T'HH:mm:ss.fff'Z'}\"," +
            $"\"semanticModelHash\":\"{policy.SemanticOverlapModelOrRuleSetHash}\"," +
            $"\"semanticPolicyId\":\"{policy.SemanticOverlapPolicyId}\"," +
            $"\"semanticPolicyVersion\":{policy.SemanticOverlapPolicyVersion}," +
            $"\"sourceDocumentLimit\":{policy.MaxSourceDocuments}," +
            $"\"tokenEstimatorId\":\"{policy.RequiredTokenEstimatorVersion}\"," +
            $"\"version\":{policy.Version}}}");
        return NwsMarkdownCanonicalizer.Sha256Upper(Encoding.UTF8.GetBytes(payload));
    }

    public static string ComputeBudgetHash(MarkdownRequestBudget budget)
    {
        // BudgetHash itself is left out, which lets Create hash a budget holding an empty hash and
        // then fill it in; PolicyContentHash ties the result to one policy.
        var payload = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{{\"PolicyContentHash\":\"{budget.PolicyContentHash}\"," +
            $"\"MaxCompiledBytes\":{budget.MaxCompiledBytes}," +
            $"\"MaxRules\":{budget.MaxRules}," +
            $"\"MaxRequestTokens\":{budget.MaxRequestTokens}," +
            $"\"MaxSourceDocuments\":{budget.MaxSourceDocuments}," +
            $"\"MaxContextSourceBytes\":{budget.MaxContextSourceBytes}}}");
        return NwsMarkdownCanonicalizer.Sha256Upper(Encoding.UTF8.GetBytes(payload));
    }
}
