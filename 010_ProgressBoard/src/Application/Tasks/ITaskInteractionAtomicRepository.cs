/*
 * Runs one task interaction request under a command key, with its authority receipt and a
 * caller-supplied time, and returns a store receipt.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface ITaskInteractionAtomicRepository
{
    Task<TaskInteractionStoreReceipt> ExecuteAsync(
        TaskInteractionCommandKey key,
        TaskInteractionRequest command,
        TaskInteractionAuthorityReceipt authority,
        DateTimeOffset now,
        CancellationToken ct);
}
