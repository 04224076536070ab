/*
 * Proposes and resolves responsibility handoffs. Each call is keyed by a handoff command key and
 * scope and carries a reason code and the current time.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

public interface IProjectResponsibilityAtomicRepository
{
    /// <summary>
    /// Both the expiry and now are arguments, so both instants come from the caller.
    /// </summary>
    Task<ResponsibilityProposalReceipt> ProposeAsync(
        ResponsibilityHandoffCommandKey key,
        ResourceKey scope,
        ActiveProjectMemberReceipt target,
        DateTimeOffset expiresAtUtc,
        string reasonCode,
        DateTimeOffset now,
        CancellationToken ct);

    /// <summary>
    /// Resolution pins the handoff by id and EntityVersion, applies a
    /// ProjectResponsibilityDecision, and passes the target's membership receipt again.
    /// </summary>
    Task<ResponsibilityResolutionReceipt> ResolveAsync(
        ResponsibilityHandoffCommandKey key,
        ResourceKey scope,
        ResourceId handoffId,
        EntityVersion version,
        ProjectResponsibilityDecision decision,
        string reasonCode,
        ActiveProjectMemberReceipt targetMembership,
        DateTimeOffset now,
        CancellationToken ct);
}

public enum ResponsibilityHandoffStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable,
}
