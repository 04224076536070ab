/*
 * Carries one trashed-item restore as an immutable record: the caller's session, scope, operation
 * and command, plus receipts for item, parent, policy and trash record.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.File;

public sealed record TrashRestoreProjectItemRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    TrashRestoreCommand Command,
    TrashItemAuthorityReceipt ItemReceipt,
    TrashParentAuthorityReceipt ParentReceipt,
    TrashRestorePolicyReceipt PolicyReceipt,
    HiddenTrashRecordAuthorityReceipt TrashRecordReceipt);
