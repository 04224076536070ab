/*
 * Parses a signed policy from UTF-8 bytes, validates templates and bindings, resolves rules,
 * compiles, and builds a binding manifest. The validators return a nullable failure instead of a
 * result object.
 */
using System.Buffers;

namespace ProgressBoard.Domain.Markdown;

public interface IBrilevioSignedPolicyModule
{
    SignedPolicyParseResult Parse(ReadOnlyMemory<byte> utf8);
    SignedPolicyFailure? ValidateTemplate(RuleScopeTemplate template);
    SignedPolicyDecisionResult ResolveApplicableRules(IReadOnlyList<SignedPolicyRule> applicableRules);
    /// <summary>
    /// requestBudget defaults to null, so callers may omit it, as they may with
    /// ValidateAggregateBudget.
    /// </summary>
    SignedPolicyCompilationResult Compile(SignedPolicyDocument document, IReadOnlyList<ResolvedRuleBinding> bindings,
        AggregateCompileUsage usage, AggregateCompileBudget? requestBudget = null);
    SignedPolicyFailure? ValidateBinding(ResolvedRuleBinding binding);
    ResolvedBindingManifest CreateBindingManifest(IReadOnlyList<ResolvedRuleBinding> bindings);
    CompileFailureCode? ValidateAggregateBudget(AggregateCompileUsage usage, AggregateCompileBudget? requestBudget = null);
}
