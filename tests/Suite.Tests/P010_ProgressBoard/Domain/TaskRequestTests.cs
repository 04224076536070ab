using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class TaskRequestTests
{
    [Fact]
    public void RequestsBetweenTwoPeopleStopAtTheRuleLimit()
    {
        TaskRuleMaster.Current = new TaskRuleMaster { PerPersonLimit = 2 };
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A" };
        var board = new BoardData { Projects = { project } };
        for (var i = 0; i < 2; i++)
            project.Tasks.Add(new TaskData { Id = "t" + i, Subject = "依頼" + i, RequestedBy = "佐藤", Assignee = "田中", Status = "未着手" });

        Assert.False(TaskLimit.CanAdd(board, "佐藤", "田中"));
        Assert.Contains("上限 2 件", TaskLimit.WhyBlocked(board, "佐藤", "田中"));
        Assert.True(TaskLimit.CanAdd(board, "佐藤", "鈴木"));
        project.Tasks[0].Status = "完了";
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

        QuickReply.Apply(task, QuickReplyKind.今日やります, "田中", DateTime.Today, null, "", "", "プロジェクト管理");

        Assert.Empty(QuickReply.Waiting(task, "田中"));
        Assert.Equal(("田中", "今日やります"), (task.Chat.Last().Speaker, task.Chat.Last().ReplyKind));
        Assert.True(QuickReply.NeedsDate(QuickReplyKind.迷っています));
        Assert.False(QuickReply.AceHelps(QuickReplyKind.了解));
    }
}
