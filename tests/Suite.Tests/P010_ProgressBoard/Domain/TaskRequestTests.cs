/*
 * Checks the rules around task requests. The per-person limit counts open tasks between one
 * requester and one assignee. A quick reply answers the waiting chat line. A reply asking for help
 * leaves a single AiHelp request from the assignee to the requester. A damaged request file is
 * read as empty but is never overwritten.
 */
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class TaskRequestTests
{
    [Fact]
    public void RequestsBetweenTwoPeopleStopAtTheRuleLimit()
    {
        // TaskRuleMaster.Current is static, so this limit of 2 applies to everything that reads it
        // afterwards.
        TaskRuleMaster.Current = new TaskRuleMaster { PerPersonLimit = 2 };
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A" };
        var board = new BoardData { Projects = { project } };
        for (var i = 0; i < 2; i++)
            project.Tasks.Add(new TaskData { Id = "t" + i, Subject = "依頼" + i, RequestedBy = "佐藤", Assignee = "田中", Status = "未着手" });

        // Two open tasks from Sato (佐藤) to Tanaka (田中) reach the limit. A different assignee is
        // counted separately.
        Assert.False(TaskLimit.CanAdd(board, "佐藤", "田中"));
        Assert.Contains("上限 2 件", TaskLimit.WhyBlocked(board, "佐藤", "田中"));
        Assert.True(TaskLimit.CanAdd(board, "佐藤", "鈴木"));
        project.Tasks[0].Status = "完了";
        // Marking one task 完了 (done) leaves one open task, under the limit.
        Assert.True(TaskLimit.CanAdd(board, "佐藤", "田中"));
    }

    [Fact]
    public void QuickReplyAnswersTheWaitingLineOnce()
    {
        var task = new TaskData { Id = "t1", Subject = "配筋検査", RequestedBy = "佐藤", Assignee = "田中" };
        var ask = ChatMessage.New("佐藤", "いつ終わりますか");
        ask.NeedsReply = true;
        task.Chat.Add(ask);
        Assert.Single(QuickReply.Waiting(task, "田中"));

        // With no request store given, the reply only answers the chat.
        QuickReply.Apply(task, QuickReplyKind.今日やります, "田中", DateTime.Today, null, "", "", "プロジェクト管理");

        Assert.Empty(QuickReply.Waiting(task, "田中"));
        // The reply is appended as Tanaka's line, with the chosen kind's text as ReplyKind.
        Assert.Equal(("田中", "今日やります"), (task.Chat.Last().Speaker, task.Chat.Last().ReplyKind));
        Assert.True(QuickReply.NeedsDate(QuickReplyKind.迷っています));
        Assert.False(QuickReply.AceHelps(QuickReplyKind.了解));
    }

    [Fact]
    public void AQuickReplyAskingForHelpIsLeftAsARequestToTheAsker()
    {
        var requests = new RequestLogic(Path.Combine(Directory.CreateTempSubdirectory("p010-ask").FullName, "お願い.json"));
        var task = new TaskData { Id = "t2", Subject = "配管の手配", RequestedBy = "佐藤", Assignee = "田中", DueDate = "2026-12-20" };
        var ask = ChatMessage.New("佐藤", "手配できますか");
        ask.NeedsReply = true;
        task.Chat.Add(ask);

        // This kind of reply, given with a store, saves a request from the assignee back to the
        // requester for the task.
        var asked = QuickReply.Apply(task, QuickReplyKind.迷っています, "田中", DateTime.Today, requests, "業者が未定", "2026-12-18", "プロジェクト管理");

        Assert.NotNull(asked);
        var saved = Assert.Single(requests.All());
        Assert.Equal((ProductKinds.AiHelp, "田中", "佐藤", "t2"), (saved.Kind, saved.From, saved.To, saved.TargetId));
        // A plain 了解 (understood) reply returns null and adds no request.
        Assert.Null(QuickReply.Apply(task, QuickReplyKind.了解, "田中", DateTime.Today, requests, "", "", "プロジェクト管理"));
        // A second call for help on the same task goes with the open request instead of being refused.
        Assert.Equal(saved.Id, QuickReply.Apply(task, QuickReplyKind.相談したい, "田中", DateTime.Today, requests, "まだ未定", "", "プロジェクト管理")?.Id);
        Assert.Single(requests.All());
    }

    [Fact]
    public void AHelpRequestNeedsNoWishDate_AndADamagedRequestFileIsNotOverwritten()
    {
        var folder = Directory.CreateTempSubdirectory("p010-ask").FullName;
        var requests = new RequestLogic(Path.Combine(folder, "お願い.json"));
        // A null wish date is accepted and stored as an empty string.
        Assert.Equal("", requests.Create(ProductKinds.AiHelp, "田中", "佐藤", "t3", "", null!, "業者が未定").WishDate);

        var damaged = Path.Combine(folder, "壊れたお願い.json");
        // The JSON is cut off, so the file cannot be read as a list.
        File.WriteAllText(damaged, "[{\"Id\":\"a1\",\"Kind\":\"SOS\"");
        var fromDamaged = new RequestLogic(damaged);
        Assert.Empty(fromDamaged.All());
        // Creating a request would overwrite the unread file, so it throws and the file keeps its
        // exact text.
        Assert.Throws<InvalidOperationException>(() => fromDamaged.Create(ProductKinds.AiHelp, "田中", "佐藤", "t4", "", "", "業者が未定"));
        Assert.Equal("[{\"Id\":\"a1\",\"Kind\":\"SOS\"", File.ReadAllText(damaged));
    }
}
