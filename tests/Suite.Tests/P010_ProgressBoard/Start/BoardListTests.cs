/*
 * Exercises the board list logic. ProgressDataService.FilterAndSort narrows and orders project
 * rows by search text, customer, importance, due window and completion. ProjectNumbering counts
 * projects by the year and month of their CreatedAt, and GetLastUpdateVerified derives idle days
 * from file write times under a folder. Rows are built directly in memory, so only the folder test
 * touches disk, in a temporary directory that Dispose removes recursively.
 */
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Start;

public sealed class BoardListTests : IDisposable
{
    /// <summary>
    /// The folder is created when the instance is constructed, and xUnit constructs one instance
    /// per test, so tests never share it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("p010-list-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void BoardListHidesCompletedFiltersAndPutsUnconfirmedActivityLast()
    {
        var now = new DateTime(2026, 12, 10);
        // Builds a row with a fixed customer, a null first last-update value and the given day
        // count, all measured against the same now.
        ProjectRow Row(string name, string status, int? days) =>
            new(new ProjectData { ProjectId = Guid.NewGuid(), Name = name, Status = status, Customer = "東商事" }, new LastUpdateResult(null, days), now);
        var fresh = Row("倉庫", "", 1);
        var stale = Row("倉庫の改修", "", 9);
        var pending = Row("倉庫の塗装", "", 20);
        var done = Row("倉庫の解体", "完了", 30);
        var service = new ProgressDataService();

        // The search text drops the row without it, and the completed status drops another. Of the
        // two rows left unmarked, 9 idle days sorts ahead of 1. The 20-day row still comes last
        // because its id is in the set passed as the final argument.
        var rows = service.FilterAndSort([fresh, stale, pending, done, Row("事務所", "", 40)], "倉庫", ProjectSort.OldestUpdate, false,
            new PersonalOrder(), "山田", new ProjectListFilter(Customer: "東商事"), now, new HashSet<Guid> { pending.Project.ProjectId });

        Assert.Equal([stale, fresh, pending], rows);
        // A customer filter that matches none of the given rows yields an empty list.
        Assert.Empty(service.FilterAndSort([fresh], "", ProjectSort.Smart, true, new PersonalOrder(), "山田", new ProjectListFilter(Customer: "西工業"), now, new HashSet<Guid>()));

        // Importance, due this week and not completed, as the board's filter names them.
        ProjectRow Due(string importance, string end, string status = "") =>
            new(new ProjectData { ProjectId = Guid.NewGuid(), Name = importance + end, Importance = importance, EndDate = end, Status = status }, new LastUpdateResult(null, 1), now);
        // Only this row passes all three filters; the others fail on the end date, the importance
        // and the completed status respectively.
        var wanted = Due("S", "2026-12-12");
        Assert.Equal([wanted], service.FilterAndSort([Due("S", "2027-01-05"), wanted, Due("A", "2026-12-11"), Due("S", "2026-12-11", "完了")], "", ProjectSort.Smart, true,
            new PersonalOrder(), "山田", new ProjectListFilter(Importance: "S", DueWindow: ProjectDueWindow.ThisWeek, Completion: "未完了"), now, new HashSet<Guid>()));
    }

    [Fact]
    public void BoardPeriodCountsProjectsByTheirRegistrationMonth()
    {
        ProjectData Made(string at) => new() { ProjectId = Guid.NewGuid(), CreatedAt = at };
        // Three dated projects plus one whose CreatedAt is empty.
        var projects = new[] { Made("2026-03-15T09:00:00+09:00"), Made("2026-04-15T09:00:00+09:00"), Made("2025-03-10T09:00:00+09:00"), Made("") };

        // With no month, the year alone decides: the two 2026 dates count, while the 2025 one and
        // the empty one do not.
        Assert.Equal(2, ProjectNumbering.Count(projects, 2026, null));
        // Month 4 narrows the same year to its single April date.
        Assert.Equal(1, ProjectNumbering.Count(projects, 2026, 4));
        // With no year given, every project passes, including the March dates and the empty
        // CreatedAt, so the month is not applied alone.
        Assert.All(projects, p => Assert.True(ProjectNumbering.IsInPeriod(p, null, 4)));
    }

    [Fact]
    public void LastUpdateReadsTheNewestFileUnderTheFolderAndRefusesAMissingOne()
    {
        Directory.CreateDirectory(Path.Combine(root, "図面"));
        var file = Path.Combine(root, "図面", "a.pdf");
        File.WriteAllText(file, "x");
        // The only file sits in a subfolder, so the lookup has to search below the top folder to
        // find it.
        File.SetLastWriteTime(file, new DateTime(2026, 12, 6, 15, 0, 0));
        var service = new ProgressDataService();

        // The file was written 3 days 18 hours before the given now, yet Days is 4, so the count
        // goes by calendar dates rather than elapsed hours; a 4-day gap is expected to report
        // IsStopped.
        var result = service.GetLastUpdateVerified(root, new DateTime(2026, 12, 10, 9, 0, 0), CancellationToken.None);

        Assert.Equal(4, result.Days);
        Assert.True(result.IsStopped);
        // A missing folder throws instead of returning an empty or zero-day result.
        Assert.Throws<DirectoryNotFoundException>(() => service.GetLastUpdateVerified(Path.Combine(root, "無い"), DateTime.Now, CancellationToken.None));
    }
}
