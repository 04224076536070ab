/*
 * Defines a project's membership aggregate, which checks its identities and starts every project
 * with one membership for its creator at version 1. It also defines the invite and
 * membership-event records. Invites come from a static factory that checks its inputs and returns
 * an Issued invite at version 1. The factory reads no aggregate state, so no aggregate instance is
 * needed to issue one.
 */
namespace ProgressBoard.Domain.Project;

using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

public sealed record ProjectInvite(
    ResourceId InviteId,
    TenantId TenantId,
    ResourceId ProjectId,
    UserId IssuerUserId,
    UserId TargetUserId,
    ProjectInviteState State,
    DateTimeOffset ExpiresAtUtc,
    EntityVersion Version,
    OperationId IssueOperationId);

public sealed record ProjectMembershipEvent(
    ResourceId EventId,
    TenantId TenantId,
    ResourceId ProjectId,
    string EventType,
    ResourceId SubjectId,
    UserId ActorUserId,
    OperationId OperationId,
    EntityVersion Version);

public sealed class ProjectMembershipAggregate
{
    public ProjectMembershipAggregate(
        TenantId tenantId,
        ResourceId projectId,
        UserId creatorUserId,
        ResourceId creatorMembershipId)
    {
        // Any identity that reports IsNone raises ArgumentException before any property is set.
        if (tenantId.IsNone || projectId.IsNone || creatorUserId.IsNone || creatorMembershipId.IsNone)
            throw new ArgumentException("identity");
        TenantId = tenantId;
        ProjectId = projectId;
        CreatorUserId = creatorUserId;
        // Array.AsReadOnly wraps the one-element array, so callers cannot add or replace entries
        // through the list.
        Memberships = Array.AsReadOnly(new[]
        {
            new ProjectMembership(
                creatorMembershipId,
                tenantId,
                projectId,
                creatorUserId,
                true,
                new EntityVersion(1))
        });
    }

    public TenantId TenantId { get; }
    public ResourceId ProjectId { get; }
    public UserId CreatorUserId { get; }
    public IReadOnlyList<ProjectMembership> Memberships { get; }
    public IReadOnlyList<UserId> PublishedBasicInfoMemberIds => [];

    /// <summary>
    /// Returns true only when exactly one membership matches the user, so both zero matches and a
    /// duplicate entry give false.
    /// </summary>
    public bool IsMember(UserId userId)
        => Memberships.Count(x => x.UserId == userId) == 1;

    public static ProjectInvite Issue(
        ResourceId inviteId,
        TenantId tenantId,
        ResourceId projectId,
        UserId issuer,
        UserId target,
        DateTimeOffset expiresAtUtc,
        OperationId operationId)
    {
        // Also rejects a self-invite, an unset default expiry and an operation id that fails
        // IsValid; the expiry is never compared with the current time.
        if (inviteId.IsNone || tenantId.IsNone || projectId.IsNone ||
            issuer.IsNone || target.IsNone || issuer == target ||
            expiresAtUtc == default || !operationId.IsValid)
            throw new ArgumentException("invite");
        return new ProjectInvite(
            inviteId,
            tenantId,
            projectId,
            issuer,
            target,
            ProjectInviteState.Issued,
            expiresAtUtc,
            new EntityVersion(1),
            operationId);
    }
}
