using ProgressBoard.Core.Authorization;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Core.Session;

/// <summary>
/// Deny-first precheck for boundaries: anonymous/suspended sessions, unknown capability codes,
/// absent resource context, or tenant mismatch become terminal <see cref="AuthorizationDecision"/>
/// values before the policy evaluator (permission, lifecycle, administrative eligibility) runs.
/// Returns <c>null</c> when the deeper evaluator should decide (not candidacy for UI).
/// </summary>
public static class SessionGate
{
    /// <summary>
    /// Returns a fail-closed decision when policy evaluation is unsafe at this boundary (tenant mismatch,
    /// missing context, suspended session); otherwise <c>null</c> so tenancy still feeds the central evaluator.
    /// </summary>
    public static AuthorizationDecision? Precheck(ActiveSession? session, ResourceKey resource, string capabilityCode)
    {
        // A null session is treated the same as an anonymous one.
        if (session is null || !session.IsUsable)
        {
            return AuthorizationDecision.Deny(DenyReason.SessionNotActive);
        }

        if (session.State == SessionState.Suspended)
        {
            return AuthorizationDecision.Deny(DenyReason.LifecycleDenied);
        }

        // Blank codes are denied before lookup; the code must be in the Known set.
        if (string.IsNullOrWhiteSpace(capabilityCode) || !CapabilityCode.Known.Contains(capabilityCode))
        {
            return AuthorizationDecision.Deny(DenyReason.UnknownCapability);
        }

        // Every protected mutation requires an explicit intended target (no empty operation context).
        if (!resource.IsComplete)
        {
            // An incomplete target reports NoGrant rather than a reason of its own.
            return AuthorizationDecision.Deny(DenyReason.NoGrant);
        }

        // The session is usable here, so its tenant is never None and an unset resource tenant
        // cannot match it.
        if (resource.Tenant != session.Tenant)
        {
            return AuthorizationDecision.Deny(DenyReason.TenantMismatch);
        }

        // Null is not an allow; the caller must still run the policy evaluator.
        return null;
    }
}
