/*
 * Posts a chat message with a photo attachment to a project, saves the board and reloads it. The
 * test then checks that the attachment survived the round trip. It also checks the read marks:
 * they are kept per person under the root folder and decide what is pushed to or unread by each
 * person.
 */
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class ProjectChatTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010-chat-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void MessageWithAttachmentIsKeptAndItsReadMarksCounted()
    {
        var steps = ProgressStepSettings.Default();
        var path = Path.Combine(root, "data.json");
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "現場A" };
        var photo = new ProjectChatAttachment { AttachmentId = Guid.NewGuid(), Kind = "photo", Name = "配筋.jpg", ContentType = "image/jpeg", Bytes = 2048 };
        // Sato (佐藤) posts to Tanaka (田中) with a 2048-byte photo; the error text doubles as the
        // assertion message.
        Assert.True(ProjectHierarchyCompatibility.TryPostChat(project, steps, null!, "写真です", "佐藤", new[] { "田中" }, true,
            Guid.NewGuid(), new[] { photo }, out var error), error);
        new ProgressDataService().Save(path, new BoardData { Projects = { project } }, null, false);

        var loaded = new ProgressDataService().Load(path).Projects.Single();
        var chat = ProjectHierarchyCompatibility.ChatOf(loaded, steps, null!);
        Assert.Equal("配筋.jpg", Assert.Single(Assert.Single(chat).Attachments).Name);

        var key = ProjectChatReadMarks.Key(loaded, null);
        var marks = ReadMarks.Load(root, "田中");
        // Before any marks are saved, the message is pushed to Tanaka, the recipient.
        Assert.Single(ProjectChatReadMarks.PushedToMe(chat, ProjectChatReadMarks.SeenOf(marks, key), "田中"));
        // The sender has no unread messages from their own post.
        Assert.Empty(ProjectChatReadMarks.Unread(chat, null, "佐藤"));

        // MarkRead writes Tanaka's marks to disk, so a fresh Load sees the message as read.
        ProjectChatReadMarks.MarkRead(loaded, steps, null, marks);
        var again = ReadMarks.Load(root, "田中");
        Assert.Empty(ProjectChatReadMarks.Unread(chat, ProjectChatReadMarks.SeenOf(again, key), "田中"));
    }
}
