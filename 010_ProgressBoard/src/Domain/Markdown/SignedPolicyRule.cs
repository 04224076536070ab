namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// One parsed signed policy rule. <see cref="CanonicalJcs"/> holds the rule's canonical JSON form.
/// </summary>
public sealed record SignedPolicyRule(
    string DecisionKey,
    SignedPolicyEffect Effect,
    SignedPolicyPriority Priority,
    string? ReplacesRuleId,
    string RuleId,
    SignedPolicyScope Scope,
    string Statement,
    SignedPolicyHeadingCode Heading,
    string CanonicalJcs);
