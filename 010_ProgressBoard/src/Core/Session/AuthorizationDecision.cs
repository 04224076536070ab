/*
 * Allow-or-deny result; a denial carries its reason, while Allow pairs true with DenyReason.None.
 */
using ProgressBoard.Core.Authorization;

namespace ProgressBoard.Core.Session;

public readonly record struct AuthorizationDecision(bool Allowed, DenyReason Reason)
{
    public static readonly AuthorizationDecision Allow = new(true, DenyReason.None);
    public static AuthorizationDecision Deny(DenyReason reason) => new(false, reason);
}
