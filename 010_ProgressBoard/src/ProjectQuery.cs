/*
 * Searches and sorts the project list, and declares the record that holds list filter conditions.
 * Search folds case and full-width forms in both the query and the fields, splits the query on
 * whitespace, and keeps only projects that contain every token in their name, creator or status.
 * Sort puts projects with an empty field last in either direction, then orders by a field-specific
 * key, and then by original position.
 */
using System.Globalization;
using System.Text;

namespace ProgressBoard;

/// <summary>
/// 目的別一覧のフィルター条件。null/Noneのときは条件なし。
/// </summary>
public sealed record ProjectListFilter(
    string? Customer = null,
    string? Importance = null,
    string? Attribute = null,
    ProjectDueWindow DueWindow = ProjectDueWindow.Any,
    string? Completion = null)
{
    /// <summary>
    /// A single shared instance in which every condition is left at its default.
    /// </summary>
    public static ProjectListFilter None { get; } = new();
}

public static class ProjectQuery
{
    public static IReadOnlyList<ProjectData> Sort(IEnumerable<ProjectData> projects, ProjectSortField field, bool descending = false)
    {
        ArgumentNullException.ThrowIfNull(projects);
        // Direction is chosen without a second code path. Ascending sorts on the key in ThenBy
        // while ThenByDescending sees only nulls, which tie; descending does the reverse. Because
        // false sorts before true, empty fields come last, and the index tiebreak keeps input
        // order for equal keys.
        return projects
            .Select((project, index) => (project, index))
            .OrderBy(x => IsEmpty(x.project, field))
            .ThenBy(x => descending ? null : Key(x.project, field), ProjectKeyComparer.Instance)
            .ThenByDescending(x => descending ? Key(x.project, field) : null, ProjectKeyComparer.Instance)
            .ThenBy(x => x.index)
            .Select(x => x.project)
            .ToList();
    }

    // フィールドの空（EndDate未設定・Importance未設定・Creator空）は向きに関わらず常に末尾へ
    private static bool IsEmpty(ProjectData p, ProjectSortField field) => field switch
    {
        ProjectSortField.Importance => !Rank.IsValidImportance(p.Importance),
        ProjectSortField.EndDate => string.IsNullOrWhiteSpace(p.EndDate),
        ProjectSortField.Creator => string.IsNullOrWhiteSpace(p.Creator),
        _ => false,
    };

    /// <summary>
    /// Each key is an int, a DateTime or a string, so that ProjectKeyComparer compares like with
    /// like. An EndDate that cannot be parsed becomes DateTime.MaxValue and sorts after all valid
    /// dates. Fields not listed throw when sorted on.
    /// </summary>
    private static object Key(ProjectData p, ProjectSortField field) => field switch
    {
        ProjectSortField.Priority => p.Priority,
        // 重要度は重みの降順（100から引いた値の昇順）。
        ProjectSortField.Importance => 100 - Rank.SortWeight(p.Importance, EffectivePriority(p)),
        ProjectSortField.EndDate => DateTime.TryParseExact(p.EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : DateTime.MaxValue,
        ProjectSortField.OpenTaskCount => HierarchyTaskView.OpenTaskCount(p),
        ProjectSortField.Creator => Normalize(p.Creator),
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };

    /// <summary>
    /// 一覧検索は案件名・依頼者・状態の3項目を対象とする。
    /// 分類・優先度などは表示されるだけで組み込みの検索対象ではない。
    /// 空白区切りのAND条件、順序は安定、大文字小文字と全半角を正規化して比較する。
    /// </summary>
    public static IReadOnlyList<ProjectData> Search(IEnumerable<ProjectData> projects, string? searchText)
    {
        ArgumentNullException.ThrowIfNull(projects);
        // A null or blank query normalizes to an empty string and returns every project in input
        // order.
        var query = Normalize(searchText?.Trim());
        if (query.Length == 0)
        {
            return projects.ToList();
        }

        // Splitting on null splits on any whitespace character. A project must contain every token
        // to be kept.
        return projects.Where(p => query.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).All(token => MatchesToken(p, token))).ToList();
    }

    /// <summary>
    /// Tokens are substrings, matched ordinally after both sides pass through Normalize, so case
    /// and width differences do not affect a match.
    /// </summary>
    private static bool MatchesToken(ProjectData project, string token) =>
        Normalize(project.Name).Contains(token, StringComparison.Ordinal) ||
        Normalize(project.Creator).Contains(token, StringComparison.Ordinal) ||
        Normalize(project.Status).Contains(token, StringComparison.Ordinal);

    private static string Normalize(string? value) => (value ?? "").Normalize(NormalizationForm.FormKC).ToUpperInvariant();

    /// <summary>
    /// This depends on DateTime.Now, so the Importance order can change from one day to the next.
    /// </summary>
    private static int EffectivePriority(ProjectData p) => Rank.EffectivePriority(p.EndDate, p.Priority, DateTime.Now);

    private sealed class ProjectKeyComparer : IComparer<object?>
    {
        public static ProjectKeyComparer Instance { get; } = new();

        /// <summary>
        /// Null keys appear only from the direction trick in Sort and rank before any value. Pairs
        /// of mismatched types fall through to the default comparer.
        /// </summary>
        public int Compare(object? x, object? y) => (x, y) switch
        {
            (int a, int b) => a.CompareTo(b),
            (DateTime a, DateTime b) => a.CompareTo(b),
            (string a, string b) => StringComparer.Ordinal.Compare(a, b),
            (null, null) => 0,
            (null, _) => -1,
            (_, null) => 1,
            _ => Comparer<object?>.Default.Compare(x, y),
        };
    }
}
