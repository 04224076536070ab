/*
 * Compiles a request's markdown rule sources into a hashed manifest of the subset reachable from
 * the root rules. Validation runs in stages: policy and metadata, limits, rule ids and references,
 * include and dependency cycles with depth, root selection, exact duplicates, P0 presence, then
 * size and token limits. After each stage, any recorded failure ends compilation through Failed,
 * so later stages can rely on what earlier ones established. Semantic overlap between selected
 * rules yields warnings rather than failures. On success the manifest and its hash are built from
 * ordinally sorted data, so input order does not change the hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;

namespace ProgressBoard.Domain.Markdown;

/// <summary>Deterministic bounded graph closure, exact + semantic duplication checks.</summary>
public sealed partial class NwsMarkdownGraphCompiler : IBrilevioMarkdownGraphCompiler
{
    /// <summary>
    /// Its Version must match the policy's required estimator version, and it counts tokens over
    /// the compiled UTF-8 bytes.
    /// </summary>
    private readonly IBrilevioTokenEstimator _tokenEstimator;

    public NwsMarkdownGraphCompiler(IBrilevioTokenEstimator tokenEstimator)
    {
        _tokenEstimator = tokenEstimator ?? throw new ArgumentNullException(nameof(tokenEstimator));
    }

    /// <summary>
    /// Only the first recorded failure's code reaches the result, so the order of checks decides
    /// which failure is reported when several apply.
    /// </summary>
    public MarkdownCompileResult Compile(MarkdownCompileRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var failures = new List<MarkdownCompileFailure>();
        var warnings = new List<MarkdownCompileWarning>();
        var policy = request.Policy;
        // Unsupported policy, unsupported budget and an estimator version mismatch all record the
        // same SchemaIncompatible code.
        if (!NwsMarkdownDialectPolicy.IsSupported(policy) ||
            !NwsMarkdownDialectPolicy.IsSupported(request.RequestBudget, policy) ||
            _tokenEstimator.Version != policy.RequiredTokenEstimatorVersion)
            failures.Add(new(CompileFailureCode.SchemaIncompatible));
        var budget = request.RequestBudget;
        // Each limit comes from the request budget when one is supplied and from the policy
        // otherwise; a null budget takes every limit from the policy.
        var maxBytes = budget?.MaxCompiledBytes ?? policy.MaxCompiledBytes;
        var maxRules = budget?.MaxRules ?? policy.MaxRules;
        var maxTokens = budget?.MaxRequestTokens ?? policy.MaxRequestTokens;
        var maxDocuments = budget?.MaxSourceDocuments ?? policy.MaxSourceDocuments;
        var maxContextBytes = budget?.MaxContextSourceBytes ?? policy.MaxContextSourceBytes;
        var metadata = request.Metadata;
        // A null metadata short-circuits to a failure, and the early return below keeps later code
        // from dereferencing it. Scope ids must be non-empty, non-blank and unique, package hashes
        // unique uppercase SHA-256, and the app version at least the policy minimum.
        if (metadata is null || string.IsNullOrWhiteSpace(metadata.RequestId) ||
            string.IsNullOrWhiteSpace(metadata.ScreenId) || metadata.ScopeIds.Count == 0 ||
            metadata.ScopeIds.Any(string.IsNullOrWhiteSpace) ||
            metadata.ScopeIds.Distinct(StringComparer.Ordinal).Count() != metadata.ScopeIds.Count ||
            metadata.PackageHashes.Distinct(StringComparer.Ordinal).Count() != metadata.PackageHashes.Count ||
            metadata.PackageHashes.Any(x => !NwsMarkdownCanonicalizer.IsUpperSha256(x)) ||
            !Version.TryParse(metadata.ApplicationVersion, out var appVersion) ||
            !Version.TryParse(policy.MinAppVersion, out var minVersion) ||
            appVersion < minVersion)
            failures.Add(new(CompileFailureCode.SchemaIncompatible));
        if (request.Sources.Count > maxDocuments || request.ContextSourceBytes < 0 ||
            request.ContextSourceBytes > maxContextBytes)
            failures.Add(new(CompileFailureCode.SourceLimitExceeded));
        if (request.GraphNodeCount < 0 || request.GraphEdgeCount < 0 ||
            request.GraphNodeCount > policy.MaxGraphNodes || request.GraphEdgeCount > policy.MaxGraphEdges)
            failures.Add(new(CompileFailureCode.SourceLimitExceeded));
        // A blank or repeated RuleId records RuleIdDuplicate; for a repeated id the first
        // occurrence stays in the map.
        var byId = new Dictionary<string, MarkdownRuleSource>(StringComparer.Ordinal);
        foreach (var source in request.Sources)
        {
            if (string.IsNullOrWhiteSpace(source.RuleId) || !byId.TryAdd(source.RuleId, source))
                failures.Add(new(CompileFailureCode.RuleIdDuplicate, source.RuleId));
            else if (!NwsMarkdownCanonicalizer.IsUpperSha256(source.Document.ContentHash))
                failures.Add(new(CompileFailureCode.SchemaIncompatible, source.RuleId));
        }
        // Returning here guarantees unique ids and valid metadata before any lookups through byId.
        if (failures.Count > 0)
            return Failed(failures, warnings);
        // Each include or depends-on target and each root that names no known rule records its own
        // UnknownRule failure, so cycle detection can index byId without missing keys.
        foreach (var source in request.Sources)
        {
            foreach (var edge in source.Includes.Concat(source.DependsOn).Where(x => !byId.ContainsKey(x)))
                failures.Add(new(CompileFailureCode.UnknownRule, source.RuleId, edge));
        }
        foreach (var root in request.RootRuleIds.Where(x => !byId.ContainsKey(x)))
            failures.Add(new(CompileFailureCode.UnknownRule, root));
        if (failures.Count > 0)
            return Failed(failures, warnings);
        // Both graphs are checked over all sources, not only reachable ones, so a cycle or
        // over-deep chain among unselected rules still fails compilation.
        DetectCycle(byId, x => x.Includes, CompileFailureCode.IncludeCycle, policy.MaxIncludeDepth, failures);
        DetectCycle(byId, x => x.DependsOn, CompileFailureCode.ForbiddenDependencyCycle, policy.MaxIncludeDepth, failures);
        if (failures.Count > 0)
            return Failed(failures, warnings);
        // Maps each rule id reachable through includes to the shallowest depth at which any root
        // reaches it.
        var selected = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var raw in request.RootRuleIds)
            Select(raw, 0, byId, selected, policy.MaxIncludeDepth, failures);
        if (failures.Count > 0)
            return Failed(failures, warnings);
        if (selected.Count > maxRules)
            failures.Add(new(CompileFailureCode.RuleLimitExceeded));
        // Normalized text and its hash are computed once per selected rule and reused for
        // duplicate checks, the compiled material and manifest entries.
        var normalized = selected.Keys.ToDictionary(
            id => id, id => NwsMarkdownCanonicalizer.NormalizeAst(byId[id].Document.Root), StringComparer.Ordinal);
        var normalizedHashes = normalized.ToDictionary(x => x.Key, x => Sha(x.Value), StringComparer.Ordinal);
        // The key joins scope, rule type and normalized hash with U+001F so fields cannot run
        // together; the failure names the two ordinally smallest ids of the first group with more
        // than one member.
        foreach (var group in selected.Keys.GroupBy(id =>
            $"{byId[id].Scope}\u001F{byId[id].RuleType}\u001F{normalizedHashes[id]}", StringComparer.Ordinal))
        {
            var ids = group.Order(StringComparer.Ordinal).ToArray();
            if (ids.Length > 1)
                failures.Add(new(CompileFailureCode.ExactContentDuplicate, ids[0], ids[1]));
        }
        // Every unordered pair is compared once in ordinal order, so n selected rules give
        // n(n-1)/2 comparisons; pairs with equal normalized hashes are skipped.
        var orderedIds = selected.Keys.Order(StringComparer.Ordinal).ToArray();
        for (var i = 0; i < orderedIds.Length; i++)
        for (var j = i + 1; j < orderedIds.Length; j++)
        {
            var left = orderedIds[i];
            var right = orderedIds[j];
            if (normalizedHashes[left] == normalizedHashes[right])
                continue;
            var (score, intersection, leftCount, rightCount) =
                Similarity(normalized[left], normalized[right]);
            // The evidence hash binds both content hashes with the counts and score, so the same
            // inputs always produce the same evidence.
            if (score >= policy.SemanticOverlapThresholdPercent)
            {
                var evidenceHash = Sha(string.Create(
                    CultureInfo.InvariantCulture,
                    $"{normalizedHashes[left]}\u001F{normalizedHashes[right]}\u001F{intersection}\u001F{leftCount}\u001F{rightCount}\u001F{score}"));
                warnings.Add(new(
                    CompileWarningCode.SemanticOverlap,
                    left,
                    right,
                    Bucket(score),
                    policy.SemanticOverlapPolicyId,
                    policy.SemanticOverlapPolicyVersion,
                    policy.SemanticOverlapModelOrRuleSetHash,
                    intersection,
                    leftCount,
                    rightCount,
                    evidenceHash));
            }
        }
        // When P0 is required, at least one selected rule must be P0.
        if (request.RequireP0 && selected.Keys.All(x => !byId[x].IsP0))
            failures.Add(new(CompileFailureCode.P0Missing));
        if (failures.Count > 0)
            return Failed(failures, warnings);
        // One line per rule in ordinal id order, each ending in a newline; its UTF-8 byte length
        // is what maxBytes limits.
        var material = string.Join(
            '\n',
            orderedIds.Select(x => $"{x}\u001F{byId[x].Scope}\u001F{byId[x].RuleType}\u001F{normalized[x]}")) +
            '\n';
        var contentBytes = Encoding.UTF8.GetBytes(material);
        if (contentBytes.Length > maxBytes)
            failures.Add(new(CompileFailureCode.RuleLimitExceeded));
        // An estimator overflow is treated as int.MaxValue, which fails whenever maxTokens is
        // below it; a negative count also fails.
        int tokens;
        try { tokens = _tokenEstimator.CountTokens(contentBytes); }
        catch (OverflowException) { tokens = int.MaxValue; }
        if (tokens < 0 || tokens > maxTokens)
            failures.Add(new(CompileFailureCode.TokenLimitExceeded));
        if (failures.Count > 0)
            return Failed(failures, warnings);
        var entries = orderedIds.Select(id => new CompiledRuleManifestEntry(
            id, byId[id].Scope, byId[id].RuleType, byId[id].Priority,
            byId[id].IsP0, normalizedHashes[id], byId[id].Document.ContentHash, selected[id])).ToArray();
        // Sources not reached from any root are listed as NotReachable, while sourceHashes below
        // covers every source, selected or not.
        var excludedEntries = request.Sources
            .Where(x => !selected.ContainsKey(x.RuleId))
            .OrderBy(x => x.RuleId, StringComparer.Ordinal)
            .Select(x => new ExcludedRuleManifestEntry(x.RuleId, MarkdownRuleExclusionReason.NotReachable))
            .ToArray();
        var sourceHashes = request.Sources
            .OrderBy(x => x.RuleId, StringComparer.Ordinal)
            .Select(x => new RuleSourceHash(x.RuleId, x.Document.ContentHash))
            .ToArray();
        // Scopes and packages are sorted before hashing and stored sorted, so callers listing them
        // in different orders get the same manifest hash.
        var sortedScopes = metadata.ScopeIds.Order(StringComparer.Ordinal).ToArray();
        var sortedPackages = metadata.PackageHashes.Order(StringComparer.Ordinal).ToArray();
        var manifestHashMaterial = BuildManifestHashMaterial(
            metadata with { ScopeIds = sortedScopes, PackageHashes = sortedPackages },
            policy,
            budget,
            maxBytes,
            maxRules,
            maxTokens,
            maxDocuments,
            maxContextBytes,
            entries,
            excludedEntries,
            sourceHashes);
        var manifest = new CompiledSubsetManifest(
            policy.PolicyId, policy.Version, policy.Profile, policy.PolicyContentHash,
            policy.PublishedAtUtc, policy.MinAppVersion, maxBytes, maxRules, maxTokens,
            maxDocuments, maxContextBytes, budget?.BudgetHash ?? string.Empty, _tokenEstimator.Version,
            metadata.RequestId, metadata.ScreenId, sortedScopes, entries,
            excludedEntries, sourceHashes, sortedPackages, entries.Length,
            contentBytes.Length, tokens, entries.Any(x => x.IsP0), Sha(manifestHashMaterial));
        return MarkdownCompileResult.Succeed(manifest, warnings.ToImmutableArray());
    }

    /// <summary>
    /// Depth-first walk over includes. A rule already recorded at the same or a smaller depth is
    /// not walked again, but reaching it at a smaller depth lowers its depth and re-walks its
    /// children. For example, C first reached as A→B→C gets 2, and a later D→C lowers it to 1.
    /// Passing maxDepth records DepthExceeded and stops that branch. Earlier cycle rejection keeps
    /// the recursion finite.
    /// </summary>
    private static void Select(string id, int depth, IReadOnlyDictionary<string, MarkdownRuleSource> byId,
        IDictionary<string, int> selected, int maxDepth, ICollection<MarkdownCompileFailure> failures)
    {
        if (depth > maxDepth)
        {
            failures.Add(new(CompileFailureCode.DepthExceeded, id));
            return;
        }
        if (selected.TryGetValue(id, out var previous) && previous <= depth)
            return;
        selected[id] = depth;
        foreach (var child in byId[id].Includes)
            Select(child, depth + 1, byId, selected, maxDepth, failures);
    }

    /// <summary>
    /// Depth-first search where state 1 means on the current path and 2 means finished, with height
    /// holding the longest edge chain below a finished node. Meeting a node still on the path is a
    /// cycle. Meeting a finished node checks depth plus its height without re-walking. For example,
    /// with maxDepth 3, a node of height 2 reached at depth 2 gives 4 &gt; 3 and records
    /// DepthExceeded. Starting from every key covers disconnected parts.
    /// </summary>
    private static void DetectCycle(IReadOnlyDictionary<string, MarkdownRuleSource> byId,
        Func<MarkdownRuleSource, IReadOnlyList<string>> edges, CompileFailureCode cycleCode,
        int maxDepth, ICollection<MarkdownCompileFailure> failures)
    {
        var state = new Dictionary<string, byte>(StringComparer.Ordinal);
        var height = new Dictionary<string, int>(StringComparer.Ordinal);
        int Visit(string id, int depth)
        {
            if (depth > maxDepth)
            {
                failures.Add(new(CompileFailureCode.DepthExceeded, id));
                return 0;
            }
            if (state.TryGetValue(id, out var current))
            {
                if (current == 1)
                    failures.Add(new(cycleCode, id));
                else if (depth + height[id] > maxDepth)
                    failures.Add(new(CompileFailureCode.DepthExceeded, id));
                return current == 2 ? height[id] : 0;
            }
            state[id] = 1;
            var longest = 0;
            foreach (var child in edges(byId[id]))
                longest = Math.Max(longest, Visit(child, depth + 1) + 1);
            state[id] = 2;
            height[id] = longest;
            return longest;
        }
        foreach (var id in byId.Keys)
            Visit(id, 0);
    }

    /// <summary>
    /// Jaccard overlap of distinct lowercase word sets as a floored percentage. For example,
    /// {a,b,c} and {b,c,d} share 2 of 4 words, giving 50. An empty set on either side scores 0.
    /// </summary>
    private static (int Score, int Intersection, int LeftCount, int RightCount) Similarity(
        string left, string right)
    {
        var l = Words(left);
        var r = Words(right);
        if (l.Count == 0 || r.Count == 0)
            return (0, 0, l.Count, r.Count);
        var intersection = l.Intersect(r, StringComparer.Ordinal).Count();
        var union = l.Union(r, StringComparer.Ordinal).Count();
        return ((int)Math.Floor(intersection * 100d / union), intersection, l.Count, r.Count);
    }

    /// <summary>
    /// Builds line-oriented key=value text in a fixed field order with pipe separators inside
    /// lines, using invariant culture and a fixed timestamp format so the hash does not depend on
    /// the machine's culture. Entries, exclusions and sources are appended in the order passed in,
    /// which the caller has already sorted.
    /// </summary>
    private static string BuildManifestHashMaterial(
        MarkdownCompileMetadata metadata,
        CompileLimitPolicy policy,
        MarkdownRequestBudget? budget,
        int maxCompiledBytes,
        int maxRules,
        int maxRequestTokens,
        int maxSourceDocuments,
        long maxContextSourceBytes,
        IReadOnlyList<CompiledRuleManifestEntry> entries,
        IReadOnlyList<ExcludedRuleManifestEntry> excluded,
        IReadOnlyList<RuleSourceHash> sourceHashes)
    {
        var c = CultureInfo.InvariantCulture;
        var output = new StringBuilder()
            .Append("policy=").Append(policy.PolicyId).Append('|')
            .Append(policy.Version.ToString(c)).Append('|').Append(policy.Profile).Append('|')
            .Append(policy.PolicyContentHash).Append('|')
            .Append(policy.PublishedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", c)).Append('|')
            .Append(policy.MinAppVersion).Append('\n')
            .Append("limits=").Append(maxCompiledBytes.ToString(c)).Append('|')
            .Append(maxRules.ToString(c)).Append('|').Append(maxRequestTokens.ToString(c)).Append('|')
            .Append(maxSourceDocuments.ToString(c)).Append('|')
            .Append(maxContextSourceBytes.ToString(c)).Append('|')
            .Append(budget?.BudgetHash ?? string.Empty).Append('\n')
            .Append("request=").Append(metadata.RequestId).Append('\n')
            .Append("screen=").Append(metadata.ScreenId).Append('\n')
            .Append("app=").Append(metadata.ApplicationVersion).Append('\n');
        foreach (var scope in metadata.ScopeIds)
            output.Append("scope=").Append(scope).Append('\n');
        foreach (var entry in entries)
            output.Append("included=").Append(entry.RuleId).Append('|')
                .Append(entry.NormalizedContentHash).Append('|').Append(entry.SourceContentHash)
                .Append('|').Append(entry.Depth.ToString(c)).Append('\n');
        foreach (var entry in excluded)
            output.Append("excluded=").Append(entry.RuleId).Append('|').Append(entry.Reason).Append('\n');
        foreach (var source in sourceHashes)
            output.Append("source=").Append(source.RuleId).Append('|')
                .Append(source.ContentHash).Append('\n');
        foreach (var package in metadata.PackageHashes)
            output.Append("package=").Append(package).Append('\n');
        return output.ToString();
    }

    /// <summary>
    /// Words are runs of letters or digits after invariant lowercasing, so punctuation splits words
    /// and repeats collapse into one entry.
    /// </summary>
    private static HashSet<string> Words(string text)
    {
        return WordRegex().Matches(text.ToLowerInvariant()).Cast<Match>().Select(x => x.Value).ToHashSet(StringComparer.Ordinal);
    }
    /// <summary>
    /// Scores round down to the nearest listed bucket, and anything below 85 reports 80: 87 gives
    /// 85, and 60 gives 80.
    /// </summary>
    private static int Bucket(int score) => score >= 95 ? 95 : score >= 90 ? 90 : score >= 85 ? 85 : 80;
    /// <summary>
    /// Convert.ToHexString yields uppercase hex, the same form IsUpperSha256 checks for in inputs.
    /// </summary>
    private static string Sha(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// The result carries only the first failure's code, and an empty failure list is rejected.
    /// </summary>
    private static MarkdownCompileResult Failed(
        IReadOnlyList<MarkdownCompileFailure> failures,
        IReadOnlyList<MarkdownCompileWarning> warnings)
    {
        if (failures.Count == 0)
            throw new ArgumentException("At least one compile failure is required.", nameof(failures));
        return MarkdownCompileResult.Fail(failures[0].Code);
    }

    /// <summary>
    /// Matches maximal runs of Unicode letters and digits.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex WordRegex();
}
