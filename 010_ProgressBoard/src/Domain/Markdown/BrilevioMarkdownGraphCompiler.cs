/*
 * Compiles a markdown request into a result and lists the compile failure and warning codes.
 */
namespace ProgressBoard.Domain.Markdown;

public interface IBrilevioMarkdownGraphCompiler
{
    MarkdownCompileResult Compile(MarkdownCompileRequest request);
}

/// <summary>
/// Thirteen codes with no None member; RuleIdDuplicate is value 0 and the default.
/// </summary>
public enum CompileFailureCode
{
    RuleIdDuplicate, ExactContentDuplicate, UnknownRule, BrokenReference, IncludeCycle, ForbiddenDependencyCycle,
    DepthExceeded, SourceLimitExceeded, RuleLimitExceeded, TokenLimitExceeded, AggregateBudgetExceeded, P0Missing, SchemaIncompatible
}

public enum CompileWarningCode
{
    SemanticOverlap
}
