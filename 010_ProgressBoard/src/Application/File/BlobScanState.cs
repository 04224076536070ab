/*
 * Lists blob scan states, with Pending at 0 as the default.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;
namespace ProgressBoard.Application.File;
public enum BlobScanState
{
    Pending = 0,
    Clean = 1,
    Rejected = 2
}
