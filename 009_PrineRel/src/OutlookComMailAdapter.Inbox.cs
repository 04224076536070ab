/*
 * Reads one page of mail sent from a registered partner address out of the local Outlook inbox,
 * newest first. After checking the arguments, it walks the sorted inbox items through COM, skips
 * other senders and the first offset matches, and builds an IncomingMail from each item that
 * remains until the page is full. Every COM object it touches is released in finally blocks.
 */
using System.Runtime.InteropServices;

namespace PrineRel;

/// <summary>
/// ローカルの Outlook 受信箱を扱います。
/// </summary>
public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    public IReadOnlyList<IncomingMail> ReceiveFrom(string registeredAddress, int offset, int pageSize)
    {
        EnsureAvailable();
        // Offset counts matching messages, not inbox items, and a page holds at most 100.
        if (offset < 0 || pageSize < 1 || pageSize > 100)
            throw new InvalidDataException("読み取り位置と件数を確認してください。");
        if (!PartnerMailMatch.SameAddress(registeredAddress, registeredAddress))
            throw new InvalidDataException("取引先のメールアドレスを確認できません。");
        try
        {
            dynamic outlook = CreateOutlook();
            dynamic session = outlook.Session;
            dynamic inbox = null;
            dynamic items = null;
            var all = new List<IncomingMail>();
            int matched = 0;
            try
            {
                inbox = session.GetDefaultFolder(6);
                items = inbox.Items;
                // A descending sort puts the newest mail first, so offset 0 starts at the latest
                // message.
                items.Sort("[ReceivedTime]", true);
                foreach (dynamic item in items)
                {
                    try
                    {
                        string sender = SenderAddress(item);
                        if (!PartnerMailMatch.SameAddress(sender, registeredAddress)) continue;
                        // The counter rises for every sender match, even one later dropped for a
                        // blank EntryID. With offset 2, the third match is the first one kept.
                        if (matched++ < offset) continue;
                        string id = Convert.ToString((object)item.EntryID);
                        if (string.IsNullOrWhiteSpace(id)) continue;
                        var conversationId = Convert.ToString((object)item.ConversationID);
                        // Without a conversation id, the item's EntryID is used, so the mail forms
                        // its own conversation.
                        if (conversationId == null) conversationId = id;
                        string subject = Convert.ToString((object)item.Subject);
                        if (subject == null) subject = "";
                        string body = Convert.ToString((object)item.Body);
                        if (body == null) body = "";
                        string to = Convert.ToString((object)item.To);
                        all.Add(new IncomingMail(id, conversationId, sender, subject, body, to, Convert.ToString((object)item.CC)));
                        if (all.Count >= pageSize) break;
                    }
                    catch (COMException) { } // 問題のある個別メッセージは一覧から外します
                    finally { Release(item); }
                }
                return all;
            }
            finally
            {
                // These run on both the normal return and an exception, in reverse order of
                // acquisition.
                Release(items);
                Release(inbox);
                Release(session);
                Release(outlook);
            }
        }
        catch (COMException exception)
        {
            throw Unavailable(exception);
        }
    }
}
