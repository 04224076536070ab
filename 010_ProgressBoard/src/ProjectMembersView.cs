/*
 * Lists member names trimmed, with blanks removed and exact (case-sensitive) duplicates kept once.
 */
namespace ProgressBoard;

/// <summary>プロジェクトの参加メンバーの呼び名。空の名前は除き、同じ名前は1回だけ並べる。</summary>
public static class ProjectMembersView
{
    public static List<string> Names(ProjectData project) =>
        project.Members.Select(member => member.DisplayName.Trim()).Where(name => name.Length > 0)
            .Distinct(StringComparer.Ordinal).ToList();
}
