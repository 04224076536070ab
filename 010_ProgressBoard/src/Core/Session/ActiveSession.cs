/*
 * Immutable record of who is signed in, for which tenant, and in what state.
 */
using System;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Core.Session;

public sealed record ActiveSession(TenantId Tenant, UserId User, ExternalUserRef ExternalUser, DateTimeOffset StartedAtUtc, SessionState State)
{
    public static readonly ActiveSession Anonymous = new(
        TenantId.None,
        UserId.None,
        default,
        DateTimeOffset.MinValue,
        SessionState.NotSignedIn);

    /// <summary>
    /// Needs Active state plus non-empty tenant and user ids; Anonymous fails all three.
    /// </summary>
    public bool IsUsable => State == SessionState.Active && !Tenant.IsNone && !User.IsNone;
}
