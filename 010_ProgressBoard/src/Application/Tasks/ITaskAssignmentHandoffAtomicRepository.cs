/*
 * Proposes and resolves task assignment handoffs from command objects; both calls return the same
 * store receipt type.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface ITaskAssignmentHandoffAtomicRepository
{
    Task<TaskAssignmentHandoffStoreReceipt> ProposeAsync(ProposeTaskAssignmentHandoff command, CancellationToken ct);

    Task<TaskAssignmentHandoffStoreReceipt> ResolveAsync(ResolveTaskAssignmentHandoff command, CancellationToken ct);
}
