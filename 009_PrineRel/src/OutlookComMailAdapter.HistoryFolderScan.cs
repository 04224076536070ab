/*
 * Scans one Outlook folder for mail exchanged with a registered address and appends up to
 * maxMatches records to the caller's list. Items are sorted newest first by the kind's date field,
 * and every COM object touched is released, including the folder passed in.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PrineRel;

public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    private static void ScanHistoryFolder(dynamic folder, string kind, string registeredAddress, int maxMatches, List<MailHistoryItem> found)
    {
        dynamic? items = null;
        int count = 0;

        try
        {
            items = folder.Items;

            // Any kind other than "received" or "sent" sorts and dates by last modification time.
            string sortField =
                kind == "received" ? "[ReceivedTime]" :
                kind == "sent" ? "[SentOn]" :
                "[LastModificationTime]";

            // Descending order puts the newest items first, so stopping at maxMatches keeps the
            // most recent matches.
            items.Sort(sortField, true);

            foreach (dynamic item in items)
            {
                try
                {
                    string sender = kind == "received" ? SenderAddress(item) : "本人";
                    string to = Convert.ToString(item.To) ?? "";
                    string cc = Convert.ToString(item.CC) ?? "";
                    string bcc = Convert.ToString(item.BCC) ?? "";

                    // Received mail matches on its sender; other kinds match when the address
                    // appears in To, CC or BCC.
                    bool match =
                        kind == "received"
                            ? PartnerMailMatch.SameAddress(sender, registeredAddress)
                            : PartnerMailMatch.ContainsRecipient(registeredAddress, to, cc, bcc);

                    if (!match)
                    {
                        continue;
                    }

                    DateTime receivedTime =
                        kind == "received" ? Convert.ToDateTime(item.ReceivedTime) :
                        kind == "sent" ? Convert.ToDateTime(item.SentOn) :
                        Convert.ToDateTime(item.LastModificationTime);

                    string entryId = Convert.ToString(item.EntryID);
                    // Items without an entry ID are skipped and do not count toward maxMatches.
                    if (string.IsNullOrWhiteSpace(entryId))
                    {
                        continue;
                    }

                    // The timestamp is stored in UTC as a round-trip ISO 8601 string.
                    found.Add(new MailHistoryItem(
                        entryId,
                        kind,
                        sender,
                        to,
                        cc,
                        bcc,
                        Convert.ToString(item.Subject) ?? "",
                        Convert.ToString(item.Body) ?? "",
                        new DateTimeOffset(receivedTime).ToUniversalTime().ToString("O")));

                    count += 1;
                    // The check runs after adding, so a maxMatches of zero or less still yields
                    // one match.
                    if (count >= maxMatches)
                    {
                        return;
                    }
                }
                catch (Exception ex) when (ex is COMException or FormatException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    // 個別アイテムの取得に失敗しても全体は止めない
                }
                finally
                {
                    // Runs on continue, return and swallowed failures alike, so each enumerated
                    // item is released.
                    Release(item);
                }
            }
        }
        finally
        {
            Release(items);
            Release(folder);
        }
    }
}
