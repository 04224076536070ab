/*
 * Tests the mobile sync paths under a temporary root. OpenGate writes a setting file that turns
 * mobile sync on for one tenant, and Drop places schedule-change files in the incoming folder. The
 * import test checks that changes apply once in order and that a stale change goes to the
 * not-applied folder. It also checks that a repeated operation id is skipped and that another
 * tenant is refused. The other two tests check that catch-up queues a task's chat thread and that
 * attachments are split across queued requests by their encoded size.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ProgressBoard;
using ProgressBoard.Application.Mobile;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class MobileImportTests
{
    static readonly ProgressStepSettings Steps = ProgressStepSettings.Default();

    /// <summary>
    /// The file name is separate from seq, so the order of application can follow seq rather than
    /// the names. The title is "検査" followed by the revision, for example "検査1" for revision 1.
    /// </summary>
    static void Drop(string box, string name, long seq, string op, Guid schedule, int revision, Guid sender) => File.WriteAllText(Path.Combine(box, name),
        JsonSerializer.Serialize(new { seq, operationId = op, kind = "schedule.change", scheduleId = schedule, revision, payload = new { title = "検査" + revision, senderUserId = sender } }));

    static Guid AddSchedule(ProjectData project, string title)
    {
        var start = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.FromHours(9));
        // Adds a one-hour schedule to the project in memory and returns its id. The project is
        // saved only afterwards.
        Assert.True(ProjectHierarchyCompatibility.TryAddSchedule(project, Steps, new ProjectScheduleSaveCommand(ProjectScheduleScope.ForProject(project.ProjectId),
            Guid.Empty, title, start, start.AddHours(1), "佐藤", 7, "", "Asia/Tokyo", Guid.NewGuid(), project.UpdatedAt, CreatedByUserId: 7), out var id, out var error), error);
        return id;
    }

    [Fact]
    public void IncomingScheduleChangesAreAppliedInOrderOnce_AndAStaleOneIsReportedAndSetAside()
    {
        var root = Directory.CreateTempSubdirectory("p010-mobile").FullName;
        try
        {
            var tenant = OpenGate(root);
            var box = Path.Combine(MobilePendingImporter.A03MobileDir(root), MobilePendingImporter.IncomingFolder);
            Directory.CreateDirectory(box);
            var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A" };
            project.Members.Add(new ProjectMember { CommonUserId = 7, DisplayName = "佐藤" });
            var (s1, s2) = (AddSchedule(project, "打合せ"), AddSchedule(project, "立会い"));
            var dataPath = Path.Combine(root, "data.json");
            new ProgressDataService().Save(dataPath, new BoardData { Projects = [project] });
            var sato = Guid.NewGuid();
            var board = new A03MobileApplyTarget(dataPath, new CompanyPeople { People = [new(sato, "sato@example.jp", "佐藤", false)] }, Steps);
            // Written first, but seq 2 places it after a.json.
            Drop(box, "b.json", 2, "op-2", s2, 0, sato);   // edited on the board meanwhile: the phone's revision is not newer
            Drop(box, "a.json", 1, "op-1", s1, 1, sato);

            var report = MobilePendingImporter.Run(root, tenant, board, DateTime.UtcNow);

            // Exactly one change is applied (a.json, revision 1) and one is reported as a conflict
            // (b.json).
            Assert.Equal((1, 1), (report.Applied, report.Conflict));
            var saved = new ProgressDataService().Load(dataPath).Projects.Single();
            Assert.Equal(("検査1", 1), (ProjectHierarchyCompatibility.ScheduleOf(saved, Steps, s1)!.Title, ProjectHierarchyCompatibility.ScheduleOf(saved, Steps, s1)!.Revision));
            // The conflicting change left s2's original title in place.
            Assert.Equal("立会い", ProjectHierarchyCompatibility.ScheduleOf(saved, Steps, s2)!.Title);
            Assert.Contains("先に変わっています", Assert.Single(report.Problems));
            // Both files leave the incoming folder. The stale one is kept under the not-applied
            // folder, checked next.
            Assert.Empty(Directory.GetFiles(box));
            Assert.True(File.Exists(Path.Combine(MobilePendingImporter.A03MobileDir(root), MobilePendingImporter.NotAppliedFolder, "b.json")));
            // The same operation sent again is recognised by its mark and not applied twice.
            Drop(box, "a2.json", 3, "op-1", s1, 1, sato);
            // The file is consumed even though nothing is applied, as the empty folder check that
            // follows shows.
            Assert.Equal(0, MobilePendingImporter.Run(root, tenant, board, DateTime.UtcNow).Applied);
            Assert.Empty(Directory.GetFiles(box));
            // With mobile sync switched off nothing is touched.
            Drop(box, "c.json", 4, "op-3", s1, 2, sato);
            // A tenant other than the one in the setting file gets MOBILE_OFF, and c.json stays in
            // the incoming folder.
            Assert.Equal("MOBILE_OFF", MobilePendingImporter.Run(root, Guid.NewGuid(), board, DateTime.UtcNow).Code);
            Assert.Single(Directory.GetFiles(box));
        }
        finally { Directory.Delete(root, true); }
    }

    static Guid OpenGate(string root)
    {
        var tenant = Guid.NewGuid();
        Directory.CreateDirectory(MobileSettingGate.MobileDir(root));
        // Writes the setting the gate reads: this tenant, contract version 1, save confirmed and
        // enabled.
        File.WriteAllText(Path.Combine(MobileSettingGate.MobileDir(root), MobileSettingGate.SettingFile),
            JsonSerializer.Serialize(new { tenantId = tenant, contractVersion = 1, saveConfirmed = true, enabled = true }));
        return tenant;
    }

    /// <summary>
    /// Reads the "threads" array of the queued request file with the given name.
    /// </summary>
    static JsonArray Queued(string root, string name) => (JsonArray)JsonNode.Parse(File.ReadAllText(
        Path.Combine(MobilePendingImporter.A03MobileDir(root), MobileSendQueue.QueueFolder, name + ".json")))!["threads"]!;

    [Fact]
    public void CatchUpQueuesTheTaskChatsOfAnIndividualChatProject()
    {
        var root = Directory.CreateTempSubdirectory("p010-mobile").FullName;
        try
        {
            var tenant = OpenGate(root);
            var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A", Creator = "佐藤" };
            Assert.True(ProjectHierarchyCompatibility.TryAddMajor(project, Steps, "基礎工事", out var error), error);
            var state = ProjectHierarchyCompatibility.Read(project, Steps);
            // Setting the responsible and writing the state back before posting makes the L a task
            // that has a chat.
            state.Majors[0].Responsible = "佐藤";
            ProjectHierarchyCompatibility.WriteState(project, state);
            var task = new ProjectTaskRef(state.Majors[0].MajorId);
            Assert.True(ProjectHierarchyCompatibility.TryPostChat(project, Steps, task, "配筋を見ました", "佐藤", [], true, out error), error);
            var people = new CompanyPeople { People = [new(Guid.NewGuid(), "sato@example.jp", "佐藤", false)] };

            // Catch-up must report 1 for this board.
            Assert.Equal(1, A03MobileCatchUp.Run(root, tenant, new BoardData { Projects = [project] }, Steps, [], people, DateTime.UtcNow));

            var name = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(MobilePendingImporter.A03MobileDir(root), MobileSendQueue.QueueFolder)).Single());
            // The thread is found by the id ThreadIdOf derives from the project and task, and it
            // must carry the posted message.
            var thread = Queued(root, name).Single(t => (string?)t!["threadId"] == A03MobileApplyTarget.ThreadIdOf(project, task))!;
            Assert.Equal("配筋を見ました", (string?)thread["messages"]![0]!["body"]);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void AttachmentsAreBatchedByTheirBase64SizeSoNoRequestPassesTheCap()
    {
        var root = Directory.CreateTempSubdirectory("p010-mobile").FullName;
        try
        {
            var tenant = OpenGate(root);
            var now = DateTime.UtcNow;
            // Each photo is exactly MaxAttachmentBytes before encoding, and base64 enlarges it to
            // about four thirds of that size.
            MobileSendQueue.Message Photo() => new(Guid.NewGuid(), Guid.NewGuid(), "写真", now,
                [new(Guid.NewGuid(), "a.jpg", new byte[MobileSendQueue.MaxAttachmentBytes])]);
            var thread = new MobileSendQueue.Thread("t", Guid.NewGuid(), 0, "Individual", "現場A", Guid.NewGuid(), [], "", "", "", [Photo(), Photo()]);

            var ids = MobileSendQueue.Enqueue(root, tenant, "op", [], [thread], now);

            // The two photos are split into two requests. The first request uses the given
            // operation id and the second adds a "-2" suffix.
            Assert.Equal(["op", "op-2"], ids);
            // In each queued file, the total base64 length of all attachment data must stay within
            // MaxRequestAttachmentBytes.
            foreach (var id in ids)
                Assert.True(Queued(root, id).SelectMany(t => t!["messages"]!.AsArray()).SelectMany(m => m!["attachments"]!.AsArray())
                    .Sum(a => (long)((string)a!["data"]!).Length) <= MobileSendQueue.MaxRequestAttachmentBytes);
        }
        finally { Directory.Delete(root, true); }
    }
}
