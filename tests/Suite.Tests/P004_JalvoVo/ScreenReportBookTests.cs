/*
 * Exercises the JalvoVo screen-report book end to end. Reports are started, given notes, saved as
 * JSON, reloaded, repaired on load and moved through their states. The saved data is then read the
 * way the badge, the reply window and the improvement port read it. xUnit builds a new instance
 * for each test, so each test writes into its own temp folder. The two port tests talk to an HTTP
 * endpoint: one that refuses connections, and one real in-process server.
 */
using JalvoVo;

namespace Suite.Tests.P004_JalvoVo;

public class ScreenReportBookTests : IDisposable
{
    /// <summary>
    /// The folder is made in a field initialiser, so every test instance gets a fresh one with the
    /// jalvovo- prefix.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("jalvovo-").FullName;

    /// <summary>
    /// The delete is recursive, so it also removes the saved report file and anything written
    /// beside it.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void AReportIsStartedSavedReloadedNormalisedAndItsStateChanged()
    {
        var book = ScreenReportBook.Load(folder);
        Assert.Empty(book.Items);
        // Start takes a department, a screen, a start time, a source label and the folder, and
        // returns the report it adds to the book.
        var first = book.Start("販売", "受注入力", new DateTime(2026, 5, 1, 9, 30, 0), "質問の窓", folder);
        var second = book.Start("販売", "受注一覧", new DateTime(2026, 5, 2, 9, 30, 0), "質問の窓", folder);
        book.Start("経理", "精算", new DateTime(2026, 5, 3, 9, 30, 0), "質問の窓", folder);
        // Each id is the start date, the hour and minute without a colon (0930), and a four-digit
        // number that rises with each Start in this book: 0001, then 0002.
        Assert.Equal("2026-05-01_0930_0001", first.Id);
        Assert.Equal("2026-05-02_0930_0002", second.Id);
        first.Add(0, 0, 10, 10, "ボタンが押せない");
        // An old-format report: one image, no pages, a note on a page that does not exist.
        first.ImageFile = "old.png";
        first.Notes[0].Page = 7;
        book.Save(folder);

        // The file is read raw to pin the on-disk key names, so renaming a JSON property would
        // stop older saved files from loading.
        var json = File.ReadAllText(Path.Combine(folder, ScreenReportBook.FileName));
        Assert.Contains("\"報告\"", json);
        Assert.Contains("\"受付番号\": \"2026-05-01_0930_0001\"", json);

        var loaded = ScreenReportBook.Load(folder);
        // Of keeps one department and lists the later start first. Here the second report comes
        // before the first, and the 経理 report is left out.
        Assert.Equal(new[] { second.Id, first.Id }, loaded.Of("販売").Select(r => r.Id));
        var report = loaded.Items.Single(r => r.Id == first.Id);
        // On load, the lone ImageFile becomes a one-item Pages list, and the note on page 7 is
        // pulled back to page 1.
        Assert.Equal("old.png", Assert.Single(report.Pages).ImageFile);
        Assert.Equal(1, report.Notes[0].Page);
        Assert.Equal("担当者が未対応", report.State);

        report.Notes[0].KingReply = "並びを変えます";
        // Approve, Hold and Check take the report id and a 1-based note number. Approving a note
        // that has a reply puts the report in progress; holding it marks the note held and drops
        // the report back to the proposal state.
        Assert.True(loaded.Approve(first.Id, 1));
        Assert.Equal("直しています", report.State);
        Assert.True(loaded.Hold(first.Id, 1));
        Assert.Equal("待った", report.Notes[0].Approval);
        Assert.Equal("改善案が出ました", report.State);
        Assert.True(loaded.Check(first.Id, 1, true));
        // The report has one note, so note 2 gives false rather than an exception. An unknown
        // report id gives false from Approve in the same way.
        Assert.False(loaded.Check(first.Id, 2, true));
        Assert.False(loaded.Approve("no-such-report", 1));
        loaded.Save(folder);

        var again = ScreenReportBook.Load(folder).Items.Single(r => r.Id == first.Id);
        // Once the checked note is saved and reloaded, the report reads as finished and
        // CheckedWhen is stamped. ImproveBoardReader classifies that as Done.
        Assert.Equal("済", again.State);
        Assert.NotEqual("", again.Notes[0].CheckedWhen);
        Assert.Equal(ImproveBoardState.Done, ImproveBoardReader.Classify(again));
        // Unchecking a finished report on a fresh load still returns true.
        Assert.True(ScreenReportBook.Load(folder).Check(first.Id, 1, false));
    }

    [Fact]
    public void ASavedReportWhoseFirstPageIsNullIsRepairedOnLoad()
    {
        // This is a hand-written file whose pages array starts with null, so Load has to repair it
        // rather than fail.
        File.WriteAllText(Path.Combine(folder, ScreenReportBook.FileName),
            "{\"報告\": [{\"受付番号\": \"r1\", \"ページ\": [null, {\"画像\": \"b.png\"}]}]}");
        var report = Assert.Single(ScreenReportBook.Load(folder).Items);
        // The null page becomes an empty-image page in its place, and the report's own ImageFile
        // stays empty.
        Assert.Equal(new[] { "", "b.png" }, report.Pages.Select(p => p.ImageFile));
        Assert.Equal("", report.ImageFile);
    }

