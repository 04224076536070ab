/*
 * Saves a ScheduleSeriesLogic result with an optimistic concurrency check. The caller records
 * CurrentVersion before reading, then passes it to Commit, which writes only if the file's hash
 * still matches. The write step defaults to CalendarLogic.Save and can be replaced.
 */
namespace ProgressBoard.Application.Scheduling;

/// <summary>予定ファイルを置き換える。読んだ版が違えば何も書かない。</summary>
public sealed class ScheduleStore
{
    private readonly string path;
    private readonly Action<string, IReadOnlyList<CalendarEvent>> write;

    public ScheduleStore(string path, Action<string, IReadOnlyList<CalendarEvent>>? write = null)
    {
        this.path = path ?? throw new ArgumentNullException(nameof(path));
        this.write = write ?? ((p, e) => CalendarLogic.Save(p, e));
    }

    public string Path => path;

    public string CurrentVersion()
    {
        try
        {
            // The version is the hex SHA-256 of the file bytes, or a fixed marker for a missing or
            // unreadable file; an expected "missing" lets a first save go through.
            return System.IO.File.Exists(path) ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(path))) : "missing";
        }
        catch (IOException) { return "unreadable"; }
        catch (UnauthorizedAccessException) { return "unreadable"; }
    }

    public ScheduleResult Commit(ScheduleResult candidate, string expectedVersion)
    {
        // A result that is not Committed, such as Invalid or Replayed, is returned unchanged and
        // nothing is written.
        if (candidate.Outcome != ScheduleOutcome.Committed)
        {
            return candidate;
        }
        var actual = CurrentVersion();
        if (actual == "unreadable" || CalendarLogic.IsUnreadable(path))
        {
            return candidate with { Outcome = ScheduleOutcome.Unavailable, Message = "予定のファイルを読めません。保存していません。" };
        }
        // A different hash means the file changed after the caller read it, so the write is
        // refused.
        if (!string.Equals(actual, expectedVersion, StringComparison.Ordinal))
        {
            return candidate with { Outcome = ScheduleOutcome.Conflict, Message = "ほかの人が先に予定を変えました。保存していません。表示を読み直してください。" };
        }
        try
        {
            write(path, candidate.Events);
            return candidate;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            return candidate with { Outcome = ScheduleOutcome.Unavailable, Message = "保存できませんでした。入力内容は残しています。もう一度保存してください。" };
        }
    }
}
