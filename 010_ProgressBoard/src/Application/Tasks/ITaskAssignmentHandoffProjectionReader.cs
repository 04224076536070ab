/*
 * Reads a task's handoff projections as a read-only list, unlike the creation reader, which
 * returns one projection.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface ITaskAssignmentHandoffProjectionReader
{
    Task<IReadOnlyList<TaskAssignmentHandoffProjection>> ReadAsync(
        TenantId tenant,
        ResourceId project,
        ResourceId task,
        CancellationToken ct);
}
