/*
 * Wraps each markdown request identifier in its own string type, groups them with an expected
 * source version into one request context, pairs failures with a code, and fixes the allowed
 * retention class names.
 */
namespace ProgressBoard.Application.Markdown;
public readonly record struct MarkdownTenantId(string Value); public readonly record struct MarkdownActorUserId(string Value); public readonly record struct MarkdownSessionId(string Value); public readonly record struct MarkdownProjectId(string Value); public readonly record struct MarkdownScopeId(string Value); public readonly record struct MarkdownOperationId(string Value);
public sealed record MarkdownRequestContext(MarkdownTenantId TenantId,MarkdownActorUserId ActorUserId,MarkdownSessionId SessionId,MarkdownProjectId ProjectId,MarkdownScopeId ScopeId,ulong ExpectedSourceVersion,MarkdownOperationId OperationId);
public sealed record MarkdownApplicationFailure(MarkdownApplicationFailureCode Code);
/// <summary>
/// Lookups use ordinal comparison, so a name counts only on an exact case-sensitive match:
/// "LegalHold" is in the set, "legalhold" is not.
/// </summary>
public static class MarkdownRetentionClassV1 { public static IReadOnlySet<string> Values { get; } = new HashSet<string>(StringComparer.Ordinal) { "ProjectLifePlusContract","UserProfile","Diagnostic","LegalHold" }; }
