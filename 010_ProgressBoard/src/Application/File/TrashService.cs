/*
 * Result types for restoring a project item from trash: one ready case carries the record id, item
 * id and trash state, and every other case carries a string code, so callers can pattern match on
 * the concrete type.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

public abstract record TrashRestoreProjectItemResult;

public sealed record TrashRestoreProjectItemReady(
  ResourceId TrashRecordId,
  ResourceId ItemId,
  ProjectTrashState State
) : TrashRestoreProjectItemResult;

public sealed record TrashRestoreProjectItemDenied(string Code)
  : TrashRestoreProjectItemResult;

public sealed record TrashRestoreProjectItemInvalid(string Code)
  : TrashRestoreProjectItemResult;

public sealed record TrashRestoreProjectItemConflict(string Code)
  : TrashRestoreProjectItemResult;

public sealed record TrashRestoreProjectItemUnavailable(string Code)
  : TrashRestoreProjectItemResult;

/// <summary>
/// Besides the code, this case keeps the OperationId, so a caller can refer to the restore
/// operation whose result is not known.
/// </summary>
public sealed record TrashRestoreProjectItemOutcomeUnknown(
  string Code,
  OperationId OperationId
) : TrashRestoreProjectItemResult;

public sealed record TrashRestoreProjectItemCancelled(string Code)
  : TrashRestoreProjectItemResult;
