using ProgressBoard.Domain.Tasks;

namespace ProgressBoard.Application.Tasks;

/// <summary>
/// The authority receipt is stored together with the task so both commit as one.
/// </summary>
public interface ITaskAtomicRepository
{
    Task<CreateTaskStoreReceipt> CreateAsync(TaskIdReservationKey key, TaskAggregate task, MiddleTaskAuthorityReceipt authority, CancellationToken ct);
    /// <summary>
    /// Returns the receipt CreateAsync gives for a create already stored under the key's operation,
    /// or null when none is stored. It writes nothing.
    /// </summary>
    Task<CreateTaskStoreReceipt?> FindAsync(TaskIdReservationKey key, MiddleTaskAuthorityReceipt authority, CancellationToken ct);
}

public enum CreateTaskStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable,
}
