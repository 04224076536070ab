/*
 * Mirrors the handoff authority pair for task interactions: a reader keyed by tenant, project,
 * task and actor, and a verifier that also takes the time to check at.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface ITaskInteractionAuthoritySource
{
    Task<TaskInteractionAuthorityReceipt> ReadAsync(
        TenantId tenant,
        ResourceId project,
        ResourceId task,
        UserId actor,
        CancellationToken ct);
}

public interface ITaskInteractionAuthorityVerifier
{
    bool Verify(
        TaskInteractionAuthorityReceipt receipt,
        TenantId tenant,
        ResourceId project,
        ResourceId task,
        UserId actor,
        DateTimeOffset now);
}
