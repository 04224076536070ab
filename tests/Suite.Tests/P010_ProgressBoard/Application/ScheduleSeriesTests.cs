/*
 * Checks the series scheduling flow against a JSON calendar file in a temporary folder. A draft
 * over a date range is created as one occurrence per day. It is then edited for a single day and
 * for all days. Each candidate is committed with the store version read before it was built, so a
 * candidate built on an older read is refused.
 */
using ProgressBoard;
using ProgressBoard.Application.Scheduling;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class ScheduleSeriesTests
{
    [Fact]
    public void AScheduleSeriesEditsThisDayAndAllDays()
    {
        // The calendar screen reads the version, asks the series logic for a candidate and commits it to the store.
        var path = Path.Combine(Directory.CreateTempSubdirectory("p010-series").FullName, "カレンダー.json");
        var store = new ScheduleStore(path);
        var me = new ScheduleActor(7, "山田");
        var now = new DateTime(2026, 4, 1, 9, 0, 0);
        // DatesFromRange from 6 to 8 April gives three dates, which is why three occurrences are
        // counted later.
        var draft = new ScheduleDraft("現場確認", "09:00", "10:00", "", ScheduleSeriesLogic.DatesFromRange(new(2026, 4, 6), new(2026, 4, 8)), [me]);
        Assert.Equal(ScheduleOutcome.Committed, store.Commit(ScheduleSeriesLogic.Create(CalendarLogic.Load(path), draft, me, Guid.NewGuid(), now), store.CurrentVersion()).Outcome);

        var read = CalendarLogic.Load(path);
        var version = store.CurrentVersion();
        var middle = read.Single(x => x.Date == "2026-04-07");
        // Null fields in the change leave those fields as they are, so only the title of 7 April
        // changes.
        var oneDay = ScheduleSeriesLogic.Change(read, middle.OccurrenceId, ScheduleScope.ThisDay, new("立会い", null, null, null), me, Guid.NewGuid(), now);
        Assert.Equal(ScheduleOutcome.Committed, store.Commit(oneDay, version).Outcome);
        Assert.Equal(["現場確認", "立会い", "現場確認"], CalendarLogic.Load(path).OrderBy(x => x.Date).Select(x => x.Title));

        // A candidate built on the old read is refused once the file has moved on.
        var stale = ScheduleSeriesLogic.Cancel(read, middle.OccurrenceId, ScheduleScope.AllDays, "雨天", me, Guid.NewGuid(), now);
        // Had this cancel landed, every day would be cancelled; the IsCancelled check further down
        // confirms nothing from it was written.
        Assert.Equal(ScheduleOutcome.Conflict, store.Commit(stale, version).Outcome);

        read = CalendarLogic.Load(path);
        // The AllDays time change also reaches the day that was split off by ThisDay, but that day
        // keeps its own title.
        var allDays = ScheduleSeriesLogic.Change(read, middle.OccurrenceId, ScheduleScope.AllDays, new(null, "13:00", "15:00", null), me, Guid.NewGuid(), now);
        Assert.Equal(ScheduleOutcome.Committed, store.Commit(allDays, store.CurrentVersion()).Outcome);
        var saved = CalendarLogic.Load(path);
        Assert.Equal(3, saved.Count);
        Assert.All(saved, x => Assert.Equal(("13:00", "15:00", false), (x.StartTime, x.EndTime, x.IsCancelled)));
        Assert.Equal("立会い", saved.Single(x => x.Date == "2026-04-07").Title);
    }
}
