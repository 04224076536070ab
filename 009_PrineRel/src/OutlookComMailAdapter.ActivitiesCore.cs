/*
 * Gathers mail activity for given addresses by scanning Outlook's inbox, then sent items, into one
 * list, and always releasing the COM objects afterwards.
 */
namespace PrineRel;

public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    private IReadOnlyList<MailActivity> ReadActivitiesCore(IReadOnlyCollection<string> emailAddresses, DateTimeOffset sinceUtc)
    {
        var addresses = emailAddresses.Select(x => x.Trim().ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // No addresses means Outlook is never started.
        if (addresses.Count == 0) return Array.Empty<MailActivity>();
        dynamic outlook = CreateOutlook();
        dynamic session = outlook.Session;
        var rows = new List<MailActivity>();
        try
        {
            // Both scans append to the shared rows list, so inbox entries precede sent ones.
            ScanFolder(session.GetDefaultFolder(6), "received", "inbox", addresses, sinceUtc, rows); // 6 inbox
            ScanFolder(session.GetDefaultFolder(5), "sent", "sent-items", addresses, sinceUtc, rows); // 5 sent
            return rows;
        }
        finally
        {
            // Runs even when a scan throws.
            Release(session);
            Release(outlook);
        }
    }
}
