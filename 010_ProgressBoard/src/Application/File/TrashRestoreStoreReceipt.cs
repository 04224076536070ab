/*
 * Immutable value holding a restore step's outcome, the ids it acted on, trash state and item
 * versions before and after, the item's original placement and names, and counts of the records it
 * touched.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

/// <summary>
/// Record equality compares every member, so two receipts are equal only when all of their values
/// match, and both published ids may be null.
/// </summary>
public sealed record TrashRestoreStoreReceipt(
    TrashRestoreStoreOutcome Outcome,
    TrashRestoreCommand Command,
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId TrashRecordId,
    ResourceId ItemId,
    ProjectTrashState PreviousState,
    ProjectTrashState NewState,
    EntityVersion PreviousItemVersion,
    EntityVersion NewItemVersion,
    EntityVersion TrashRecordVersion,
    ResourceId OriginalParentId,
    string OriginalDisplayName,
    string OriginalCanonicalName,
    long FileVersionCount,
    long BlobReferenceCount,
    ResourceId? CurrentPublishedVersionId,
    ResourceId? CurrentPublishedBlobId,
    int NormalProjectionCount,
    int TrashProjectionCount,
    int PhysicalDeleteCount,
    int PhysicalMoveCount,
    int JournalEventCount,
    OperationId OperationId,
    string IntentFingerprint);
