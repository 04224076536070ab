using ProgressBoard.Application.Tasks;
using ProgressBoard.Domain.ExternalOrder;
using ProgressBoard.Domain.Tasks;
namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// The task and the order are created in one atomic call, so neither exists without the other.
/// </summary>
public interface IExternalOrderTaskAtomicRepository
{
    Task<CreateExternalOrderStoreReceipt> CreateAsync(
        TaskIdReservationKey key,
        TaskAggregate task,
        ExternalOrderAggregate order,
        MiddleTaskAuthorityReceipt authority,
        CancellationToken ct);
    /// <summary>
    /// Returns the receipt CreateAsync gives for a create already stored under the key's operation,
    /// or null when none is stored. It writes nothing.
    /// </summary>
    Task<CreateExternalOrderStoreReceipt?> FindAsync(TaskIdReservationKey key, MiddleTaskAuthorityReceipt authority, CancellationToken ct);
}
