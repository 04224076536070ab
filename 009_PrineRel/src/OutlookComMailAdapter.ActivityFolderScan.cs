namespace PrineRel;

/// <summary>
/// MailAdapter that reads/writes via the local Outlook desktop client using COM automation.
/// Requires Microsoft Outlook installed and configured.
/// Uses late binding (dynamic) so no build-time dependency on Interop.Outlook.
/// </summary>
public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    #region helpers
    /// <summary>
    /// Walks one folder newest first and appends matches to found. Takes ownership of folder: the
    /// COM object is released here, so callers must not use it afterwards.
    /// </summary>
    private static void ScanFolder(dynamic folder, string direction, string source,
        HashSet<string> targets, DateTimeOffset sinceUtc, List<MailActivity> found)
    {
        dynamic items = null;
        try
        {
            items = folder.Items;
            // Sort newest first by the appropriate date field
            items.Sort(direction == "received" ? "[ReceivedTime]" : "[SentOn]", true);

            foreach (dynamic item in items)
            {
                try
                {
                    dynamic raw = direction == "received"
                        ? Convert.ToDateTime(item.ReceivedTime)
                        : Convert.ToDateTime(item.SentOn);
                    DateTimeOffset dt = new DateTimeOffset((DateTime)raw).ToUniversalTime();
                    // Return, not continue: with a descending sort, one item older than the cutoff
                    // ends the whole scan.
                    if (dt < sinceUtc) return; // sorted desc so nothing older follows

                    string sender = direction == "received"
                        ? SenderAddress(item)
                        : FirstRecipient(item);
                    // Targets are matched as trimmed lowercase addresses, so the set must be built
                    // the same way.
                    sender = sender.Trim().ToLowerInvariant();
                    if (!targets.Contains(sender)) continue;

                    // A random id is used when EntryID is null, so the same message can get a
                    // different id on each scan.
                    string entryId = Convert.ToString(item.EntryID) ?? Guid.NewGuid().ToString("N");

                    found.Add(new MailActivity(
                        entryId,
                        sender,
                        direction,
                        Convert.ToString(item.Subject) ?? "",
                        Convert.ToString(item.Body) ?? "",
                        dt.ToString("O"),
                        source));
                }
                catch { }
                finally
                {
                    // Released even when the item fails or is skipped, so a bad item never holds
                    // its COM reference.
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
    #endregion
}
