/*
 * Adds two timed schedules and one open-ended schedule to a project through
 * ProjectHierarchyCompatibility. It then reads them back as automatic calendar events, exports
 * them to iCalendar text and applies visibility masking. The expected output shows each schedule
 * becoming its own event, timed or all-day depending on EndImplied. Non-members see only the
 * masked title.
 */
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class CalendarScheduleTests
{
    [Fact]
    public void TwoSchedulesOfAProjectOnOneDayBothShowAndAreWrittenTimed_AndANonMemberSeesThemMasked()
    {
        var steps = ProgressStepSettings.Default();
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A" };
        project.Members.Add(new ProjectMember { CommonUserId = 7, DisplayName = "佐藤" });
        foreach (var (title, hour) in new[] { ("朝の打合せ", 10), ("午後の立会い", 14) })
        {
            var start = new DateTimeOffset(2026, 12, 14, hour, 0, 0, TimeSpan.FromHours(9));
            // Starts at 10:00 and 14:00 at +09:00, each lasting two hours. The later 14:00 start
            // plus two hours gives the 160000 end checked below.
            var command = new ProjectScheduleSaveCommand(ProjectScheduleScope.ForProject(project.ProjectId), Guid.Empty, title,
                start, start.AddHours(2), "佐藤", 7, "", "Asia/Tokyo", Guid.NewGuid(), project.UpdatedAt, CreatedByUserId: 7);
            Assert.True(ProjectHierarchyCompatibility.TryAddSchedule(project, steps, command, out _, out var error), error);
        }
        var board = new BoardData { Projects = [project] };

        // The calendar's events: what was kept, merged with the automatic ones made from the board.
        var events = CalendarLogic.Merge(CalendarLogic.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json")),
            CalendarLogic.MakeAutomatic(board, steps)).Where(x => x.Kind == "プロジェクト日程").ToList();
        Assert.Equal(["朝の打合せ", "午後の立会い"], events.OrderBy(x => x.StartTime).Select(x => x.Title));

        var ics = CalendarExport.BuildIcs(events, DateTime.UtcNow);
        // The times appear as the local 10:00 and 16:00 given at +09:00, with no date-only form.
        Assert.Contains("DTSTART:20261214T100000", ics);
        Assert.Contains("DTEND:20261214T160000", ics);
        Assert.DoesNotContain("VALUE=DATE", ics);

        // A schedule whose end was left open runs to the end of its day and is written all-day.
        var open = new DateTimeOffset(2026, 12, 15, 10, 0, 0, TimeSpan.FromHours(9));
        // 10:00 plus 14 hours is midnight at the end of 15 December. With EndImplied set, the
        // schedule is exported as a date-only event.
        Assert.True(ProjectHierarchyCompatibility.TryAddSchedule(project, steps, new ProjectScheduleSaveCommand(
            ProjectScheduleScope.ForProject(project.ProjectId), Guid.Empty, "資材搬入", open, open.AddHours(14), "佐藤", 7, "",
            "Asia/Tokyo", Guid.NewGuid(), project.UpdatedAt, EndImplied: true, CreatedByUserId: 7), out _, out var openError), openError);
        var allDay = Assert.Single(CalendarLogic.MakeAutomatic(board, steps), x => x.Title == "資材搬入");
        Assert.Contains("DTSTART;VALUE=DATE:20261215", CalendarExport.BuildIcs([allDay], DateTime.UtcNow));

        // A viewer who is not a member sees the schedules masked, even under the deciding person's name.
        var boss = AltaRo.NwsNames.Current("プロジェクト管理").Apply("{決める人}");
        Assert.All(VisibilityLogic.MaskAll(events, board, boss), x => Assert.Equal(VisibilityLogic.MaskedTitle, x.Title));
        // Sato (佐藤), who is a member, sees the real titles.
        Assert.Equal(["朝の打合せ", "午後の立会い"], VisibilityLogic.MaskAll(events, board, "佐藤").OrderBy(x => x.StartTime).Select(x => x.Title));
    }
}
