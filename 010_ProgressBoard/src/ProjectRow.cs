/*
 * Wraps one project for the list view and derives its display strings from the end date, the tasks
 * and the creator. Today is captured once at construction, from now or the clock, so every
 * property of a row uses the same day.
 */
namespace ProgressBoard;

/// <summary>一覧の一行。プロジェクトと、その最終更新・残件・期限の見せ方。</summary>
public sealed class ProjectRow(ProjectData project, LastUpdateResult lastUpdate, DateTime? now = null)
{
    private readonly DateTime today = (now ?? DateTime.Now).Date;

    public ProjectData Project { get; } = project;
    public LastUpdateResult LastUpdate { get; } = lastUpdate;

    /// <summary>終わっていない残件の数。</summary>
    public int OpenTaskCount => (Project.Tasks ?? new()).Count(t => !t.IsDone);

    /// <summary>終わっていないのに終了日を過ぎている。</summary>
    public bool IsOverdue => !ProgressDataService.IsCompleted(Project) && Rank.IsOverdue(Project.EffectiveEndDate, today);

    public string EndDateText => DateTime.TryParse(Project.EffectiveEndDate, out var end) ? end.ToString("yyyy/MM/dd") : "―";

    /// <summary>重要度と（終了日で上がる）優先度の印。</summary>
    public string RankCode => Rank.ProjectCode(Project.Importance, Project.EffectiveEndDate, Project.Priority, today);

    public string PriorityText => Rank.PriorityLabel(Rank.EffectivePriority(Project.EffectiveEndDate, Project.Priority, today));

    /// <summary>
    /// Example: -3 shows "3 日過ぎ", 0 shows "今日まで" and 5 shows "あと 5 日"; an unknown end date gives an
    /// empty string.
    /// </summary>
    public string DaysLeftText => Rank.DaysLeft(Project.EffectiveEndDate, today) switch
    {
        null => "",
        < 0 and var d => $"{-d} 日過ぎ",
        0 => "今日まで",
        var d => $"あと {d} 日"
    };

    public string CreatorText => string.IsNullOrWhiteSpace(Project.Creator) ? "―" : Project.Creator.Trim();
}
