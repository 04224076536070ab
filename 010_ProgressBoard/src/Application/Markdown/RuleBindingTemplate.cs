using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown;

/// <summary>
/// 该模板表达“某条规则以什么业务范围解析”，不是已经解析完成的规则快照。
/// </summary>
public sealed record RuleBindingTemplate(
    string RuleId,
    RuleScopeTemplate ScopeTemplate);
