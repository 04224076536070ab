/*
 * Exercises SecretaryBook as built over a per-user folder under a temp root and a calendar file
 * that all users share. One user adds an item for today, a dated plan and a daily item, and the
 * rows come back in date-then-time order with their color and label. The plan also lands on the
 * calendar under that user's name, and another user's book stays empty. On the next day the open
 * item turns late and red. Closing or recording every item then empties the list, cancels the
 * calendar entry and moves the items into Results.
 */
using ProgressBoard;
using ProgressBoard.Application.Scheduling;
using ProgressBoard.Secretary;

namespace Suite.Tests.P010_ProgressBoard.Views;

/// <summary>The secretary window's book, as MainWindow.CreateSecretaryWindow composes it: a folder per person, plans on the calendar.</summary>
public sealed class SecretaryTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp root, which Dispose removes with everything in it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("p010-secretary").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Two books opened with the same user key share a folder, so a second Book call reads what the
    /// first one wrote.
    /// </summary>
    private SecretaryBook Book(string userKey, ScheduleActor actor) => new(
        SecretaryBook.FolderOf(Path.Combine(root, "秘書"), userKey, actor.DisplayName),
        new SecretaryCalendar(Path.Combine(root, "カレンダー.json"), actor));

    [Fact]
    public void EachPersonKeepsTheirOwnItems_APlanGoesOnTheCalendarOnItsDate_AndClosedOnesBecomeResults()
    {
        var tanaka = new ScheduleActor(1, "田中");
        var today = new DateOnly(2026, 5, 11);
        var now = new DateTime(2026, 5, 11, 9, 0, 0);
        var book = Book("local1", tanaka);
        Assert.Equal("", book.Add(SecretaryKind.Today, "朝礼の準備", today, null, "", now));
        Assert.Equal("", book.Add(SecretaryKind.Plan, "現場確認", today, new DateOnly(2026, 5, 20), "14:00", now));
        // A plan without a date is refused with a message and not added; a successful add returns
        // an empty string.
        Assert.Equal("予定の日付を選んでください。", book.Add(SecretaryKind.Plan, "日付なし", today, null, "", now));
        book.AddDaily("日報を書く", "17:30", now);

        var rows = Book("local1", tanaka).Rows(today);
        Assert.Equal([("2026-05-11", "", "朝礼の準備", SecretaryRowColor.Pink, "今日"), ("2026-05-11", "17:30", "日報を書く", SecretaryRowColor.Pink, "日々"),
            ("2026-05-20", "14:00", "現場確認", SecretaryRowColor.Normal, "予定")], rows.Select(x => (x.Date, x.Time, x.Title, x.Color, x.Label)));
        var planned = CalendarLogic.Load(Path.Combine(root, "カレンダー.json")).Single();
        Assert.Equal(("2026-05-20", "14:00", false), (planned.Date, planned.StartTime, planned.IsCancelled));
        Assert.Contains("田中", CalendarLogic.EventOwners(planned));

        // Another person opening the secretary sees none of these.
        Assert.Empty(Book("local2", new ScheduleActor(2, "佐藤")).Rows(today));

        // The next day the unfinished item is late; closing and recording take items off the list.
        var nextDay = today.AddDays(1);
        // Among the non-daily rows, the first is today's item left open, now labelled late and
        // colored red.
        Assert.Equal(("遅れ", SecretaryRowColor.Red), book.Rows(nextDay).Where(x => !x.IsDaily).Select(x => (x.Label, x.Color)).First());
        Assert.Equal("", book.Close(rows[0].Id, SecretaryStatus.Done, now.AddDays(1)));
        // Removing the plan marks its calendar entry cancelled instead of deleting it.
        Assert.Equal("", book.Close(rows[2].Id, SecretaryStatus.Removed, now.AddDays(1).AddHours(1)));
        book.RecordDaily(rows[1].Id, nextDay, SecretaryStatus.Done, now.AddDays(1).AddHours(8));
        Assert.Empty(book.Rows(nextDay));
        Assert.True(CalendarLogic.Load(Path.Combine(root, "カレンダー.json")).Single().IsCancelled);
        // Results list the done items with Done true and the removed plan with Done false.
        Assert.Equal([("日報を書く", "日々", true), ("現場確認", "予定", false), ("朝礼の準備", "今日", true)],
            Book("local1", tanaka).Results().Select(x => (x.Title, x.Kind, x.Done)));
    }
}
