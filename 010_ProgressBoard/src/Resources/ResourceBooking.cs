/*
 * Guards the saving of a project schedule that books vehicles or equipment. ResourceActorReload
 * re-reads the shared login database just before a save to decide who may write. ScheduleResource
 * is the booked item kept in the schedule JSON, identified by a Kind-plus-id Key.
 * ResourceBooking.Check first removes duplicate resources. It then gathers every existing schedule
 * through TryCollectSchedules, rejects resources the catalog no longer offers, and lists Conflicts
 * with Overlaps and its two-hour Gap. Any read failure stops the save instead of letting it pass
 * unchecked.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard.Resources;

/// <summary>NWS共通ログインの台帳を「今この瞬間」読み直して、書く人を決める。</summary>
public static class ResourceActorReload
{
    /// <summary>台帳を読めないときに出す文</summary>
    public const string UnreadableText =
        "共通ログインの台帳を読めないため、保存しません（入力は残しています）。しばらくして、もう一度お試しください。";

    /// <summary>
    /// 保存の直前に呼び、返した 1 人だけを書く人にする（v4.6.52-1）。
    /// null＝台帳に居ない人か、台帳そのものを読めない（ファイルが無い・壊れている）——読めないなら確かめられない。
    /// </summary>
    public static ResourceActor? Reload(ResourceActor actor)
    {
        // Goes through the replaceable Reader, so tests can swap the lookup without touching the
        // real database folder.
        return Reader(AltaRo.NwsPaths.AuthFolder, actor.UserId);
    }

    /// <summary>差し替え口（テスト用）。(台帳のあるフォルダ, user_id) → 読み直した ResourceActor。</summary>
    public static System.Func<string, int, ResourceActor?> Reader { get; set; } = (authFolder, userId) =>
    {
        try
        {
            // A non-positive id or a missing database file gives null without opening anything.
            // Any exception below, including one from a corrupt file, is caught and also gives
            // null, so a caller cannot tell an unregistered user from an unreadable database.
            if (userId <= 0 || !System.IO.File.Exists(System.IO.Path.Combine(authFolder, "landeria.db"))) return null;
            var stored = new LandeRia.Storage.UserRepository(new LandeRia.Storage.AuthDatabase(authFolder, "landeria.db")).FindById(userId);
            // The second argument is true only for an enabled administrator. A disabled user still comes
            // back, with both flags false.
            return stored == null ? null
                : new ResourceActor(stored.Id, stored.IsEnabled && stored.Role == LandeRia.UserRole.Admin, stored.IsEnabled);
        }
        catch (System.Exception)
        {
            return null; // 台帳が読めない
        }
    };
}

/// <summary>
/// 案件の予定が使う車両か機材（v4.6.14-1）。
///
/// 種類・台帳の ResourceId・名前を予定の JSON に残す。
/// </summary>
public sealed class ScheduleResource
{
    /// <summary>
    /// Written to the schedule JSON as the enum name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ResourceKind Kind { get; set; }

    public Guid ResourceId { get; set; }
    public string Name { get; set; } = "";

    /// <summary>
    /// Computed on each read and left out of the JSON, so it always matches the current Kind and
    /// ResourceId.
    /// </summary>
    [JsonIgnore]
    public string Key => KeyOf(Kind, ResourceId);

    /// <summary>
    /// Format N writes the Guid as 32 hex digits without hyphens, after the kind name and a colon.
    /// ResourceWeek picks rows by that kind-name-plus-colon prefix, so both must keep the same
    /// format.
    /// </summary>
    public static string KeyOf(ResourceKind kind, Guid id) => $"{kind}:{id:N}";
}

/// <summary>
/// 車両・機材設備の予約の重なりを、保存前に確かめる。
/// </summary>
public static class ResourceBooking
{
    /// <summary>画面の行で使う印（車両）</summary>
    public const string VehicleMark = "🚗";
    /// <summary>画面の行で使う印（機材設備）</summary>
    public const string EquipmentMark = "機";

    /// <summary>並んだときの間隔（重なり判定も次に使える日時も同じ間隔で）</summary>
    public static readonly TimeSpan Gap = TimeSpan.FromHours(2);
    public const string UnreadableText =
        "読めないので、予約の重なりを確かめられません。少したってからもう一度お試しください。";

    /// <summary>予定の行に出す印（車両は🚗・機材設備は機）</summary>
    public static string Marks(IEnumerable<ScheduleResource>? resources)
    {
        if (resources == null) return "";
        // Each kind adds its mark at most once, however many resources of that kind there are; an
        // empty list gives an empty string.
        bool car = resources.Any(r => r.Kind == ResourceKind.Vehicle);
        bool eq = resources.Any(r => r.Kind == ResourceKind.Equipment);
        return (car ? VehicleMark : "") + (eq ? "機" : "");
    }


    /// <summary>予定の実質の終わり（終わり日、無ければ開始日の翌日の 0:00）</summary>
    public static DateTime ImpliedEnd(DateTime start, DateTime? endDate)
    {
        // Example: a start of 5/3 10:30 with no end date gives 5/4 0:00, and an end date of 5/5
        // 15:00 gives 5/6 0:00, so the whole last day counts.
        DateTime e = (endDate ?? start).Date; // 開始日が 10:30 でも終わり日は日付だけ
        return e.AddDays(1);
    }

    /// <summary>次に使える日時（判定の span と同じ Gap を空ける）</summary>
    public static DateTime NextAvailable(DateTime end) => end + Gap;

    /// <summary>2 時間未満の間隔も重なりとみなす（半開区間 [s1,e1)/[s2,e2)）</summary>
    public static bool Overlaps(DateTime aStart, DateTime aEnd, DateTime bStart, DateTime bEnd) =>
        aStart < bEnd + Gap && bStart < aEnd + Gap;

    /// <summary>
    /// 全案件の JSON から案件の予定を集める（board／予定一覧と同じ）。
    /// 壊れている案件があるなら「集め終わった」とは言えないので、その時点で止める——
    /// 黙って飛ばすと、もともと重なりがあったのを見落とす。
    /// </summary>
    public static bool TryCollectSchedules(IEnumerable<ProjectData> projects, ProgressStepSettings steps,
        out List<(ProjectData Project, ProjectScheduleEntry Entry)> all)
    {
        all = new List<(ProjectData, ProjectScheduleEntry)>();
        foreach (var project in projects)
        {
            if (project == null || project.ProjectId == Guid.Empty) continue;
            IReadOnlyList<ProjectScheduleEntry> entries;
            try
            {
                // When the hierarchy key is present, its stored state is used directly; otherwise
                // the compatibility reader derives the schedules from the project and the step
                // settings.
                if (project.AdditionalData?.TryGetValue("NWS階層_v1", out System.Text.Json.JsonElement hierarchy) == true)
                {
                    var state = System.Text.Json.JsonSerializer.Deserialize<ProjectHierarchyState>(hierarchy);
                    if (state == null) return false;
                    entries = state.Schedules ?? new List<ProjectScheduleEntry>();
                }
                else
                {
                    entries = ProjectHierarchyCompatibility.Read(project, steps).Schedules
                        ?? new List<ProjectScheduleEntry>();
                }
            }
            catch (Exception)
            {
                // Returning false leaves all holding whatever was gathered from earlier projects,
                // so a caller must not use it.
                return false;
            }
            foreach (var e in entries) all.Add((project, e));
        }
        return true;
    }

    /// <summary>保存前の検査。重なれば error に文（呼んだ側が出す）。</summary>
    public static bool Check(IEnumerable<ProjectData> projects, ProgressStepSettings steps, ProjectScheduleSaveCommand command,
        ResourceCatalog? catalog, out string error) =>
        Check(projects, steps, command.Resources, command.Start.DateTime, command.End.DateTime, Guid.Empty, catalog, out error);

    /// <summary>保存前の検査。selfId＝除外する予定。重なれば error に文（呼んだ側が出す）。</summary>
    public static bool Check(IEnumerable<ProjectData> projects, ProgressStepSettings steps,
                             IReadOnlyList<ScheduleResource>? resources,
                             DateTime start, DateTime end, Guid selfId, ResourceCatalog? catalog, out string error)
    {
        error = "";
        // With nothing booked there is nothing to check, so the save goes ahead even if the
        // catalog or the schedules could not be read.
        if (resources == null || resources.Count <= 0) return true;
        // Duplicates by Key keep their first occurrence, so a resource chosen twice is checked and
        // reported once.
        var sorted = resources
            .GroupBy(r => r.Key)
            .Select(g => g.First())
            .ToList();
        // 車両・機材の一覧か予定を読めないなら、確かめようがないので止める
        if (catalog == null || !TryCollectSchedules(projects, steps, out var all))
        {
            error = UnreadableText;
            return false;
        }
        // 削除済みの資源は選び直してもらう
        var gone = sorted.Where(r => !catalog.IsSelectable(r.ResourceId)).ToList();
        // Unselectable resources are all reported before any overlap check, so the user fixes the
        // selection first.
        if (gone.Count > 0)
        {
            error = "削除された車両・機材設備は選べません：" + string.Join("、", gone.Select(r => Label(r, catalog))) + "。選び直してください（入力は残しています）。";
            return false;
        }
        var conflicts = Conflicts(all, sorted, start, end, selfId); // 削除済みを除いた一覧で見る
        if (conflicts.Count == 0) return true;
        var lines = conflicts.GroupBy(c => c.Resource.Key).Select(g =>
        {
            // The message names the earliest-starting clash for each resource, while NextAvailable
            // uses the latest end among all its clashes. Example: clashes ending 5/4 0:00 and 5/6
            // 0:00 give 5/6 02:00.
            var first = g.OrderBy(c => c.Other.Start).First();
            DateTime lastEnd = g.Max(c => c.Other.End); // 何件重なっていても全部避けた後を案内する
            return $"{Label(first.Resource, catalog)}：{first.Other.Start:M/d HH:mm}〜{first.Other.End:M/d HH:mm}（{first.ProjectName}）が先に予約されています。次に使えるのは {NextAvailable(lastEnd):M/d HH:mm} から";
        });
        error = "車両・機材設備の予約が重なるため、この予定は保存していません。\n" + string.Join("\n", lines) +
                "\n日時か車両・機材設備を変えてください（入力は残しています）。";
        return false;
    }

    /// <summary>文に出す名前（台帳の表示名、無ければ予定に残した名前）</summary>
    private static string Label(ScheduleResource r, ResourceCatalog? catalog)
    {
        // The catalog's current display name wins; the name saved in the schedule is used when the
        // catalog is null, lacks the id, or holds an empty name.
        string? displayName = catalog?.Find(r.ResourceId)?.DisplayName;
        string name = !string.IsNullOrEmpty(displayName) ? displayName : r.Name;
        return (r.Kind == ResourceKind.Vehicle ? "車両" : "機材設備") + " " + name;
    }


    /// <summary>案件の予定を走査して、重なっている車両・機材を一覧化する。selfId＝除外する予定</summary>
    public static IReadOnlyList<Conflict> Conflicts(IEnumerable<(ProjectData Project, ProjectScheduleEntry Entry)> existing,
        IEnumerable<ScheduleResource> resources, DateTime start, DateTime end, Guid selfId)
    {
        var found = new List<Conflict>();
        // 新しい予定の車両・機材は種類＋ResourceId で一意にする
        var res = resources
            .GroupBy(r => r.Key)
            .Select(g => g.First())
            .ToList();
        foreach (var (project, entry) in existing)
        {
            // Cancelled entries never block, and the entry being edited is skipped by its
            // ScheduleId; the command overload passes Guid.Empty.
            if (entry.ScheduleId == selfId || entry.Cancelled) continue;
            if (entry.Resources == null || entry.Resources.Count <= 0) continue;
            foreach (var r in res)
            {
                // Overlaps widens each end by Gap, so bookings less than two hours apart also
                // clash. Example: for an existing booking of 10:00–12:00, a new one from 13:00
                // clashes because 13:00 < 14:00, while one from 14:00 does not. One Conflict is
                // added per matching resource per entry.
                if (entry.Resources.Any(x => x.Kind == r.Kind && x.ResourceId == r.ResourceId)
                    && Overlaps(start, end, entry.Start, entry.End))
                {
                    found.Add(new Conflict(r, entry, project.Name));
                }
            }
        }
        return found;
    }

    public sealed record Conflict(ScheduleResource Resource, ProjectScheduleEntry Other, string ProjectName);
}
