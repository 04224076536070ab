/*
 * LoginRecord is one sign-in attempt. The store appends records in arrival order and prunes them
 * by age.
 */
namespace LandeRia;

public sealed record LoginRecord(
    DateTime At,
    string UserName,
    LoginResult Result,
    string Note);

public sealed class LoginRecordStore
{
    private readonly List<LoginRecord> _records = new();

    public IReadOnlyList<LoginRecord> Records => _records;

    public void Add(LoginRecord record)
    {
        ArgumentNullException.ThrowIfNull(record, nameof(record));
        _records.Add(record);
    }

    public int RemoveExpired(DateTime now, int retentionMonths)
    {
        // Records exactly at the cutoff are kept. AddMonths clamps the day when the target month
        // is shorter.
        var cutoff = now.AddMonths(-retentionMonths);
        return _records.RemoveAll(record => record.At < cutoff);
    }
}
