/*
 * Turns two fixed session handles into runtime sessions whose capability sets come from the screen
 * registry. It feeds those sessions to an authorizer that looks up grants by user id. It then
 * wraps each decision for a registered screen in a proof record. Sessions have to be resolved
 * before the authority is built from them. The service's scope should carry the same tenant as the
 * sessions, or every check is denied as a tenant mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ProgressBoard.Application.Shell;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;

namespace ProgressBoard.Application.Kaishitsu;

/// <summary>
/// Creates runtime sessions for the fixed logical administrator and employee handles.
/// </summary>
public sealed class ReleaseScreenLogicalSessionProvider : IReleaseScreenSessionProvider
{
    private static readonly TenantId Tenant = new(new Guid("931f7803-c8ed-43d2-a0ae-9ef2b22e4a05"));
    private static readonly ResourceId Project = new(new Guid("1d7074a1-f569-499e-b3b5-9fb23b252bb3"));
    /// <summary>
    /// The administrator set takes every capability whose screen has any role. Duplicate
    /// capabilities collapse into one entry because the set compares ordinally.
    /// </summary>
    private static readonly IReadOnlySet<string> AdminCapabilities = ScreenRegistry.All
        .Where(x => x.Roles != ShellRole.None)
        .Select(x => x.Capability)
        .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// The employee set applies the same role filter, then drops admin/ and development/ routes and
    /// two named capabilities. The prefix test is ordinal and case-sensitive, so a route such as
    /// "Admin/x" stays in the set.
    /// </summary>
    private static readonly IReadOnlySet<string> EmployeeCapabilities = ScreenRegistry.All
        .Where(x => x.Roles != ShellRole.None
            && !x.Route.StartsWith("admin/", StringComparison.Ordinal)
            && !x.Route.StartsWith("development/", StringComparison.Ordinal)
            && !string.Equals(x.Capability, "Development.Access", StringComparison.Ordinal)
            && !string.Equals(x.Capability, "Accounting.Read", StringComparison.Ordinal))
        .Select(x => x.Capability)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// This uses the same tenant as every resolved session, so Authorize's tenant check passes when
    /// this key is the scope.
    /// </summary>
    public static ResourceKey ProjectScope => new(Tenant, Project, Project);

    public ReleaseScreenRuntimeSession Resolve(string sessionHandle)
    {
        // A null or blank handle becomes an empty string and reaches the throwing arm. Surrounding
        // spaces are trimmed, so " admin-logical " still resolves.
        var handle = sessionHandle?.Trim() ?? "";
        var (role, userId, capabilities, commonUserId) = handle switch
        {
            "admin-logical" => ("Administrator", new Guid("1293014f-163c-4a34-9c51-a7f46df0e5cd"), AdminCapabilities, 91001),
            "employee-logical" => ("Employee", new Guid("0c79e5e4-6f60-42e7-a4d2-7191f8748c6c"), EmployeeCapabilities, 91002),
            _ => throw new InvalidOperationException("RELEASE_RUNTIME_SESSION_UNKNOWN")
        };
        var active = new ActiveSession(
            Tenant,
            new UserId(userId),
            ExternalUserRef.FromCommonUser(commonUserId, DateTimeOffset.UtcNow),
            DateTimeOffset.UtcNow,
            SessionState.Active);
        // The hash input has no timestamp, so one handle gives the same hash on every call. It is
        // 64 uppercase hex characters, because SHA-256 yields 32 bytes.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{active.Tenant.Value:D}|{active.User.Value:D}|{active.ExternalUser.Authority}")));
        // The returned handle is the trimmed one, not the raw argument.
        return new(handle, hash, role, active, capabilities);
    }
}

public sealed class ReleaseScreenCapabilityAuthority : ICapabilityAuthorizer
{
    private readonly IReadOnlyDictionary<UserId, IReadOnlySet<string>> grants;
    /// <summary>
    /// ToDictionary throws ArgumentException when two sessions share a user, for example when the
    /// same handle is resolved twice.
    /// </summary>
    public ReleaseScreenCapabilityAuthority(IEnumerable<ReleaseScreenRuntimeSession> sessions)
        => grants = sessions.ToDictionary(x => x.ActiveSession.User, x => x.GrantedCapabilities);
    public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode)
    {
        // Checks run in order: session state, then resource completeness and tenant, then grants.
        // An unusable session is denied before the resource is looked at.
        if (session is null || !session.IsUsable) return AuthorizationDecision.Deny(DenyReason.SessionNotActive);
        if (!resource.IsComplete || resource.Tenant != session.Tenant) return AuthorizationDecision.Deny(DenyReason.TenantMismatch);
        // A user absent from the constructor's sessions gets NoGrant. The capability lookup uses
        // the stored set's own comparer.
        return grants.TryGetValue(session.User, out var allowed) && allowed.Contains(capabilityCode)
            ? AuthorizationDecision.Allow
            : AuthorizationDecision.Deny(DenyReason.NoGrant);
    }
}

public sealed record ReleaseScreenAuthorization(
    string SessionIdentityHash,
    string Role,
    string AuthorityImplementationType,
    string Capability,
    bool Allowed,
    string Code,
    string DecisionEvidence);

/// <summary>
/// Runs the supplied ICapabilityAuthorizer for a registered screen and runtime
/// session, then returns a deterministic proof record.
/// </summary>
public sealed class ReleaseScreenAuthorityService
{
    private readonly ICapabilityAuthorizer authority;
    private readonly ResourceKey scope;

    public ReleaseScreenAuthorityService(ICapabilityAuthorizer authority, ResourceKey scope)
    {
        this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
        this.scope = scope;
    }

    public ReleaseScreenAuthorization Authorize(ReleaseScreenRuntimeSession session, ScreenRegistration registration)
    {
        var decision = authority.Authorize(session.ActiveSession, scope, registration.Capability);
        // A registration with no roles is denied even when the authorizer allows it.
        var allowed = registration.Roles != ShellRole.None && decision.Allowed;
        // For example, "ALLOW:Accounting.Read" or "DENY:Accounting.Read:NoGrant", where the reason
        // is written in its string form.
        var code = allowed
            ? "ALLOW:" + registration.Capability
            : "DENY:" + registration.Capability + ":" + decision.Reason;
        return new(
            session.SessionIdentityHash,
            session.Role,
            authority.GetType().FullName ?? authority.GetType().Name,
            registration.Capability,
            allowed,
            code,
            $"session={session.SessionIdentityHash};capability={registration.Capability};decision={decision.Allowed};reason={decision.Reason}");
    }
}
