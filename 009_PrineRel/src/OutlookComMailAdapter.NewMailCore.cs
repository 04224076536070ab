/*
 * Creates an Outlook mail item, fills its recipients, subject and body, and reads them back into a
 * preview. It then either returns that preview unsent or sends the item once the preview's
 * fingerprint matches the one the caller confirmed. COM failures become the adapter's unavailable
 * error, and all three COM objects are released afterwards.
 */
namespace PrineRel;

public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    private (OutboundMailPreview Preview, string? OutlookEntryId) NewCore(
        string to, string cc, string bcc, string subject, string body,
        string expectedFingerprint, bool send)
    {
        EnsureAvailable();
        dynamic outlook = CreateOutlook();
        dynamic session = outlook.Session;
        dynamic item = outlook.CreateItem(0);
        try
        {
            BindSenderAccount(item, session);
            item.To = to;
            item.CC = cc;
            item.BCC = bcc;
            item.Subject = subject;
            item.Body = body;
            // The preview uses values read back from the item rather than the arguments, so it
            // reflects what Outlook actually holds.
            var preview = OutboundMailPreview.Create(
                Convert.ToString(item.To) ?? "",
                Convert.ToString(item.CC) ?? "",
                Convert.ToString(item.BCC) ?? "",
                Convert.ToString(item.Subject) ?? "",
                Convert.ToString(item.Body) ?? "",
                Convert.ToInt32(item.Attachments.Count));
            if (!send) return (preview, null);
            if (preview.Fingerprint != expectedFingerprint) throw new InvalidOperationException("送信確認後に宛先または本文が変わりました。もう一度確認してください。");
            item.Send();
            string? outlookEntryId = null;
            try { outlookEntryId = Convert.ToString(item.EntryID); }
            catch (System.Runtime.InteropServices.COMException) { }
            // If EntryID is empty or unreadable after sending, a random id marked status-unknown
            // is returned instead of null.
            return (preview, string.IsNullOrWhiteSpace(outlookEntryId) ? "outlook-status-unknown-" + Guid.NewGuid().ToString("N") : "outlook-entry-" + outlookEntryId);
        }
        catch (System.Runtime.InteropServices.COMException ex) { throw Unavailable(ex); }
        finally { Release(item); Release(session); Release(outlook); }
    }
}
