/*
 * Posts two notices to a project's board, one by another person and one by the reading user, and
 * checks that user's read marks kept in a temp folder. The other person's post stays unread until
 * MarkPostRead, and a freshly loaded ReadMarks sees that mark. Once the post's EditedAt changes it
 * is unread again, while the user's own post never counts as unread.
 */
using ProgressBoard;
using ProgressBoard.Views.Hierarchy;

namespace Suite.Tests.P010_ProgressBoard.Views;

public class ProjectBoardReadMarksTests
{
    [Fact]
    public void AnOthersNoticeIsUnreadUntilRead_AndUnreadAgainOnceItIsEdited_WhileOnesOwnNeverIs()
    {
        var folder = Directory.CreateTempSubdirectory("p010-board").FullName;
        var steps = new ProgressStepSettings();
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "新社屋" };
        Assert.True(ProjectHierarchyCompatibility.TryAppendBoardPost(project, steps, new ProjectBoardPost { PostId = Guid.NewGuid(), Text = "朝礼は8時", By = "佐藤", At = "2026-12-01 08:00" }, out var error), error);
        Assert.True(ProjectHierarchyCompatibility.TryAppendBoardPost(project, steps, new ProjectBoardPost { PostId = Guid.NewGuid(), Text = "資材到着", By = "山田", At = "2026-12-01 09:00" }, out error), error);
        var board = ProjectHierarchyCompatibility.BoardOf(project, steps);
        var (others, mine) = (board.Single(x => x.By == "佐藤"), board.Single(x => x.By == "山田"));
        var marks = ReadMarks.Load(folder, "山田");

        Assert.True(ProjectBoardReadMarks.HasUnread(project, steps, marks, "山田"));
        Assert.False(ProjectBoardReadMarks.IsUnread(project, mine, marks, "山田"));

        // The mark is persisted, so a new ReadMarks.Load from the same folder already shows no
        // unread post.
        ProjectBoardReadMarks.MarkPostRead(project, others, marks);
        Assert.False(ProjectBoardReadMarks.HasUnread(project, steps, ReadMarks.Load(folder, "山田"), "山田"));

        // Changing EditedAt after the mark makes IsUnread true again on a freshly loaded mark set.
        others.EditedAt = "2026-12-01 10:00";
        Assert.True(ProjectBoardReadMarks.IsUnread(project, others, ReadMarks.Load(folder, "山田"), "山田"));
    }
}
