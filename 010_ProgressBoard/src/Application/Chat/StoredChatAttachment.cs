namespace ProgressBoard.Application.Chat;

/// <summary>
/// 確定済みの添付。確定時刻・有効期限・保存先の相対パスを持つ。
/// </summary>
public sealed record StoredChatAttachment(
    ChatAttachmentDraft Draft,
    DateTimeOffset CommittedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string RelativePath);
