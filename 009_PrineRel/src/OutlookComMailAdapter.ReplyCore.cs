/*
 * Builds an Outlook reply to a case's message with the given text above the quoted original, and
 * either returns a preview of it or sends it. Sending only proceeds when the rebuilt preview's
 * fingerprint matches the one the caller confirmed.
 */
namespace PrineRel;

using System.Runtime.InteropServices;

public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    private (OutboundMailPreview Preview, string ActionId) ReplyCore(
        MailCase item,
        string body,
        string expectedFingerprint,
        bool send)
    {
        EnsureAvailable();
        dynamic outlook = CreateOutlook();
        dynamic session = outlook.Session;
        var original = session.GetItemFromID(item.MessageId);
        var reply = original.Reply();
        try
        {
            BindSenderAccount(reply, session);
            // The new text goes above Outlook's quoted body, separated by one blank line.
            string replyBody = body + Environment.NewLine + Environment.NewLine + Convert.ToString(reply.Body);
            var preview = OutboundMailPreview.Create(
                Convert.ToString(reply.To) ?? "",
                Convert.ToString(reply.CC) ?? "",
                Convert.ToString(reply.BCC) ?? "",
                Convert.ToString(reply.Subject) ?? "",
                replyBody,
                Convert.ToInt32(reply.Attachments.Count));
            if (!send)
            {
                return ((OutboundMailPreview)preview, null!);
            }

            // Ordinal match: any change in recipients, subject, body or attachment count since
            // confirmation stops the send.
            if (!string.Equals(preview.Fingerprint, expectedFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("送信確認後に宛先または本文が変わりました。もう一度確認してください。");
            }

            reply.Body = replyBody;
            reply.Send();
            var entryId = default(string?);
            // Reading EntryID can throw after sending; swallowing it keeps an already-sent reply
            // from being reported as failed.
            try
            {
                entryId = Convert.ToString(reply.EntryID);
            }
            catch (COMException)
            {
            }

            var result = (OutboundMailPreview)preview;
            // Without an entry id, a random suffix still gives each send a distinct action id.
            var actionId = !string.IsNullOrWhiteSpace(entryId)
                ? "outlook-entry-" + entryId
                : "outlook-status-unknown-" + Guid.NewGuid().ToString("N");
            return (result, actionId);
        }
        catch (COMException error)
        {
            // Only COM failures are wrapped; the fingerprint mismatch propagates as thrown.
            throw Unavailable(error);
        }
        finally
        {
            Release(reply);
            Release(original);
            Release(session);
            Release(outlook);
        }
    }
}
