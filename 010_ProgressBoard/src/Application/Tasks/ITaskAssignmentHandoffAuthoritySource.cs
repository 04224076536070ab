/*
 * Pairs a source that reads a handoff authority receipt for a tenant, project, task and actor with
 * a verifier that checks such a receipt against the same four values and a caller-supplied time.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface ITaskAssignmentHandoffAuthoritySource
{
    Task<TaskAssignmentHandoffAuthorityReceipt> ReadAsync(
        TenantId tenant,
        ResourceId project,
        ResourceId task,
        UserId actor,
        CancellationToken ct);
}

public interface ITaskAssignmentHandoffAuthorityVerifier
{
    bool Verify(
        TaskAssignmentHandoffAuthorityReceipt receipt,
        TenantId tenant,
        ResourceId project,
        ResourceId task,
        UserId actor,
        DateTimeOffset now);
}
