/*
 * Names one chat attachment by tenant, project, thread, message, attachment and sender, and
 * reports whether every part is set.
 */
using System.Diagnostics.CodeAnalysis;

namespace ProgressBoard.Application.Chat;

public sealed record ChatAttachmentIdentity(
    Guid TenantId,
    Guid ProjectId,
    string ThreadId,
    Guid MessageId,
    Guid AttachmentId,
    Guid SenderUserId)
{
    /// <summary>
    /// A Guid counts as missing only when it equals Guid.Empty; ThreadId counts as missing when it
    /// is null, empty or whitespace.
    /// </summary>
    public bool IsComplete => TenantId != Guid.Empty
        && ProjectId != Guid.Empty
        && MessageId != Guid.Empty
        && AttachmentId != Guid.Empty
        && SenderUserId != Guid.Empty
        && !string.IsNullOrWhiteSpace(ThreadId);
}
