/*
 * Places secretary entries into the shared schedule file for a fixed actor: Register creates a
 * one-day event and Cancel cancels one day's occurrence. Each call opens a new ScheduleStore on
 * the path, reads its version before loading events, runs ScheduleSeriesLogic in memory and
 * commits against that version. Caught I/O failures come back as messages instead of exceptions,
 * and an empty message means success.
 */
using SchedSvc = ProgressBoard.Application.Scheduling;
namespace ProgressBoard.Secretary;

/// <summary>Secretary専用カレンダー。</summary>
public sealed class SecretaryCalendar : ISecretaryCalendar
{
    private readonly string path;
    private readonly SchedSvc.ScheduleActor actor;

    public SecretaryCalendar(string calendarPath, SchedSvc.ScheduleActor actor)
    {
        path = calendarPath;
        this.actor = actor;
    }

    public (Guid occurrenceId, string reminderId) Register(string title, DateOnly date, string time, string note)
    {
        try
        {
            var store = new SchedSvc.ScheduleStore(path);
            var expected = store.CurrentVersion();
            var events = CalendarLogic.Load(path);

            // A blank time becomes a 00:00 placeholder, "9:30" becomes "09:30", and text that
            // cannot be parsed throws FormatException into the catch below.
            var normalizedTime = string.IsNullOrWhiteSpace(time) ? "00:00" : TimeOnly.Parse(time).ToString("HH:mm");
            var start = TimeOnly.Parse(normalizedTime);
            var end = start.AddHours(1);
            // Blank times, and one-hour ends that wrap past midnight, end at 23:59: "23:30" gives
            // 00:30, which is not after the start, so 23:59 is used.
            var endValue = string.IsNullOrWhiteSpace(time) || end <= start ? "23:59" : end.ToString("HH:mm");
            var draft = new SchedSvc.ScheduleDraft(
                title,
                normalizedTime,
                endValue,
                note,
                [date.ToDateTime(TimeOnly.MinValue)],
                [actor]);
            var result = SchedSvc.ScheduleSeriesLogic.Create(events, draft, actor, Guid.NewGuid(), DateTime.Now);
            if (!result.Changed || result.Affected is null || result.Affected.Count == 0)
            {
                return (Guid.Empty, "カレンダーに入れられませんでした：" + result.Message);
            }

            // Untimed entries are turned into all-day items with empty times before the commit, so
            // the stored items carry no clock times.
            if (string.IsNullOrWhiteSpace(time))
            {
                foreach (var item in result.Affected)
                {
                    item.IsAllDay = true;
                    item.StartTime = "";
                    item.EndTime = "";
                }
            }

            // Checked against the version read before the events were loaded.
            var commit = store.Commit(result, expected);
            return commit.Changed
                ? (result.Affected[0].OccurrenceId, "")
                : (Guid.Empty, "カレンダーに入れられませんでした：" + commit.Message);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or FormatException)
        {
            // 取れない・読めない・書けないは失敗として返し、リストは元のまま
            return (Guid.Empty, "カレンダーに入れられませんでした。リストには入れています。");
        }
    }

    public string Cancel(Guid occurrenceId, string reason)
    {
        try
        {
            var store = new SchedSvc.ScheduleStore(path);
            var expected = store.CurrentVersion();
            var result = SchedSvc.ScheduleSeriesLogic.Cancel(CalendarLogic.Load(path), occurrenceId, SchedSvc.ScheduleScope.ThisDay, reason, actor, Guid.NewGuid(), DateTime.Now);
            if (!result.Changed)
            {
                // A missing occurrence counts as already cancelled and returns the empty success
                // message.
                return result.Outcome == SchedSvc.ScheduleOutcome.NotFound ? "" : "カレンダーの予定を取り消せませんでした：" + result.Message;
            }
            var commit = store.Commit(result, expected);
            return commit.Changed ? "" : "カレンダーの予定を取り消せませんでした：" + commit.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "カレンダーの予定を取り消せませんでした。"; }
    }
}
