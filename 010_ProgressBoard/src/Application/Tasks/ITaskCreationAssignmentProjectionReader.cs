/*
 * Reads one creation assignment projection for a tenant, project and task.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface ITaskCreationAssignmentProjectionReader
{
    Task<TaskCreationAssignmentProjection> ReadAsync(
        TenantId tenant,
        ResourceId project,
        ResourceId task,
        CancellationToken ct);
}
