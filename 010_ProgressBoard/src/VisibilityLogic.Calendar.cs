/*
 * Hides the title, place and note of calendar events from viewers who are not members of the
 * event's project. Admin sign-ins get the events unchanged. MaskAll works out who is viewing,
 * looks projects up by id, and swaps each non-member event for a masked copy.
 */
namespace ProgressBoard;

public static partial class VisibilityLogic
{
    public const string MaskedTitle = "予定あり（内容は非公開）";

    /// <summary>
    /// 見る人がメンバーでないプロジェクトの予定は、題名・場所・メモを伏せた写しにする。
    /// サインインした人が管理者（Permission.SignedInIsAdmin）なら、またプロジェクトに付かない予定はそのまま。
    /// 「みんな」はログイン中の人の目で見る。
    /// </summary>
    public static List<CalendarEvent> MaskAll(IEnumerable<CalendarEvent> events, BoardData data, string viewer)
    {
        // "みんな" means the signed-in user. An unknown user becomes an empty name, which IsMember
        // never matches, so every project event is masked.
        var person = string.Equals(viewer, "みんな", StringComparison.Ordinal) ? SignedInUser ?? "" : viewer ?? "";
        if (Permission.SignedInIsAdmin) return events.ToList();
        // Two projects with the same ProjectId make ToDictionary throw.
        var projects = (data?.Projects ?? new()).ToDictionary(p => p.ProjectId);
        // Events with no project, or whose project is missing from data, pass through unmasked.
        return events.Select(ev => ev.ProjectId == Guid.Empty || !projects.TryGetValue(ev.ProjectId, out var project)
                || IsMember(project, person) ? ev : Masked(ev)).ToList();
    }

    /// <summary>
    /// Creator must match exactly. Member names are trimmed first but still compared
    /// case-sensitively.
    /// </summary>
    private static bool IsMember(ProjectData project, string person) =>
        person.Length > 0 && (project.Creator == person
            || project.Members.Any(m => string.Equals(m.DisplayName?.Trim(), person, StringComparison.Ordinal)));

    private static CalendarEvent Masked(CalendarEvent ev)
    {
        // The JSON round trip yields a separate object, so masking leaves the caller's event as it
        // was.
        var copy = System.Text.Json.JsonSerializer.Deserialize<CalendarEvent>(System.Text.Json.JsonSerializer.Serialize(ev))!;
        copy.Title = MaskedTitle;
        copy.Place = "";
        copy.Note = "";
        return copy;
    }
}
