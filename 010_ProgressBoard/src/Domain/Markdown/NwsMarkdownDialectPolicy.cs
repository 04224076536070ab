/*
 * Defines the fixed vocabulary of nws-project-markdown/v1 documents and decides whether a parse
 * policy, compile-limit policy or request budget may be used with it. The field and node-type sets
 * compare case-sensitively, and the server-owned and customer sets are derived from the larger
 * lists. Each IsSupported check lets a value tighten the reference limits but not loosen them.
 */
namespace ProgressBoard.Domain.Markdown;

/// <summary>Closed, server-owned policy for <c>nws-project-markdown/v1</c>.</summary>
public static class NwsMarkdownDialectPolicy
{
    public const string Schema = "nws-project-markdown/v1";
    public const string DocumentRole = "ProjectKnowledge";

    public static IReadOnlySet<string> CodeFenceLanguages { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            string.Empty, "text", "json", "yaml", "xml", "csharp", "powershell", "sql", "bash"
        };
    public static IReadOnlyList<string> ProjectionFieldOrder { get; } =
        [
            "schema", "direction", "documentRole", "documentId", "nodeId", "tenantId", "projectId",
            "nodeType", "entityId", "sourceVersion", "projectionVersion", "state", "title", "slug",
            "createdAtUtc", "updatedAtUtc", "contentHash", "eventCursor", "retentionClass",
            "attachmentManifestHash"
        ];

    public static IReadOnlyList<string> CustomerImportFieldOrder { get; } =
        ["schema", "direction", "documentRole", "title", "slug"];
    /// <summary>
    /// Static initializers run in text order, so this must stay below both lists; it yields the 15
    /// projection fields an import does not carry, such as documentId and contentHash.
    /// </summary>
    public static IReadOnlySet<string> ServerOwnedFields { get; } =
        new HashSet<string>(
            ProjectionFieldOrder.Except(CustomerImportFieldOrder),
            StringComparer.Ordinal);
    public static IReadOnlySet<string> ProjectedNodeTypes { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "Project", "Major", "Middle", "Task", "Document", "ChatThread", "CalendarEvent",
            "ExternalOrder", "NotebookLink", "UserRef", "Screen"
        };
    /// <summary>
    /// Keeps 9 of the 11 projected types; it too needs the set above to be initialized first.
    /// </summary>
    public static IReadOnlySet<string> CustomerNodeTypes { get; } =
        new HashSet<string>(
            ProjectedNodeTypes.Where(x => x is not "UserRef" and not "Screen"),
            StringComparer.Ordinal);

    public static bool IsSupported(MarkdownParsePolicy policy)
    {
        var v1 = MarkdownParsePolicy.V1;
        // Id and version must match V1 exactly, and each limit must lie between 1 and V1's value,
        // so a policy with MaxLinks 0 is rejected.
        return policy.PolicyId == v1.PolicyId && policy.Version == v1.Version
            && policy.MaxTotalBytes > 0 && policy.MaxTotalBytes <= v1.MaxTotalBytes
            && policy.MaxFrontmatterBytes > 0 && policy.MaxFrontmatterBytes <= v1.MaxFrontmatterBytes
            && policy.MaxBodyBytes > 0 && policy.MaxBodyBytes <= v1.MaxBodyBytes
            && policy.MaxAstDepth > 0 && policy.MaxAstDepth <= v1.MaxAstDepth
            && policy.MaxAstNodes > 0 && policy.MaxAstNodes <= v1.MaxAstNodes
            && policy.MaxHeadings > 0 && policy.MaxHeadings <= v1.MaxHeadings
            && policy.MaxLinks > 0 && policy.MaxLinks <= v1.MaxLinks
            && policy.MaxAttachments > 0 && policy.MaxAttachments <= v1.MaxAttachments
            && policy.MaxSingleAttachmentBytes > 0
            && policy.MaxSingleAttachmentBytes <= v1.MaxSingleAttachmentBytes
            && policy.MaxDocumentAttachmentBytes > 0
            && policy.MaxDocumentAttachmentBytes <= v1.MaxDocumentAttachmentBytes;
    }

    public static bool IsSupported(CompileLimitPolicy policy)
    {
        CompileLimitPolicy authority;
        // An unknown profile makes Authority throw, and that becomes false here instead of
        // escaping.
        try { authority = CompileLimitPolicy.Authority(policy.Profile); }
        catch (ArgumentOutOfRangeException) { return false; }
        // Matching the authority is not enough; the stored PolicyContentHash must also equal a
        // freshly computed one.
        return policy == authority && NwsMarkdownPolicyCanonicalizer.ComputePolicyHash(policy)
            == policy.PolicyContentHash;
    }

    /// <summary>
    /// A null budget passes; otherwise it must name this policy's content hash, keep each limit
    /// between 1 and the policy's, and still match its BudgetHash, so a with-copy that was not
    /// rehashed fails.
    /// </summary>
    public static bool IsSupported(MarkdownRequestBudget? budget, CompileLimitPolicy policy)
        => budget is null || (
            budget.PolicyContentHash == policy.PolicyContentHash
            && budget.MaxCompiledBytes > 0
            && budget.MaxCompiledBytes <= policy.MaxCompiledBytes
            && budget.MaxRules > 0 && budget.MaxRules <= policy.MaxRules
            && budget.MaxRequestTokens > 0
            && budget.MaxRequestTokens <= policy.MaxRequestTokens
            && budget.MaxSourceDocuments > 0
            && budget.MaxSourceDocuments <= policy.MaxSourceDocuments
            && budget.MaxContextSourceBytes > 0
            && budget.MaxContextSourceBytes <= policy.MaxContextSourceBytes
            && NwsMarkdownPolicyCanonicalizer.ComputeBudgetHash(budget) == budget.BudgetHash);
}
