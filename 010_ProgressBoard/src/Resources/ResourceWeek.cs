/*
 * Builds the rows and cells of the weekly vehicle, equipment and outsourcing views from calendar
 * events alone. Rows lists active catalog items in catalog order, then adds keys found only in
 * events and marks them deleted. Cell and OutsourceCell pick the events on a given day for one
 * key. Keys follow ScheduleResource.KeyOf, and each seen set keeps every key to a single row.
 */
namespace ProgressBoard.Resources;

/// <summary>
/// 車両・機材設備の週ビューの見る目だけの組み立て（v4.6.14-3）。
///
/// 壊さない側へ倒す：予約の重なりは止め、見る目は止めない。
/// 重なりの正本は案件の予定の ResourceKeys のままで、複製台帳も持たない。
/// 台帳にない資源（削除後に切れた予約）はキーが残っている限り、文字に戻して見せる。
/// </summary>
public static class ResourceWeek
{
    /// <summary>行（車両・機材設備それぞれの週の器に渡す形）</summary>
    public sealed record Row(string Key, string Name, bool Active);

    /// <summary>
    /// 週の行を作る：有効な台帳の行（台帳の順のまま）→ 台帳に無いが予約にキーだけ残っている行。
    /// </summary>
    public static IReadOnlyList<Row> Rows(ResourceCatalog? catalog, IEnumerable<CalendarEvent> events,
        ResourceKind kind)
    {
        var rows = new List<Row>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (catalog != null)
        {
            foreach (var item in catalog.Active(kind)) // 有効な行だけを週の行にする（台帳の順）
            {
                string key = ScheduleResource.KeyOf(kind, item.ResourceId);
                if (!seen.Add(key)) continue;
                rows.Add(new Row(key, item.DisplayName, Active: true));
            }
        }
        foreach (var c in events)
        {
            foreach (var key in c.ResourceKeys)
            {
                // Matches the kind name plus the colon that KeyOf writes, so only keys of the
                // requested kind become rows.
                if (!key.StartsWith(kind + ":", StringComparison.Ordinal)) continue;
                if (!seen.Add(key)) continue;
                // Searches every catalog item, not only active ones, so an inactive item keeps its
                // display name while still getting the deleted suffix. Otherwise the name saved
                // with the event is used, or a placeholder.
                string? name = catalog?.Items.FirstOrDefault(x => ScheduleResource.KeyOf(x.Kind, x.ResourceId) == key)?.DisplayName
                               ?? c.ResourceNames.GetValueOrDefault(key, "（名前不明）");
                rows.Add(new Row(key, name + "（削除済み）", Active: false));
            }
        }
        return rows;
    }

    /// <summary>セルの予約（その日に掛かる予約・元の順のまま）</summary>
    public static List<CalendarEvent> Cell(IEnumerable<CalendarEvent> events, string key, DateTime day) =>
        events.Where(x => x.ResourceKeys.Contains(key, StringComparer.Ordinal) && CalendarLogic.IsOn(x, day)).ToList();

    // ——外注。車両・機材と別行に束ねるため、台帳を読まない。

    /// <summary>外注の行：予約にキーが残っている法人を名前の順で（削除済みという扱いの言い方はしない）</summary>
    public static IReadOnlyList<Row> OutsourceRows(IEnumerable<CalendarEvent> events)
    {
        var rows = new List<Row>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in events)
        {
            foreach (var key in c.OutsourceKeys)
            {
                if (!seen.Add(key)) continue;
                string name = c.OutsourceNames.GetValueOrDefault(key, "（名前不明）");
                rows.Add(new Row(key, "外注\u3000" + name, true));
            }
        }
        // The sort is ordinal on the full label; since every label shares the same prefix, the
        // order comes from the character codes of the names.
        return rows.OrderBy(r => r.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>外注セルの予約（その日に掛かる予約・元の順のまま）</summary>
    public static List<CalendarEvent> OutsourceCell(IEnumerable<CalendarEvent> events, string key, DateTime day) =>
        events.Where(x => x.OutsourceKeys.Contains(key, StringComparer.Ordinal) && CalendarLogic.IsOn(x, day)).ToList();
}
