/*
 * Loads one Outlook mail item through late-bound COM and copies its sender, subject, body and
 * recipients into an IncomingMail. The item is found either by its entry ID or, for the id
 * "latest", as the newest item in the default Inbox folder. Once an item is obtained, the finally
 * block releases every COM object acquired, in reverse order.
 */
namespace PrineRel;

public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    private IncomingMail ReceiveCore(string messageId)
    {
        dynamic o = CreateOutlook();
        var ns = o.Session;
        dynamic? inbox = null;
        dynamic? items = null;
        dynamic item;
        if (messageId == "latest")
        {
            inbox = ns.GetDefaultFolder(6);
            items = inbox.Items;
            // Sorting descending by ReceivedTime makes GetFirst return the most recently received
            // item.
            items.Sort("[ReceivedTime]", true);
            item = items.GetFirst() ?? throw new InvalidOperationException("Outlookの受信トレイにメールがありません。");
            string entryId = Convert.ToString(item.EntryID) ?? throw new InvalidOperationException("OutlookメールのIDを取得できません。");
            // The resolved entry ID replaces "latest", so the returned mail carries a real ID.
            messageId = entryId;
        }
        else
        {
            item = ns.GetItemFromID(messageId);
        }

        try
        {
            // Uses the message ID as the conversation key when the conversion yields null.
            string conversationId = Convert.ToString(item.ConversationID) ?? messageId;
            return new IncomingMail(
                messageId,
                conversationId,
                SenderAddress(item),
                Convert.ToString(item.Subject) ?? "",
                Convert.ToString(item.Body) ?? "",
                Convert.ToString(item.To),
                Convert.ToString(item.CC));
        }
        finally
        {
            // On the by-ID path, inbox and items are still null when they are passed to Release.
            Release(item);
            Release(items);
            Release(inbox);
            Release(ns);
            Release(o);
        }
    }
}
