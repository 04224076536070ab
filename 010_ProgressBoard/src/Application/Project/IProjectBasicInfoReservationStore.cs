/*
 * Reserves a project basic info key and completes it with a ProjectBasicInfoCreateStoreReceipt,
 * the type IProjectBasicInfoAtomicRepository.CreateAsync returns.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Project;

public interface IProjectBasicInfoReservationStore
{
    Task<ProjectBasicInfoReservation> ReserveAsync(
        ProjectBasicInfoReservationKey key,
        CancellationToken cancellationToken);

    Task CompleteAsync(
        ProjectBasicInfoReservationKey key,
        ProjectBasicInfoCreateStoreReceipt receipt,
        CancellationToken cancellationToken);
}

/// <summary>
/// Unlike the create store outcome, this has no Unavailable member.
/// </summary>
public enum ProjectBasicInfoReservationOutcome
{
    Committed,
    Replayed,
    Conflict,
}
