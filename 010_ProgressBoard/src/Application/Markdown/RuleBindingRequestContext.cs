namespace ProgressBoard.Application.Markdown;

/// <summary>
/// 规则绑定请求都必须携带租户、操作者、会话与操作标识。
/// </summary>
public sealed record RuleBindingRequestContext(
    MarkdownTenantId TenantId,
    MarkdownActorUserId ActorUserId,
    MarkdownSessionId SessionId,
    MarkdownOperationId OperationId);
