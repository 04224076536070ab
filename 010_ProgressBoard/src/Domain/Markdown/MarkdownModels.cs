/*
 * Immutable records carry a markdown compile's input and its outcomes: a request bundles rule
 * sources, root rule ids, a limit policy and metadata, and failures and warnings report codes
 * against rule ids.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// Optional members default to requiring P0, zero graph node, edge and source-byte counts, and no
/// request budget.
/// </summary>
public sealed record MarkdownCompileRequest(
    IReadOnlyList<MarkdownRuleSource> Sources,
    IReadOnlyList<string> RootRuleIds,
    CompileLimitPolicy Policy,
    MarkdownCompileMetadata Metadata,
    bool RequireP0 = true,
    int GraphNodeCount = 0,
    int GraphEdgeCount = 0,
    long ContextSourceBytes = 0,
    MarkdownRequestBudget? RequestBudget = null);

public sealed record MarkdownCompileMetadata(
    string RequestId,
    string ScreenId,
    IReadOnlyList<string> ScopeIds,
    IReadOnlyList<string> PackageHashes,
    string ApplicationVersion = "1.0.0");

public sealed record MarkdownCompileFailure(
    CompileFailureCode Code,
    string? RuleId = null,
    string? RelatedRuleId = null);

/// <summary>
/// Every member is required here, unlike a failure, whose rule ids may be null.
/// </summary>
public sealed record MarkdownCompileWarning(
    CompileWarningCode Code,
    string RuleId,
    string RelatedRuleId,
    int ScoreBucket,
    string PolicyId,
    int PolicyVersion,
    string ModelOrRuleSetHash,
    int CommonTokenCount,
    int LeftTokenCount,
    int RightTokenCount,
    string EvidenceHash);
