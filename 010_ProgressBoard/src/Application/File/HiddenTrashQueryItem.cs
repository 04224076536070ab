/*
 * Immutable query row for one hidden trash entry, linking the trash record to its item, with its
 * retention window and hold flag.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

public sealed record HiddenTrashQueryItem(
    ResourceId TrashRecordId,
    ResourceId ItemId,
    TrashItemKind Kind,
    string DisplayName,
    DateTimeOffset TrashedAtUtc,
    DateTimeOffset RetentionUntilUtc,
    bool LegalHold);
