/*
 * Rewrites a provisional user id to the real one in every project's members, its basic-info
 * creator and its published member ids, and returns how many slots changed. Equal ids, or a
 * non-positive id on either side, change nothing and return 0.
 */
namespace ProgressBoard;

/// <summary>
/// 社員を足す時に仮に決めた利用者番号を、ログインで分かった本当の番号へ置き換える。
/// </summary>
public static class ProjectMemberIds
{
    /// <summary>すべてのプロジェクトのメンバーと基本情報の番号を置き換え、置き換えた数を返す。</summary>
    public static int Replace(BoardData data, int from, int to)
    {
        if (from == to || from <= 0 || to <= 0) return 0;
        var count = 0;
        foreach (var project in data?.Projects ?? new())
        {
            foreach (var member in project.Members ?? new())
                if (member.CommonUserId == from) { member.CommonUserId = to; count++; }
            if (project.BasicInfo is { } info)
            {
                if (info.CreatorUserId == from) { info.CreatorUserId = to; count++; }
                for (var i = 0; i < info.PublishedMemberUserIds.Count; i++)
                    if (info.PublishedMemberUserIds[i] == from) { info.PublishedMemberUserIds[i] = to; count++; }
            }
        }
        return count;
    }
}
