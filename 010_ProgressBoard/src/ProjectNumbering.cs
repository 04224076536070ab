using System.Globalization;

namespace ProgressBoard;

/// <summary>プロジェクトを登録した年・月で数える。登録日時が読めないものは、年を選んだ期間には入らない。</summary>
public static partial class ProjectNumbering
{
    public static DateTime? CreatedOn(ProjectData project) =>
        DateTime.TryParse(project.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null;

    /// <summary>年が null なら全期間。月は年を選んだときだけ効く。</summary>
    public static bool IsInPeriod(ProjectData project, int? year, int? month) =>
        year is null || CreatedOn(project) is { } at && at.Year == year && (month is null || at.Month == month);

    public static int Count(IEnumerable<ProjectData> projects, int year, int? month) =>
        projects.Count(project => IsInPeriod(project, year, month));
}
