/*
 * Parses a policy Markdown document into ordered rule records, picks one winning rule per decision
 * key, validates scope templates and runtime bindings, and compiles a manifest of hashes. Parse
 * checks the exact title, the fixed heading sequence and one JSON rule per '- rule: ' line; each
 * JSON must equal its own rebuilt canonical form, and ids must be unique, sorted and free of
 * replacement cycles. Compile first checks the aggregate budget and then requires exactly one
 * valid binding per rule with a matching scope. It then runs ResolveApplicableRules over every
 * rule, demands a P0 winner, and combines the canonical rule hash, the binding manifest hash and
 * the budget hash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ProgressBoard.Domain.Markdown;

public sealed partial class BrilevioSignedPolicyModule : IBrilevioSignedPolicyModule
{
    /// <summary>
    /// Enum.GetValues returns the values sorted by underlying value, and that is the order the
    /// headings must follow; Parse walks this array with a running index.
    /// </summary>
    private static readonly SignedPolicyHeadingCode[] HeadingOrder = Enum.GetValues<SignedPolicyHeadingCode>();

    /// <summary>
    /// '- rule:' lines may appear only under these headings; any other heading may hold only prose.
    /// </summary>
    private static readonly HashSet<SignedPolicyHeadingCode> RuleHeadings =
    [
        SignedPolicyHeadingCode.AllowedContext, SignedPolicyHeadingCode.AllowedFunctions,
        SignedPolicyHeadingCode.RequiredUserConfirmation, SignedPolicyHeadingCode.ForbiddenActions,
        SignedPolicyHeadingCode.OutputAndSavePolicy, SignedPolicyHeadingCode.FailureBehavior
    ];

    /// <summary>
    /// Used as a membership test so that an integer cast to an undefined scope value is rejected
    /// before the scope switches run.
    /// </summary>
    private static readonly SignedPolicyScope[] ScopeOrder = Enum.GetValues<SignedPolicyScope>();

    /// <summary>
    /// Screen ids accepted for a non-admin template's ProductScreenId; the comparison is ordinal,
    /// so case and spacing must match exactly.
    /// </summary>
    private static readonly HashSet<string> ProductScreenIds = new(StringComparer.Ordinal)
    {
        "PM-000", "PM-001", "PM-010", "PM-100", "PM-110", "PM-200", "PM-300", "PM-400",
        "PM-500", "PM-600", "PM-700", "PM-800", "PM-850", "PM-900", "PM-910", "PM-920"
    };

    [SuppressMessage("SonarQube", "S2589", Justification = "Defensive remediation preserved.")]
    public SignedPolicyParseResult Parse(ReadOnlyMemory<byte> utf8)
    {
        // Input is rejected when canonical decoding fails, when the text is empty, or when it ends
        // in a blank line; a single trailing newline is allowed and is stripped below.
        if (!NwsMarkdownCanonicalizer.TryDecodeCanonical(
                utf8.Span, out var text, out _) ||
            text.Length == 0 || text.EndsWith("\n\n", StringComparison.Ordinal))
        {
            return SignedPolicyParseResult.Failed(
                SignedPolicyFailureCode.SchemaInvalid);
        }

        var lines = text.Split('\n');
        // Splitting "a\nb\n" gives ["a","b",""], so only the empty element produced by the final
        // newline is dropped; blank lines inside the text stay.
        if (lines.Length > 0 && lines[^1].Length == 0)
        {
            lines = lines[..^1];
        }

        if (lines.Length == 0 || lines[0] != Title)
        {
            return SignedPolicyParseResult.Failed(
                SignedPolicyFailureCode.SchemaInvalid, 1, "title");
        }

        // Index into HeadingOrder of the last heading seen, with -1 meaning none yet; the check
        // after the loop relies on it reaching the final index.
        var heading = -1;
        SignedPolicyHeadingCode? currentHeading = null;
        var rules = new List<SignedPolicyRule>();
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.StartsWith('#'))
            {
                // The pre-increment runs only after the prefix and enum parse succeed, so each
                // heading must be exactly the next expected one. For example, with headings A, B,
                // C, a '## C' right after '## A' moves the index to 1, compares C with B and
                // fails; a repeated or extra heading fails the same way.
                if (!line.StartsWith("## ", StringComparison.Ordinal) ||
                    !Enum.TryParse(line[3..], out SignedPolicyHeadingCode parsedHeading) ||
                    ++heading >= HeadingOrder.Length || parsedHeading != HeadingOrder[heading])
                {
                    return SignedPolicyParseResult.Failed(
                        SignedPolicyFailureCode.SchemaInvalid, i + 1, "heading");
                }

                currentHeading = parsedHeading;
                continue;
            }

            // The JSON is taken from index 8, just past '- rule: ', so exactly one space must
            // follow the colon.
            if (line.StartsWith("- rule:", StringComparison.Ordinal))
            {
                if (currentHeading is null || !RuleHeadings.Contains(currentHeading.Value) ||
                    !line.StartsWith("- rule: ", StringComparison.Ordinal))
                {
                    return SignedPolicyParseResult.Failed(
                        SignedPolicyFailureCode.SchemaInvalid, i + 1, "rule");
                }

                var rule = ParseRule(line[8..], currentHeading.Value);
                if (rule is null)
                {
                    return SignedPolicyParseResult.Failed(
                        SignedPolicyFailureCode.SchemaInvalid, i + 1, "rule");
                }

                rules.Add(rule);
                continue;
            }

            // Only blank lines may sit between the title and the first heading.
            if (currentHeading is null && line.Length > 0)
            {
                return SignedPolicyParseResult.Failed(
                    SignedPolicyFailureCode.SchemaInvalid, i + 1, "freeSection");
            }

            // Any other line containing 'rule:', such as an indented rule line, fails here instead
            // of being accepted as prose under a heading.
            if (line.Contains("rule:", StringComparison.Ordinal))
            {
                return SignedPolicyParseResult.Failed(
                    SignedPolicyFailureCode.SchemaInvalid, i + 1, "rule");
            }
        }

        // The index reaches the last position only when every heading has been seen; a missing
        // trailing heading is reported at the last line.
        if (heading != HeadingOrder.Length - 1)
        {
            return SignedPolicyParseResult.Failed(
                SignedPolicyFailureCode.SchemaInvalid, lines.Length, "heading");
        }

        if (rules.Select(x => x.RuleId).Distinct(StringComparer.Ordinal).Count() != rules.Count)
        {
            return SignedPolicyParseResult.Failed(
                SignedPolicyFailureCode.SchemaInvalid, 0, "ruleId");
        }

        if (rules.Select(x => x.CanonicalJcs).Distinct(StringComparer.Ordinal).Count() != rules.Count)
        {
            return SignedPolicyParseResult.Failed(
                SignedPolicyFailureCode.ExactContentDuplicate);
        }

        // Rules must already be in canonical order: heading position, then priority by enum value,
        // then scope name compared as UTF-8 bytes, then rule id ordinally. Because rule ids are
        // unique, no two rules tie, so any rule the sort would move makes SequenceEqual fail. For
        // example, Admin sorts before Global because 'A' (0x41) is less than 'G'.
        var sorted = rules
            .OrderBy(x => Array.IndexOf(HeadingOrder, x.Heading))
            .ThenBy(x => x.Priority)
            .ThenBy(x => Encoding.UTF8.GetBytes(x.Scope.ToString()), ByteArrayComparer.Instance)
            .ThenBy(x => x.RuleId, StringComparer.Ordinal)
            .ToArray();
        if (!rules.SequenceEqual(sorted))
        {
            return SignedPolicyParseResult.Failed(
                SignedPolicyFailureCode.SchemaInvalid, 0, "ruleOrder");
        }

        var byId = rules.ToDictionary(x => x.RuleId, StringComparer.Ordinal);
        foreach (var rule in rules.Where(x => x.ReplacesRuleId is not null))
        {
            // A replacement must name a different existing rule with the same decision key and
            // scope; the heading may differ.
            if (rule.ReplacesRuleId == rule.RuleId ||
                !byId.TryGetValue(rule.ReplacesRuleId!, out var replaced) ||
                replaced.DecisionKey != rule.DecisionKey || replaced.Scope != rule.Scope)
            {
                return SignedPolicyParseResult.Failed(
                    SignedPolicyFailureCode.SchemaInvalid, 0, "replacesRuleId");
            }

            // Walks the chain from this rule and fails when an id repeats. For example, if A
            // replaces B and B replaces A, seen starts as {A}, B is added and followed, and then
            // A's add returns false.
            var seen = new HashSet<string>(StringComparer.Ordinal) { rule.RuleId };
            var current = rule;
            while (current.ReplacesRuleId is not null)
            {
                if (!seen.Add(current.ReplacesRuleId) ||
                    !byId.TryGetValue(current.ReplacesRuleId, out current))
                {
                    return SignedPolicyParseResult.Failed(
                        SignedPolicyFailureCode.SchemaInvalid, 0, "replacementCycle");
                }
            }
        }

        // The rule JSON strings are joined with newlines and end in one newline, or the result is
        // empty when there are no rules; Compile hashes exactly these bytes.
        var canonical = Encoding.UTF8.GetBytes(
            string.Join('\n', rules.Select(x => x.CanonicalJcs)) +
            (rules.Count == 0 ? "" : "\n"));

        return new SignedPolicyParseResult(
            new SignedPolicyDocument(rules, canonical),
            []);
    }

    /// <summary>
    /// For each decision key, keeps the candidates with the most specific scope, then the lowest
    /// priority value, then the strongest effect, and finally drops any candidate that another tied
    /// candidate replaces. Exactly one must remain; otherwise the whole call fails with a
    /// RuleConflict naming that key and returns no winners. For example, an Allow at Document beats
    /// a Deny at Task because scope is compared before effect.
    /// </summary>
    public SignedPolicyDecisionResult ResolveApplicableRules(
        IReadOnlyList<SignedPolicyRule> applicableRules)
    {
        var winners = new List<SignedPolicyRule>();
        foreach (var group in applicableRules.GroupBy(x => x.DecisionKey, StringComparer.Ordinal))
        {
            var bestScope = group.Max(x => ScopeSpecificity(x.Scope));
            // Min picks the lowest enum value, so a priority declared earlier in the enum wins.
            var bestPriority = group.Where(x => ScopeSpecificity(x.Scope) == bestScope).Min(x => x.Priority);
            var byPriority = group
                .Where(x => ScopeSpecificity(x.Scope) == bestScope && x.Priority == bestPriority)
                .ToArray();
            var bestEffect = byPriority.Max(x => EffectSpecificity(x.Effect));
            var tied = byPriority.Where(x => EffectSpecificity(x.Effect) == bestEffect).ToArray();
            // Two fully tied rules with no replacement link between them both survive and cause a
            // conflict. No rule survives when tied rules replace each other, which Parse rejects
            // but a direct caller's list can contain.
            var winner = tied
                .Where(candidate => !tied.Any(other => other.ReplacesRuleId == candidate.RuleId))
                .ToArray();
            if (winner.Length != 1)
            {
                return new SignedPolicyDecisionResult(
                    [],
                    [new SignedPolicyFailure(SignedPolicyFailureCode.RuleConflict, 0, group.Key)]);
            }

            winners.Add(winner[0]);
        }

        // Winners are ordered by decision key ordinally; an empty input succeeds with no winners.
        return new SignedPolicyDecisionResult(
            [.. winners.OrderBy(x => x.DecisionKey, StringComparer.Ordinal)], []);
    }

    /// <summary>
    /// Returns null when the template is valid. Admin scope is judged entirely by
    /// AdminCapabilityRegistryV1.TryResolve, and other scopes must leave both admin fields null.
    /// </summary>
    public SignedPolicyFailure? ValidateTemplate(RuleScopeTemplate template)
    {
        if (template.ScopeRegistryVersion != 1 || !ScopeOrder.Contains(template.Scope))
        {
            return new SignedPolicyFailure(
                SignedPolicyFailureCode.SchemaInvalid, 0, "scopeTemplate");
        }

        if (template.Scope == SignedPolicyScope.Admin)
        {
            return !AdminCapabilityRegistryV1.TryResolve(
                template.ProductScreenId, template.AdminAccessMode,
                template.AdminCapabilityRegistryVersion, out _)
                ? new SignedPolicyFailure(
                    SignedPolicyFailureCode.SchemaInvalid, 0, "adminAccessMode")
                : null;
        }

        if (template.AdminAccessMode is not null ||
            template.AdminCapabilityRegistryVersion is not null)
        {
            return new SignedPolicyFailure(
                SignedPolicyFailureCode.SchemaInvalid, 0, "adminAccessMode");
        }

        var screenRequired = template.Scope == SignedPolicyScope.Screen;
        // Because && binds tighter than ||, this reads as (id set and unlisted) or (Screen scope
        // and id missing). For example, Tenant with a null id passes, while Screen with "PM-999"
        // fails.
        return template.ProductScreenId is not null && !ProductScreenIds.Contains(template.ProductScreenId) ||
               screenRequired && template.ProductScreenId is null
            ? new SignedPolicyFailure(
                SignedPolicyFailureCode.SchemaInvalid, 0, "productScreenId")
            : null;
    }

    public SignedPolicyCompilationResult Compile(
        SignedPolicyDocument document, IReadOnlyList<ResolvedRuleBinding> bindings,
        AggregateCompileUsage usage,
        AggregateCompileBudget? requestBudget = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Budget checks run first, so an over-budget request fails before any binding or rule
        // work.
        var budgetFailure = ValidateAggregateBudget(usage, requestBudget);
        if (budgetFailure is not null)
        {
            return SignedPolicyCompilationResult.FailCompile(budgetFailure.Value);
        }

        if (bindings.Count != document.Rules.Count ||
            bindings.Select(x => x.RuleId).Distinct(StringComparer.Ordinal).Count() != bindings.Count ||
            bindings.Any(x => ValidateBinding(x) is not null) ||
            // Scope authority belongs to the emitted signed rule, never to the
            // runtime binding, so the binding cannot broaden or reuse a scope.
            bindings.Any(binding => !document.Rules.Any(rule =>
                rule.RuleId == binding.RuleId && rule.Scope == binding.Scope)) ||
            !bindings.Select(x => x.RuleId).Order(StringComparer.Ordinal)
                .SequenceEqual(document.Rules.Select(x => x.RuleId).Order(StringComparer.Ordinal),
                    StringComparer.Ordinal))
        {
            return SignedPolicyCompilationResult.FailPolicy(
                [new SignedPolicyFailure(
                    SignedPolicyFailureCode.BindingInvalid)]);
        }

        // Conflicts are resolved over all of the document's rules at once, not over a per-request
        // subset.
        var decisions = ResolveApplicableRules(document.Rules);
        if (!decisions.IsSuccess)
        {
            return SignedPolicyCompilationResult.FailPolicy(decisions.Failures);
        }

        // At least one winning rule must be P0; a P0 rule that loses its decision key does not
        // count.
        if (!decisions.Winners.Any(x => x.Priority == SignedPolicyPriority.P0))
        {
            return SignedPolicyCompilationResult.FailPolicy(
                [new SignedPolicyFailure(SignedPolicyFailureCode.P0Missing)]);
        }

        var bindingManifest = CreateBindingManifest(bindings);

        // Winner ids are sorted ordinally so that the manifest does not depend on decision-key
        // order. The usage hash and versions are passed through only after ValidateAggregateBudget
        // has matched them.
        return SignedPolicyCompilationResult.Succeed(new SignedPolicyCompiledManifest(
            [.. decisions.Winners.Select(x => x.RuleId).Order(StringComparer.Ordinal)],
            NwsMarkdownCanonicalizer.Sha256Upper(document.CanonicalRuleBytes.Span),
            bindingManifest.BindingManifestHash,
            usage.BudgetHash,
            usage.BudgetSchemaVersion,
            usage.TokenEstimatorVersion));
    }

    /// <summary>
    /// Each scope requires a specific set of ids and forbids the rest. Has treats null, empty and
    /// whitespace-only strings as absent.
    /// </summary>
    public SignedPolicyFailure? ValidateBinding(ResolvedRuleBinding b)
    {
        if (b.ScopeRegistryVersion != 1 || !ScopeOrder.Contains(b.Scope))
        {
            return new SignedPolicyFailure(
                SignedPolicyFailureCode.BindingInvalid);
        }

        // Non-admin scopes must carry no admin fields, although an empty capability set is still
        // allowed.
        if (b.Scope != SignedPolicyScope.Admin &&
            (b.AdminAccessMode is not null || b.AdminCapabilityRegistryVersion is not null ||
             b.Capabilities is { Count: > 0 }))
        {
            return new SignedPolicyFailure(
                SignedPolicyFailureCode.BindingInvalid);
        }

        var tenant = Has(b.TenantId);
        var screen = Has(b.ScreenId);
        var project = Has(b.ProjectId);
        var basicInfo = Has(b.BasicInfoId);
        var major = Has(b.MajorId);
        var middle = Has(b.MiddleId);
        var task = Has(b.TaskId);
        var document = Has(b.DocumentId);
        var calendarEvent = Has(b.EventId);
        // Covers only ids below screen level; the tenant, screen and user ids are checked
        // separately per scope.
        var none = !project && !basicInfo && !major && !middle && !task && !document &&
                   !calendarEvent;
        // BasicInfo, Document and Calendar each hang directly off a project, while Middle needs
        // project, major and middle, and Task needs that whole chain plus the task id. Global
        // forbids the deeper ids but does not inspect the tenant or screen ids. UserProfile
        // requires the current and profile user ids to be equal, compared ordinally.
        var valid = b.Scope switch
        {
            SignedPolicyScope.Global => none,
            SignedPolicyScope.Tenant or SignedPolicyScope.Screen => tenant && screen && none,
            SignedPolicyScope.Project =>
                tenant && screen && project && !basicInfo && !major && !middle && !task &&
                !document && !calendarEvent,
            SignedPolicyScope.BasicInfo =>
                tenant && screen && project && basicInfo && !major && !middle && !task &&
                !document && !calendarEvent,
            SignedPolicyScope.Major =>
                tenant && screen && project && major && !basicInfo && !middle && !task &&
                !document && !calendarEvent,
            SignedPolicyScope.Middle =>
                tenant && screen && project && major && middle && !basicInfo && !task &&
                !document && !calendarEvent,
            SignedPolicyScope.Task =>
                tenant && screen && project && major && middle && task && !basicInfo &&
                !document && !calendarEvent,
            SignedPolicyScope.Document =>
                tenant && screen && project && document && !basicInfo && !major && !middle &&
                !task && !calendarEvent,
            SignedPolicyScope.Calendar =>
                tenant && screen && project && calendarEvent && !basicInfo && !major && !middle &&
                !task && !document,
            SignedPolicyScope.Admin =>
                tenant && screen && none && !Has(b.CurrentUserId) && !Has(b.ProfileUserId) &&
                AdminCapabilityRegistryV1.IsExactResolvedSet(
                    b.ScreenId, b.AdminAccessMode, b.AdminCapabilityRegistryVersion,
                    b.Capabilities),
            SignedPolicyScope.UserProfile =>
                tenant && screen && none && Has(b.CurrentUserId) &&
                b.CurrentUserId == b.ProfileUserId,
            _ => false
        };

        return valid ? null : new SignedPolicyFailure(SignedPolicyFailureCode.BindingInvalid);
    }

    /// <summary>
    /// Sorting by rule id makes the hash independent of input order, and OrderBy keeps duplicate
    /// ids in their input order. Each binding is written with a fixed alphabetical key order, and
    /// the UTF-8 bytes of the array are hashed.
    /// </summary>
    public ResolvedBindingManifest CreateBindingManifest(
        IReadOnlyList<ResolvedRuleBinding> bindings)
    {
        var ordered = bindings.OrderBy(x => x.RuleId, StringComparer.Ordinal).ToArray();
        var json = "[" + string.Join(',', ordered.Select(BindingJson)) + "]";
        return new ResolvedBindingManifest(ordered,
            NwsMarkdownCanonicalizer.Sha256Upper(Encoding.UTF8.GetBytes(json)));
    }

    public CompileFailureCode? ValidateAggregateBudget(
        AggregateCompileUsage usage,
        AggregateCompileBudget? requestBudget = null)
    {
        // These are literal protocol-pinned ceilings. Consumer-supplied budgets
        // are requests and must not be able to raise the release compiler's cap.
        var registryBudget = new AggregateCompileBudget(
            1,
            57344,
            170,
            256,
            4194304,
            32000,
            "BRILEVIO-TOKEN-ESTIMATOR-1.0");
        // Without a request budget, the registry ceilings are the effective budget, and the
        // request check compares them with themselves.
        var effectiveBudget = requestBudget ?? registryBudget;
        // A request may only ask for an equal or smaller budget; the schema
        // version and the estimator must match the registry exactly.
        var requestBelowRegistry =
            effectiveBudget.BudgetSchemaVersion == 1 &&
            effectiveBudget.TokenEstimatorVersion == registryBudget.TokenEstimatorVersion &&
            effectiveBudget.PolicyBytes <= registryBudget.PolicyBytes &&
            effectiveBudget.Rules <= registryBudget.Rules &&
            effectiveBudget.SourceDocuments <= registryBudget.SourceDocuments &&
            effectiveBudget.ContextSourceBytes <= registryBudget.ContextSourceBytes &&
            effectiveBudget.RequestTokens <= registryBudget.RequestTokens;

        ulong totalTokens;
        try
        {
            // The checked addition turns a wrap-around, such as ulong.MaxValue plus 1, into a
            // budget failure instead of a small total that would pass.
            totalTokens = checked(usage.EstimatedInputTokens + usage.ReservedOutputTokens);
        }
        catch (OverflowException)
        {
            return CompileFailureCode.AggregateBudgetExceeded;
        }

        // The budget hash is recomputed, so a caller-supplied value must match
        // the reported usage and the effective token ceiling.
        var usageBelowRequest =
            usage.BudgetSchemaVersion == 1 &&
            usage.TokenEstimatorVersion == registryBudget.TokenEstimatorVersion &&
            usage.PolicyBytes <= effectiveBudget.PolicyBytes &&
            usage.Rules <= effectiveBudget.Rules &&
            usage.SourceDocuments <= effectiveBudget.SourceDocuments &&
            usage.ContextSourceBytes <= effectiveBudget.ContextSourceBytes &&
            totalTokens <= effectiveBudget.RequestTokens &&
            usage.BudgetHash == BudgetHash(usage, effectiveBudget.RequestTokens);
        // Null means the budget passed: the request fits under the registry, and the usage fits
        // under the request.
        return requestBelowRegistry && usageBelowRequest
            ? null
            : CompileFailureCode.AggregateBudgetExceeded;
    }

    /// <summary>
    /// Returns null for any problem, including exceptions from JSON parsing or from GetString on a
    /// non-string value. The object must have exactly these seven keys in this alphabetical order.
    /// The last step requires the input to equal the rebuilt canonical string, so extra whitespace,
    /// a different escape style or a different number format is rejected.
    /// </summary>
    private static SignedPolicyRule? ParseRule(string json, SignedPolicyHeadingCode heading)
    {
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow
            });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var properties = root.EnumerateObject().ToArray();
            var allowed = new[]
            {
                "decisionKey", "effect", "priority", "replacesRuleId", "ruleId", "scope", "statement"
            };
            if (properties.Length != allowed.Length ||
                !properties.Select(x => x.Name).SequenceEqual(allowed, StringComparer.Ordinal) ||
                properties.Select(x => x.Name).Distinct(StringComparer.Ordinal).Count() != allowed.Length)
            {
                return null;
            }

            // A JSON null yields an empty key that fails the regex. Two dotted segments such as
            // "a.b" make 3 bytes, the smallest size allowed.
            var decisionKey = properties[0].Value.GetString() ?? string.Empty;
            var decisionKeyInvalid = !DecisionKeyRegex().IsMatch(decisionKey) ||
                                     Encoding.UTF8.GetByteCount(decisionKey) is < 3 or > 128;
            // Enum.TryParse is case-sensitive here. A numeric string that names a defined value
            // parses but rebuilds as the name, so the final equality check rejects it.
            if (decisionKeyInvalid ||
                !Enum.TryParse(properties[1].Value.GetString(), out SignedPolicyEffect effect) ||
                !Enum.TryParse(properties[2].Value.GetString(), out SignedPolicyPriority priority) ||
                properties[3].Value.ValueKind is not (JsonValueKind.String or JsonValueKind.Null) ||
                properties[4].Value.ValueKind is not JsonValueKind.String ||
                properties[5].Value.ValueKind is not JsonValueKind.String ||
                properties[6].Value.ValueKind is not JsonValueKind.String)
            {
                return null;
            }

            var replaces = properties[3].Value.ValueKind == JsonValueKind.Null
                ? null
                : properties[3].Value.GetString();
            var ruleId = properties[4].Value.GetString()!;
            // A rule id is the fixed prefix, one or more dash-separated uppercase or digit
            // segments, and then a dash with exactly three digits. A replaced id must follow the
            // same form.
            if (!RuleIdRegex().IsMatch(ruleId) ||
                replaces is not null && !RuleIdRegex().IsMatch(replaces) ||
                !Enum.TryParse(properties[5].Value.GetString(), out SignedPolicyScope scope))
            {
                return null;
            }

            var statement = properties[6].Value.GetString()!;
            if (!IsValidStatement(statement))
            {
                return null;
            }

            // Reconstructing and comparing gives each rule a single accepted byte form, which the
            // canonical bytes built in Parse depend on.
            var canonical = BuildRuleJcs(decisionKey, effect, priority, replaces, ruleId, scope, statement);
            return canonical == json
                ? new SignedPolicyRule(decisionKey, effect, priority, replaces, ruleId, scope,
                    statement, heading, canonical)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keys are in the same order ParseRule demands, with no whitespace, and a missing replacement
    /// is written as a JSON null literal.
    /// </summary>
    private static string BuildRuleJcs(string decisionKey, SignedPolicyEffect effect,
        SignedPolicyPriority priority, string? replaces, string ruleId, SignedPolicyScope scope,
        string statement) =>
        $"{{\"decisionKey\":{Quote(decisionKey)},\"effect\":{Quote(effect.ToString())},\"priority\":{Quote(priority.ToString())}," +
        $"\"replacesRuleId\":{(replaces is null ? "null" : Quote(replaces))},\"ruleId\":{Quote(ruleId)}," +
        $"\"scope\":{Quote(scope.ToString())},\"statement\":{Quote(statement)}}}";

    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters such as '&lt;' unescaped, so
    /// rule JSON must use those characters literally to match the rebuilt form.
    /// </summary>
    private static string Quote(string value) =>
        JsonSerializer.Serialize(value, new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });

    private static bool Has(string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Keys are alphabetical, null ids become JSON null, and capabilities are sorted, with a null
    /// set written as an empty array.
    /// </summary>
    private static string BindingJson(ResolvedRuleBinding b) =>
        $"{{\"adminAccessMode\":{b.AdminAccessMode switch { null => "null", var v => Quote(v.ToString()!) }}," +
        $"\"adminCapabilityRegistryVersion\":{b.AdminCapabilityRegistryVersion?.ToString(CultureInfo.InvariantCulture) ?? "null"}," +
        $"\"basicInfoId\":{Qn(b.BasicInfoId)}," +
        // Ordinal ordering keeps the binding hash stable across processes
        // and cultures with different culture-sensitive ordering.
        $"\"capabilities\":[{string.Join(',', (b.Capabilities ?? new HashSet<string>())
            .Order(StringComparer.Ordinal).Select(Quote))}]," +
        $"\"currentUserId\":{Qn(b.CurrentUserId)},\"documentId\":{Qn(b.DocumentId)},\"eventId\":{Qn(b.EventId)}," +
        $"\"majorId\":{Qn(b.MajorId)},\"middleId\":{Qn(b.MiddleId)},\"profileUserId\":{Qn(b.ProfileUserId)}," +
        $"\"projectId\":{Qn(b.ProjectId)},\"ruleId\":{Quote(b.RuleId)},\"scope\":{Quote(b.Scope.ToString())}," +
        $"\"scopeRegistryVersion\":{b.ScopeRegistryVersion},\"screenId\":{Qn(b.ScreenId)},\"taskId\":{Qn(b.TaskId)}," +
        $"\"tenantId\":{Qn(b.TenantId)}}}";

    private static string Qn(string? value) => value is null ? "null" : Quote(value);

    /// <summary>
    /// The effective token ceiling is part of the hashed JSON, so the same usage produces a
    /// different hash under a smaller requested RequestTokens; ValidateAggregateBudget compares
    /// against this value.
    /// </summary>
    public static string BudgetHash(AggregateCompileUsage usage, ulong maxRequestTokens)
    {
        var json =
            $"{{\"budgetSchemaVersion\":{usage.BudgetSchemaVersion},\"estimatedInputTokens\":{usage.EstimatedInputTokens}," +
            $"\"maxRequestTokens\":{maxRequestTokens},\"reservedOutputTokens\":{usage.ReservedOutputTokens}," +
            $"\"tokenEstimatorVersion\":{Quote(usage.TokenEstimatorVersion)}}}";
        return NwsMarkdownCanonicalizer.Sha256Upper(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// A higher number means a more specific scope and wins first in ResolveApplicableRules; an
    /// undefined value scores 0.
    /// </summary>
    private static int ScopeSpecificity(SignedPolicyScope scope) => scope switch
    {
        SignedPolicyScope.Document => 12,
        SignedPolicyScope.Task => 11,
        SignedPolicyScope.Calendar => 10,
        SignedPolicyScope.BasicInfo => 9,
        SignedPolicyScope.Middle => 8,
        SignedPolicyScope.Major => 7,
        SignedPolicyScope.Project => 6,
        SignedPolicyScope.UserProfile => 5,
        SignedPolicyScope.Screen => 4,
        SignedPolicyScope.Admin => 3,
        SignedPolicyScope.Tenant => 2,
        SignedPolicyScope.Global => 1,
        _ => 0
    };

    /// <summary>
    /// Deny beats RequireConfirmation, which beats every other effect, but only after scope and
    /// priority have tied.
    /// </summary>
    private static int EffectSpecificity(SignedPolicyEffect effect) => effect switch
    {
        SignedPolicyEffect.Deny => 3,
        SignedPolicyEffect.RequireConfirmation => 2,
        _ => 1
    };

    private const string Title = "# Screen AI Policy";

    /// <summary>
    /// Compares bytes lexicographically with null first, and a shorter prefix sorts first. For
    /// example, "Task" sorts before "Tenant" because 0x61 is less than 0x65.
    /// </summary>
    private sealed class ByteArrayComparer : IComparer<byte[]>
    {
        public static ByteArrayComparer Instance { get; } = new();

        public int Compare(byte[]? x, byte[]? y)
        {
            return (x, y) switch
            {
                (null, null) => 0,
                (null, _) => -1,
                (_, null) => 1,
                _ => x.AsSpan().SequenceCompareTo(y)
            };
        }
    }

    /// <summary>
    /// A statement must be non-empty, in NFC form, and free of U+FFFD. It also may not contain C0
    /// or C1 controls (including newline and tab), bidirectional embedding, override or isolate
    /// controls, or noncharacters.
    /// </summary>
    private static bool IsValidStatement(string value)
    {
        if (value.Length == 0 || !value.IsNormalized(NormalizationForm.FormC))
        {
            return false;
        }

        if (value.Contains('\uFFFD', StringComparison.Ordinal))
        {
            return false;
        }

        var graphemes = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            // Counts Unicode scalar values, so a character built from several code points, such as
            // an emoji with a modifier, counts more than once toward the limit of 1000.
            graphemes++;
            var codePoint = rune.Value;
            // The mask matches the last two code points of every plane. For example, 0x1FFFF &
            // 0xFFFE gives 0xFFFE.
            var disallowedControl =
                codePoint is >= 0x0000 and <= 0x001f or >= 0x007f and <= 0x009f or
                    >= 0x202a and <= 0x202e or >= 0x2066 and <= 0x2069 ||
                codePoint is >= 0xfdd0 and <= 0xfdef ||
                (codePoint & 0xfffe) == 0xfffe;
            if (disallowedControl)
            {
                return false;
            }
        }

        return graphemes <= 1000;
    }

    [GeneratedRegex("^BRILEVIO-[A-Z0-9]+(?:-[A-Z0-9]+)*-[0-9]{3}$", RegexOptions.CultureInvariant)]
    private static partial Regex RuleIdRegex();

    /// <summary>
    /// Each segment is a lowercase letter followed by lowercase letters or digits, with two to
    /// eight dot-separated segments; "ai.save" matches, while "ai" does not.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9]*(?:\\.[a-z][a-z0-9]*){1,7}$", RegexOptions.CultureInvariant)]
    private static partial Regex DecisionKeyRegex();
}
