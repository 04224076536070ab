/*
 * Replies can only be previewed, or sent with a non-blank confirmation fingerprint, both through
 * ReplyCore; the plain SendReply always throws.
 */
namespace PrineRel;

public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    public string SendReply(MailCase item, string body)
        => throw new InvalidOperationException("送信前確認を通らない返信はできません。");

    public OutboundMailPreview PreviewReply(MailCase item, string body)
        => ReplyCore(item, body, null, false).Preview;

    public string SendReplyApproved(MailCase item, string body, string fingerprint)
    {
        // A null, empty or whitespace-only fingerprint is rejected here, before ReplyCore runs.
        if (string.IsNullOrWhiteSpace(fingerprint)) throw new InvalidDataException("送信確認がありません。");
        return ReplyCore(item, body, fingerprint, true).ActionId;
    }
}
