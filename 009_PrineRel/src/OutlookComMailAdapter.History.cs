/*
 * Reads one page of mail history for a single address from Outlook over COM. It scans Inbox, Sent
 * Items and Drafts, merges the matches, sorts them newest first and cuts out the requested page,
 * then releases the session and application objects.
 */
using System.Net.Mail;
using System.Runtime.InteropServices;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace PrineRel;

public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    public IReadOnlyList<MailHistoryItem> ReadHistory(string registeredAddress, int offset, int pageSize)
    {
        // The last range check keeps offset + pageSize from overflowing Int32 when take is
        // computed below.
        EnsureAvailable(); if (offset < 0 || pageSize is < 1 or > 100 || offset > Int32.MaxValue - pageSize || !PartnerMailMatch.SameAddress(registeredAddress, registeredAddress)) throw new System.IO.InvalidDataException("相手と履歴の読み取り位置を確認してください。");
        try
        {
            dynamic outlook = CreateOutlook();
            dynamic session = outlook.Session;
            var raw = new List<MailHistoryItem>();
            try
            {
                // With offset 20 and pageSize 10, each folder is asked for up to 30 items, so at
                // most 90 are merged.
                int take = offset + pageSize;
                // Outlook default folders: 6 = Inbox, 5 = Sent Items, 16 = Drafts
                ScanHistoryFolder(session.GetDefaultFolder(6), "received", registeredAddress, take, raw);
                ScanHistoryFolder(session.GetDefaultFolder(5), "sent", registeredAddress, take, raw);
                ScanHistoryFolder(session.GetDefaultFolder(16), "draft", registeredAddress, take, raw);
                // Newest-first order here is an ordinal string comparison of OccurredAtUtc, and
                // the page is cut only after all three folders are merged.
                return raw.OrderByDescending(x => x.OccurredAtUtc, StringComparer.Ordinal).Skip(offset).Take(pageSize).ToArray();
            }
            finally { Release(session); Release(outlook); }
        }
        catch (COMException ex) { throw Unavailable(ex); }
    }
}
