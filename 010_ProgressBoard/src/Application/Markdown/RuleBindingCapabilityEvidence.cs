namespace ProgressBoard.Application.Markdown;

/// <summary>
/// 授权证据只能来自服务端事实：定义是否启用、用户是否当前被指派，以及时间窗口是否有效。
/// </summary>
public sealed record RuleBindingCapabilityEvidence(
    string CapabilityCode,
    bool DefinitionEnabled,
    bool AssignedToActor,
    DateTimeOffset ValidFromUtc,
    DateTimeOffset? ValidUntilUtc);
