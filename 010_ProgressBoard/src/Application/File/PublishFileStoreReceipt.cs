/*
 * Immutable record reporting a stored file-version publish: outcome, new and previous published
 * version and blob, file version before and after, and count totals.
 */
using ProgressBoard.Domain.File;
using ProgressBoard.Domain.Common;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.File;

/// <summary>
/// Only the previous published identifiers are nullable; counters carry no range checks here, and
/// record equality compares every field.
/// </summary>
public sealed record PublishFileStoreReceipt(
    PublishFileStoreOutcome Outcome,
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId FileId,
    ResourceId PublishedVersionId,
    ResourceId PublishedBlobId,
    ResourceId? PreviousPublishedVersionId,
    ResourceId? PreviousPublishedBlobId,
    EntityVersion PreviousFileVersion,
    EntityVersion NewFileVersion,
    ProjectFileVersionState VersionState,
    OperationId OperationId,
    string IntentFingerprint,
    int PublishedPointerUpdateCount,
    int VersionMutationCount,
    long PreviousTotalVersionCount,
    long NewTotalVersionCount,
    long RetainedPriorVersionCount,
    long PreviousPublishedHistoryCount,
    long NewPublishedHistoryCount,
    int JournalEventCount);
