/*
 * Checks that a Markdown request context and the session resolved for it are well formed before
 * other code uses them. IsValid needs every identifier to pass Valid and a positive expected
 * source version. IsValidSession needs an active session that matches the context on all five
 * identifiers and has a well-formed generation, ACL hash and time window. IsCanonicalUtc is reused
 * for both session timestamps.
 */
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown;

internal static class MarkdownApplicationValidation
{
    public static bool IsValid(MarkdownRequestContext context)
    {
        return context is not null
            && Valid(context.TenantId.Value)
            && Valid(context.ActorUserId.Value)
            && Valid(context.SessionId.Value)
            && Valid(context.ProjectId.Value)
            && Valid(context.ScopeId.Value)
            && context.ExpectedSourceVersion > 0
            && Valid(context.OperationId.Value);
    }

    public static bool IsValidSession(MarkdownRequestContext context, MarkdownSessionSnapshot session)
    {
        // A null session fails here rather than throwing, so callers can pass whatever their
        // session lookup returned.
        return session is not null
               && session.IsActive
               && session.TenantId == context.TenantId
               && session.ActorUserId == context.ActorUserId
               && session.SessionId == context.SessionId
               && session.ProjectId == context.ProjectId
               && session.ScopeId == context.ScopeId
               && Valid(session.SessionGeneration)
               && NwsMarkdownCanonicalizer.IsUpperSha256(session.AclSnapshotHash)
               && IsCanonicalUtc(session.AuthorityTimeUtc)
               && IsCanonicalUtc(session.SessionExpiresAtUtc)
               && session.AuthorityTimeUtc < session.SessionExpiresAtUtc;
    }

    public static bool IsCanonicalUtc(DateTimeOffset value)
    {
        // Requires a zero offset and no sub-millisecond part. For example, 12:00:00.0005Z has 5000
        // leftover ticks and fails, and 12:00:00.000+01:00 fails on its offset.
        return value.Offset == TimeSpan.Zero && value.Ticks % TimeSpan.TicksPerMillisecond == 0;
    }

    /// <summary>
    /// Rejects null, empty or whitespace-only text, text over 200 characters, and text with any
    /// control character, so "a\tb" fails.
    /// </summary>
    public static bool Valid(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 200 && !value.Any(char.IsControl);
}
