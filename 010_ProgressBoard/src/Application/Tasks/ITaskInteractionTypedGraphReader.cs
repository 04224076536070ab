/*
 * Reads the typed interaction graph record for one task in a tenant's project.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface ITaskInteractionTypedGraphReader
{
    Task<TaskInteractionTypedGraphRecord> ReadAsync(
        TenantId tenant,
        ResourceId project,
        ResourceId task,
        CancellationToken ct);
}
