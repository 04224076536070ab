/*
 * Carries the outcome of one Markdown compilation as a single immutable value: the policy used,
 * the effective limits, the request and screen context, the included and excluded rules with their
 * source and package hashes, the resulting totals and a content hash.
 */
using System.Collections.Immutable;

namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// Record equality compares each member with its default comparer, so two manifests whose list
/// members hold equal items in different list instances are not equal.
/// </summary>
public sealed record CompiledSubsetManifest(
    string PolicyId,
    int PolicyVersion,
    MarkdownCompilationProfile Profile,
    string PolicyContentHash,
    DateTimeOffset PolicyPublishedAtUtc,
    string? MinAppVersion,
    int EffectiveMaxCompiledBytes,
    int EffectiveMaxRules,
    int EffectiveMaxRequestTokens,
    int EffectiveMaxSourceDocuments,
    long EffectiveMaxContextSourceBytes,
    string BudgetHash,
    string TokenEstimatorVersion,
    string RequestId,
    string ScreenId,
    IReadOnlyList<string> ScopeIds,
    IReadOnlyList<CompiledRuleManifestEntry> Rules,
    IReadOnlyList<ExcludedRuleManifestEntry> ExcludedRules,
    IReadOnlyList<RuleSourceHash> SourceHashes,
    IReadOnlyList<string> PackageHashes,
    int IncludedRuleCount,
    int CompiledUtf8Bytes,
    int EstimatedTokens,
    bool P0Included,
    string ContentHash);
