/*
 * Decides board unread state from per-post entries in ReadMarks. A post counts as read when the
 * stored stamp compares ordinally at or after the post's current stamp. Marking a post read stores
 * its current stamp and saves immediately.
 */
namespace ProgressBoard.Views.Hierarchy;

/// <summary>
/// 掲示板のお知らせの既読の印。<see cref="ReadMarks"/> の中に、お知らせごとの鍵で読んだ時の版（直した時刻、
/// 無ければ書いた時刻）を置く。直されたお知らせは、また未読になる。自分のお知らせは未読に数えない。
/// </summary>
public static class ProjectBoardReadMarks
{
    /// <summary>
    /// Both ids use the hyphenated D format, so every post gets one fixed key.
    /// </summary>
    public static string Key(ProjectData project, ProjectBoardPost post) =>
        "board:" + project.ProjectId.ToString("D") + ":" + post.PostId.ToString("D");

    private static string Stamp(ProjectBoardPost post) =>
        string.IsNullOrEmpty(post.EditedAt) ? post.At ?? "" : post.EditedAt;

    public static bool IsUnread(ProjectData project, ProjectBoardPost post, ReadMarks marks, string me) =>
        !ProjectHierarchyCompatibility.IsMine(post, me)
        && !(marks.LastRead.TryGetValue(Key(project, post), out var seen) && string.CompareOrdinal(seen, Stamp(post)) >= 0);

    public static bool HasUnread(ProjectData project, ProgressStepSettings steps, ReadMarks marks, string me) =>
        ProjectHierarchyCompatibility.BoardOf(project, steps).Any(post => IsUnread(project, post, marks, me));

    public static void MarkPostRead(ProjectData project, ProjectBoardPost post, ReadMarks marks)
    {
        // Every call saves the marks at once.
        marks.LastRead[Key(project, post)] = Stamp(post);
        marks.Save();
    }
}
