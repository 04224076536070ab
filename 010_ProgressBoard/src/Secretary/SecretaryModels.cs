/*
 * Plain mutable data classes make up the secretary's saved state, with SecretaryData as the root
 * that holds a free note and five lists. Dates, times and timestamps are kept as strings that
 * default to empty, and every list starts empty, so a newly constructed object has no null strings
 * or lists.
 */
namespace ProgressBoard.Secretary;

public sealed class SecretaryItem
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    public SecretaryKind Kind { get; set; }
    public SecretaryStatus Status { get; set; }
    public string CreatedAt { get; set; } = "";
    public string ClosedAt { get; set; } = "";
    public Guid CalendarOccurrenceId { get; set; }   // 予定ならカレンダー側の印
}

public sealed class SecretaryDaily
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Time { get; set; } = "";
    /// <summary>
    /// New dailies start out in use.
    /// </summary>
    public bool InUse { get; set; } = true;
    public string CreatedAt { get; set; } = "";
    public string StoppedAt { get; set; } = "";
}

/// <summary>日々の実施記録。</summary>
public sealed class SecretaryDailyRecord
{
    /// <summary>
    /// Matches the Id of a SecretaryDaily, and Date says which day this status belongs to.
    /// </summary>
    public Guid DailyId { get; set; }
    public string Date { get; set; } = "";
    public SecretaryStatus Status { get; set; }
    public string At { get; set; } = "";
}

public sealed class SecretaryLink
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string At { get; set; } = "";
}

public sealed class SecretaryMemo
{
    public Guid Id { get; set; }
    public string Text { get; set; } = "";
    public string At { get; set; } = "";
    public string EditedAt { get; set; } = "";
}

public sealed class SecretaryData
{
    /// <summary>
    /// The free note and its save time are single values kept outside the lists.
    /// </summary>
    public string FutureNote { get; set; } = "";
    public string FutureNoteSavedAt { get; set; } = "";
    public List<SecretaryItem> Items { get; set; } = new();
    public List<SecretaryDaily> Dailies { get; set; } = new();
    public List<SecretaryDailyRecord> DailyRecords { get; set; } = new();
    public List<SecretaryLink> Links { get; set; } = new();
    public List<SecretaryMemo> Memos { get; set; } = new();
}
