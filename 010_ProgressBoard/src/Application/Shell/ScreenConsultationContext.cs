/*
 * Decides whether an AI consultation may start for a screen and, if so, builds its query context.
 * Checks run in a fixed order, and the first failure returns a denial code with no query. Callers
 * branch on Allowed and Code rather than catching exceptions.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Shell;

public sealed record ScreenConsultationContextResult(bool Allowed, string Code, QueryContext? Query);

public static class ScreenConsultationContextFactory
{
    public static ScreenConsultationContextResult Create(ScreenRegistration screen, ActiveSession session, TypedScreenContext screenContext, IActiveSessionShellRoleResolver roleResolver, ICapabilityAuthorizer authorizer, EntityVersion? knownVersion = null)
    {
        ArgumentNullException.ThrowIfNull(screen); ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(screenContext); ArgumentNullException.ThrowIfNull(roleResolver); ArgumentNullException.ThrowIfNull(authorizer);
        // Session usability, scope completeness and tenant match are checked before any resolver
        // or authorizer call.
        if (!session.IsUsable || !screenContext.Scope.IsComplete || screenContext.Scope.Tenant != session.Tenant) { return Deny("AI-CONTEXT-SCOPE-DENIED"); }
        if (!string.Equals(screen.ScreenId, screenContext.ScreenId, StringComparison.Ordinal)) { return Deny("AI-CONTEXT-SCREEN-MISMATCH"); }
        ShellRole role;
        // Any exception from the resolver or authorizer becomes its own Unavailable code, kept
        // separate from a plain denial.
        try { role = roleResolver.Resolve(session); } catch { return Deny("AI-ROLE-UNAVAILABLE"); }
        // Roles are flags, so the resolved role must share at least one bit with the screen's
        // allowed roles.
        if (role == ShellRole.None || (screen.Roles & role) == 0) { return Deny("AI-ROLE-DENIED"); }
        AuthorizationDecision screenGrant;
        try { screenGrant = authorizer.Authorize(session, screenContext.Scope, screen.Capability); } catch { return Deny("AI-SCREEN-AUTHORITY-UNAVAILABLE"); }
        if (!screenGrant.Allowed) { return Deny("AI-SCREEN-CAPABILITY-DENIED"); }
        AuthorizationDecision aiGrant;
        // Both the screen's own capability and Ai.Use must be granted.
        try { aiGrant = authorizer.Authorize(session, screenContext.Scope, "Ai.Use"); } catch { return Deny("AI-AUTHORITY-UNAVAILABLE"); }
        if (!aiGrant.Allowed) { return Deny("AI-CAPABILITY-DENIED"); }
        return new(true, "AI-CONTEXT-ALLOWED", new(session, screenContext, "Ai.Use", knownVersion));
    }
    private static ScreenConsultationContextResult Deny(string code) => new(false, code, null);
}
