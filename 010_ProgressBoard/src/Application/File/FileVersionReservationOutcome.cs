/*
 * Lists three file version reservation outcomes; none signals unavailability.
 */
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

public enum FileVersionReservationOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2
}
