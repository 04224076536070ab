/*
 * Issues and accepts project invites through one atomic repository. Both calls take a command key,
 * a ResourceKey scope and a cancellation token.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Project;

public interface IProjectMembershipAtomicRepository
{
    Task<ProjectInviteStoreReceipt> IssueAsync(
        ProjectMembershipCommandKey key,
        ResourceKey scope,
        ActiveCommonUserReceipt target,
        DateTimeOffset expiresAtUtc,
        CancellationToken ct);

    /// <summary>
    /// Acceptance names the invite by id and EntityVersion, and it takes the accepting user and the
    /// time from the caller.
    /// </summary>
    Task<ProjectMembershipAcceptReceipt> AcceptAsync(
        ProjectMembershipCommandKey key,
        ResourceKey scope,
        ResourceId inviteId,
        EntityVersion inviteVersion,
        UserId targetUserId,
        DateTimeOffset acceptedAtUtc,
        CancellationToken ct);
}

public enum ProjectMembershipStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable,
}
