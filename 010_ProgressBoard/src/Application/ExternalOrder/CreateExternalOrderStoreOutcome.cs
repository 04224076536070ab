/*
 * Lists the four outcomes a create external order store call reports.
 */
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public enum CreateExternalOrderStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    Unavailable = 3
}
