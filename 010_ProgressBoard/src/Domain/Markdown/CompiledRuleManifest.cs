/*
 * Positional records with value equality describe a rule manifest: compiled entries carry metadata
 * and two hashes, while excluded entries carry a reason.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record CompiledRuleManifestEntry(
    string RuleId,
    string Scope,
    string RuleType,
    int Priority,
    bool IsP0,
    string NormalizedContentHash,
    string SourceContentHash,
    int Depth);

public sealed record ExcludedRuleManifestEntry(
    string RuleId,
    MarkdownRuleExclusionReason Reason);
