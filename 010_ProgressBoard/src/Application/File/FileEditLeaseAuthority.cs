/*
 * Declares edit lease commands, the state of any prior lease, and the store outcomes; Acquire and
 * NoPriorLease are the zero defaults.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

public enum FileEditLeaseCommand
{
    Acquire = 0,
    Release = 1
}

public enum FileEditLeasePriorState
{
    NoPriorLease = 0,
    Expired = 1,
    Active = 2
}

public enum FileEditLeaseStoreOutcome
{
    Committed = 0,
    Replayed = 1,
    Conflict = 2,
    Unavailable = 3
}
