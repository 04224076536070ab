/*
 * Authorizes a capability code string on a resource for an active session; DenyReason None is
 * value 0.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Core.Session;

public enum DenyReason
{
    None,
    SessionNotActive,
    LifecycleDenied,
    ExplicitlyDenied,
    NoGrant,
    TenantMismatch,
    UnknownCapability,
}

public interface ICapabilityAuthorizer
{
    AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode);
}
