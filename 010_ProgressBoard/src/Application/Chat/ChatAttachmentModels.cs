/*
 * Checks an unencrypted attachment draft against identity, file name, size, hash and content-type
 * rules before staging, and derives its expiry and availability from a 24-hour retention window.
 * CanStage returns at the first failing rule and gives its message through the out reason.
 */
using System.IO;
using System.Security.Cryptography;

namespace ProgressBoard.Application.Chat;

/// <summary>
/// アップロード先と保存期限へ渡される、暗号化前の添付候補。
/// </summary>
public sealed record ChatAttachmentDraft(
    ChatAttachmentIdentity Identity,
    ChatAttachmentKind Kind,
    string DisplayName,
    string ContentType,
    long Bytes,
    string Sha256);

/// <summary>
/// アップロード前に、テナント・送信者・メッセージ・添付 ID を
/// 取り違えないようにする境界検証。
/// </summary>
public static class ChatAttachmentPolicy
{
    public static readonly TimeSpan Retention = TimeSpan.FromHours(24);
    public const long MaximumBytes = 10L * 1024 * 1024;

    /// <summary>
    /// Rules run in a fixed order and only the first failure's message is reported; on success
    /// reason is an empty string.
    /// </summary>
    public static bool CanStage(ChatAttachmentDraft draft, out string reason)
    {
        if (!draft.Identity.IsComplete)
        {
            reason = "添付の識別情報が不足しています。";
            return false;
        }
        // Any name that Path.GetFileName would shorten, such as one containing a directory
        // separator, is rejected, as are blank names.
        if (Path.GetFileName(draft.DisplayName) != draft.DisplayName
            || string.IsNullOrWhiteSpace(draft.DisplayName))
        {
            reason = "ファイル名に場所を指定できません。";
            return false;
        }
        // MaximumBytes is 10 MiB (10,485,760 bytes), so the message reads 10MB; zero-byte drafts
        // are rejected too.
        if (draft.Bytes <= 0 || draft.Bytes > MaximumBytes)
        {
            reason = $"添付は1件 {MaximumBytes / 1024 / 1024}MB 以下にしてください。";
            return false;
        }
        // A null hash fails the length test; either letter case passes, so the uppercase output of
        // Sha256Of is accepted.
        if (draft.Sha256?.Length != 64 || !draft.Sha256.All(Uri.IsHexDigit))
        {
            reason = "添付の確認情報が正しくありません。";
            return false;
        }
        var accepted = draft.Kind switch
        {
            ChatAttachmentKind.Photo => draft.ContentType is "image/jpeg" or "image/png",
            ChatAttachmentKind.Pdf => draft.ContentType == "application/pdf",
            _ => false,
        };
        reason = accepted ? "" : "写真（JPEG/PNG）またはPDFだけを選んでください。";
        return accepted;
    }

    public static DateTimeOffset ExpiresAtUtc(DateTimeOffset committedAtUtc) =>
        committedAtUtc + Retention;

    /// <summary>
    /// The comparison is strict: at exactly the expiry instant the attachment is no longer
    /// available.
    /// </summary>
    public static bool IsAvailable(
        DateTimeOffset expiresAtUtc,
        DateTimeOffset trustedNowUtc) =>
        trustedNowUtc < expiresAtUtc;

    public static string Sha256Of(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));
}
