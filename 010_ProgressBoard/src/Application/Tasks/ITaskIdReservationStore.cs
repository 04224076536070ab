/*
 * Reserves a task id under a key; the outcome enum has no Unavailable member.
 */
namespace ProgressBoard.Application.Tasks;

public interface ITaskIdReservationStore
{
    Task<TaskIdReservation> ReserveAsync(TaskIdReservationKey key, CancellationToken ct);
}

public enum TaskIdReservationOutcome
{
    Committed,
    Replayed,
    Conflict,
}