    [Fact]
    public void TheBadgeCountComesFromTheSavedReports()
    {
        var book = new ScreenReportBook();
        var report = book.Start("販売", "受注入力", DateTime.Now, "質問の窓", folder);
        report.Add(0, 0, 1, 1, "a").KingReply = "案";            // 改善案が出ました
        var fixedNote = report.Add(0, 0, 1, 1, "b");
        fixedNote.KingReply = "案";
        fixedNote.Fixed = true;                                    // 修正済み
        report.Add(0, 0, 1, 1, "c").Doing = true;                  // 担当者が対応中
        // This report is on another screen of the same department, so the screen filter below
        // keeps its note out of the counts.
        book.Start("販売", "受注一覧", DateTime.Now, "質問の窓", folder).Add(0, 0, 1, 1, "d").KingReply = "案";
        book.Save(folder);

        // The same reading that ImproveButtons.Refresh makes for the badge and the doing bar.
        var notes = ScreenReportBook.Load(folder).Of("販売").Where(r => r.Screen == "受注入力")
            .SelectMany(r => r.Notes).ToList();
        // Only the first two notes (proposal and fixed) match, so the badge count is 2. The third
        // note counts only toward the doing bar.
        Assert.Equal(2, notes.Count(n => n.State is "改善案が出ました" or "修正済み" or "確認してください"));
        Assert.Equal(1, notes.Count(n => n.State == "担当者が対応中"));
        Assert.Empty(ScreenReportBook.Load(folder).Of("経理"));
    }

    [Fact]
    public void ARepeatedImprovementIdKeepsOneLocalReport_AndTheReplyListCollapsesSharedReceipts()
    {
        var book = new ScreenReportBook();
        var id = Guid.NewGuid();
        // FindOrStart keys the local report by the improvement Guid. The second call with the same
        // Guid returns the same instance with created set to false.
        var (report, created) = ReleaseLocalReportGuard.FindOrStart(book, id, "販売", "受注入力", DateTime.Now, "質問の窓", folder);
        var (same, again) = ReleaseLocalReportGuard.FindOrStart(book, id, "販売", "受注入力", DateTime.Now, "質問の窓", folder);
        Assert.True(created);
        Assert.False(again);
        Assert.Same(report, same);

        // Another report under the same receipt key is shown once in the reply window.
        book.Start("販売", "受注入力", DateTime.Now, "質問の窓", folder).InternalKey = id.ToString("D");
        book.Start("販売", "受注一覧", DateTime.Now, "質問の窓", folder);
        // The two reports on this screen share one receipt key and are shown once. The 受注一覧 report
        // is dropped by the screen filter.
        Assert.Single(ImproveReplyScope.Select(book, "販売", "受注入力", allScreens: false));
        // With allScreens the screen text is empty. The three reports still give only two entries,
        // because the shared key collapses.
        Assert.Equal(2, ImproveReplyScope.Select(book, "販売", "", allScreens: true).Count);
    }

    [Fact]
    public async Task AnUnreachableServerGivesTheNetworkMessage_AndAnEmptyOwnList()
    {
        // Binding to port 0 and stopping straight away yields a loopback port that nothing listens
        // on, so connections are refused quickly.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The session takes a base URL, a handle and three Guids that the other test fills with
        // the tenant, user and device ids.
        var session = new A00ImproveSession($"http://127.0.0.1:{port}/", "handle", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        IReleaseImprovePort sender = new A00ImprovePort(session, "販売", "1.0");
        var identity = new ReleaseImproveIdentity(session.TenantId, session.UserId, "sales", "受注入力");
        var id = sender.GetOrCreateImprovementId(identity);

        var result = await sender.SubmitAsync(new ReleaseImproveRequest(id, identity, "不具合", "押せない", DateTimeOffset.UtcNow), default);
        Assert.False(result.Saved);
        // A failed connection comes back as Saved=false with the port's NetworkFailure status, not
        // as an exception.
        Assert.Equal(A00ImprovePort.NetworkFailure, result.Status);
        Assert.Empty(await sender.SearchOwnAsync(identity, default));
    }

    [Fact]
    public async Task AnImprovementIsSubmittedAndFoundAmongTheUsersOwn()
    {
        // Port 0 lets the in-process server pick a free port. server.Urls gives the real address
        // once StartAsync has run.
        var server = CentralServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        try
        {
            using var http = new HttpClient();
            var central = (await LandeRia.Wpf.CentralSignIn.SignInAsync(http, server.Urls.First(),
                new LandeRia.Storage.StoredUser { UserName = "sales@jalvovo.example.test" }, "PC-1", default))!;
            var session = new A00ImproveSession(server.Urls.First(), central.SessionHandle, central.TenantId, central.UserId, central.DeviceId);
            IReleaseImprovePort sender = new A00ImprovePort(session, "販売", "1.0");
            var identity = new ReleaseImproveIdentity(session.TenantId, session.UserId, "sales", "受注入力");
            var id = sender.GetOrCreateImprovementId(identity);

            var result = await sender.SubmitAsync(new ReleaseImproveRequest(id, identity, "不具合", "押せない", DateTimeOffset.UtcNow), default);
            Assert.True(result.Saved);
            var own = await sender.SearchOwnAsync(identity, default);
            Assert.Equal(id, Assert.Single(own).ImprovementId);
            // A with-copy of the session carrying another UserId finds nothing, so the own list is
            // filtered by user.
            Assert.Empty(await new A00ImprovePort(session with { UserId = Guid.NewGuid() }, "販売", "1.0").SearchOwnAsync(identity, default));
        }
        finally { await server.StopAsync(); }
    }
}
