/*
 * Builds calendar events for the board, lays them out on month and week grids, and keeps them in a
 * JSON file. MakeAutomatic derives dated events from each project's dues, tasks, handle dates and
 * work plans. Merge combines those with the events already stored, keeping manual entries and
 * reusing the ids of earlier automatic ones. Sync is the main entry point: it reads the file,
 * merges, and saves through Save only when the file was fully readable and its content actually
 * changed. Every write and every comparison uses the shared JsonOptions, so the saved text stays
 * byte-comparable.
 */
namespace ProgressBoard;

/// <summary>操作そのものを守るだけのロジック。画面からも、いずれ別言語からも。</summary>
public static class CalendarLogic
{
    /// <summary>担当者が定まらない項目。</summary>
    public const string UndecidedPerson = "未定";

    /// <summary>個人の手入れは本体へ保存できた時だけ一覧へ加えます。</summary>
    public static bool TryAddManualEvent(List<CalendarEvent> events, CalendarEvent item,
        Action<IReadOnlyList<CalendarEvent>> persist, out Exception? error)
    {
        // The item is added before persist runs so the saved list includes it; if persist throws,
        // it is removed again so the in-memory list matches what was stored.
        error = null;
        events.Add(item);
        try { persist(events); return true; }
        catch (Exception ex) { events.Remove(item); error = ex; return false; }
    }

    /// <summary>月の表に並べる日。日曜始まり 6 週間ぶんの決まった並びです。</summary>
    public static IReadOnlyList<DateTime> MonthCells(int year, int month)
    {
        var first = new DateTime(year, month, 1);
        // DayOfWeek counts from Sunday as 0, so if the 1st is a Wednesday (3) the grid starts 3
        // days earlier, on a Sunday.
        var start = first.AddDays(-(int)first.DayOfWeek);
        // 42 cells are six full weeks, which is enough for any month however its first day falls,
        // so every month grid has the same shape.
        return Enumerable.Range(0, 42).Select(i => start.AddDays(i)).ToList();
    }

    /// <summary>
    /// The week starts at today's date, not at a Sunday; an offset of 1 gives the days 7 to 13
    /// after today, with the time of day dropped.
    /// </summary>
    public static IReadOnlyList<DateTime> WeekDays(DateTime today, int weekOffset = 0)
        => Enumerable.Range(0, 7).Select(i => today.Date.AddDays(weekOffset * 7 + i)).ToList();

    public static bool IsWeekend(DateTime day)
        => day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;

    public static bool IsToday(DateTime day, DateTime today) => day.Date == today.Date;

    /// <summary>その日の予定表へ渡す日。時刻は付けません。</summary>
    public static DateTime SelectedDate(DateTime day) => day.Date;

    /// <summary>週の予定表の段。見るのが一人なら自分一人、みんななら人と未定です。</summary>
    public static IReadOnlyList<string> WeekPeople(IEnumerable<string> members,
        IEnumerable<CalendarEvent> source, string viewer)
    {
        // Any viewer other than "みんな" gets a single row for themselves, even if no event belongs
        // to them.
        if (!string.Equals(viewer, "みんな", StringComparison.Ordinal))
            return new[] { viewer };
        // Blank names are dropped, the rest are trimmed and deduplicated with ordinal comparison,
        // then sorted by the current culture.
        var people = members.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.CurrentCulture).ToList();
        // The undecided row is added last, and only when some event in source has no owner; source
        // is not limited to the week being shown.
        if (source.Any(x => EventOwners(x).Count == 0)) people.Add(UndecidedPerson);
        return people;
    }

    /// <summary>一つの段と一つの日に入る予定。</summary>
    public static List<CalendarEvent> WeekCell(IEnumerable<CalendarEvent> source, string person, DateTime day)
        => source.Where(x => IsOn(x, day) && (person == UndecidedPerson
            ? EventOwners(x).Count == 0 : EventOwners(x).Contains(person, StringComparer.Ordinal))).ToList();

    /// <summary>
    /// Events are picked for the row and day first, and only that cell's list is passed to
    /// VisibilityLogic.MaskAll.
    /// </summary>
    public static List<CalendarEvent> VisibleWeekCell(IEnumerable<CalendarEvent> source, string person,
        DateTime day, BoardData data, string viewer)
        => VisibilityLogic.MaskAll(WeekCell(source, person, day), data, viewer);

    /// <summary>週の予定表の一ます。入りきらない分は「ほか n 件」と数えます。</summary>
    public static string WeekCellText(IEnumerable<CalendarEvent> source, int maximum = 2)
    {
        // With five events and the default maximum of 2, two lines are shown and "ほか3件" is
        // appended.
        var (shown, hidden) = FitCell(source, maximum);
        var lines = shown.Select(x => x.Kind + "　" + x.Title).ToList();
        if (hidden > 0) lines.Add($"ほか{hidden}件");
        return string.Join("\n", lines);
    }

    public static List<CalendarEvent> MakeAutomatic(BoardData data, ProgressStepSettings steps)
    {
        var list = new List<CalendarEvent>();
        // A missing project list yields no automatic events. The same null-to-empty pattern is
        // used for step dues, tasks, work plans and dates below.
        foreach (var project in data.Projects ?? new List<ProjectData>())
        {
            // Events from ProjectScheduleProjection are added as they come and do not pass through
            // Add's date check.
            list.AddRange(ProjectScheduleProjection.Calendar(project, steps));
            Add(list, project.EffectiveEndDate, "完了期日（" + project.Name + "）", "project:" + project.Name, "", "", "完了期日", project.ProjectId, project.Name);
            foreach (var due in project.StepDues ?? new Dictionary<string, string>())
                Add(list, due.Value, steps.NameOf(due.Key) + " 期限（" + project.Name + "）", "step:" + project.Name + ":" + due.Key,
                    project.OwnerOf(due.Key), steps.Find(due.Key)?.Color ?? "", "項目の期限", project.ProjectId, project.Name,
                    note: project.NoteOf(due.Key));
            foreach (var task in project.Tasks ?? new List<TaskData>())
            {
                // Completed tasks contribute no due, handle-date or work-plan events.
                if (task.IsDone) continue;
                Add(list, task.DueDate, task.Subject + " 期限（" + project.Name + "）", "task:" + task.Id, task.Assignee, "", "タスクの期限", project.ProjectId, project.Name, note: task.Detail);
                var handleDates = task.HandleDatesOrLegacy();
                foreach (var handleDate in handleDates)
                {
                    // An event is late only when both the handle date and the task's due date
                    // parse and the handle date falls after the due date.
                    var isLate = CalendarLogic.TryDate(handleDate, out var planned)
                        && CalendarLogic.TryDate(task.DueDate, out var due) && planned.Date > due.Date;
                    // With a single handle date the source id has no date in it; with several, the
                    // date is appended so that each one gets its own Merge key and its own stable
                    // id.
                    var sourceId = handleDates.Count == 1 ? "handle:" + task.Id : "handle:" + task.Id + ":" + handleDate;
                    Add(list, handleDate, task.Subject + " 対応日（" + project.Name + "）", sourceId, task.Assignee, "", "対応日", project.ProjectId, project.Name, isLate, task.Detail);
                }
                // Every date in a work plan shares the source id of its task and member; Add
                // appends the date when it builds the Id.
                foreach (var plan in task.WorkPlans ?? new List<WorkPlan>())
                    foreach (var date in plan.Dates ?? new List<string>())
                        Add(list, date, "作業予定　" + task.Subject, "work:" + task.Id + ":" + plan.Member,
                            plan.Member, "", "作業予定", project.ProjectId, project.Name, WorkPlanLogic.IsLate(date, project.DueOf(task.StepId)), plan.Note);
            }
        }
        return list;
    }
    /// <summary>
    /// The kind string decides the Id rule, so callers must pass "作業予定" exactly for work-plan
    /// events.
    /// </summary>
    private static void Add(List<CalendarEvent> events, string value, string title, string sourceId,
        string owner, string color, string kind, Guid projectId, string projectName, bool isLate = false, string note = "")
    {
        // Values that are not exact yyyy-MM-dd dates, and blank source ids, are skipped without
        // any error.
        if (!TryDate(value, out var date) || string.IsNullOrWhiteSpace(sourceId)) return;
        events.Add(new CalendarEvent
        {
            Id = StableId(kind == "作業予定" ? $"{sourceId}:{date:yyyy-MM-dd}" : sourceId),
            Title = title,
            ProjectId = projectId,
            ProjectName = projectName,
            Date = date.ToString("yyyy-MM-dd"),
            IsAllDay = true,
            Owner = owner,
            Owners = string.IsNullOrWhiteSpace(owner) ? new() : new() { owner.Trim() },
            Kind = kind,
            IsLate = isLate,
            SourceKind = "自動",
            SourceId = sourceId,
            Color = color,
            Note = note
        });
    }

    /// <summary>月予定の担当者候補は、通常の担当、段担当、作業予定担当を同じ規則で返します。</summary>
    public static IReadOnlyList<string> MembersOf(ProjectData project)
        => project.Members.Select(x => x.DisplayName)
            .Concat(project.StepOwners.Values).Concat(project.Tasks.Select(x => x.Assignee))
            .Concat(project.Tasks.SelectMany(x => (x.WorkPlans ?? new List<WorkPlan>()).Select(p => p.Member)))
            .Concat(HierarchyTaskView.Members(project)).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// A non-empty Owners list takes precedence over Owner, even when all of its entries are blank
    /// and the result ends up empty. Names are not trimmed here.
    /// </summary>
    public static IReadOnlyList<string> EventOwners(CalendarEvent ev)
        => ev.Owners.Count > 0 ? ev.Owners.Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
            : string.IsNullOrWhiteSpace(ev.Owner) ? new List<string>() : new List<string> { ev.Owner };

    /// <summary>一人ビューでは、その人が担当の予定だけを扱います。みんなと管理者は全件です。</summary>
    public static bool IsFor(CalendarEvent ev, string person)
        => string.Equals(person, "みんな", StringComparison.Ordinal)
           || RequestLogic.IsAdmin(person)
           || EventOwners(ev).Contains(person, StringComparer.Ordinal);

    /// <summary>
    /// Owner-less events pass only for "みんな" or an admin viewer, because IsFor finds no name to
    /// match otherwise.
    /// </summary>
    public static List<CalendarEvent> FilterFor(IEnumerable<CalendarEvent> source, string person)
        => source.Where(x => IsFor(x, person)).ToList();

    /// <summary>期間の予定は開始日から終了日まで日のセルへ置きます。</summary>
    public static bool IsOn(CalendarEvent ev, DateTime day)
        => TryDate(ev.Date, out var start) && day.Date >= start.Date
           && day.Date <= (TryDate(ev.EndDate, out var end) ? end.Date : start.Date);

    /// <summary>
    /// Owner-less events are never counted, even for the "みんな" viewer.
    /// </summary>
    public static int CountFor(IEnumerable<CalendarEvent> source, string person, DateTime day)
        => source.Count(x => EventOwners(x).Count > 0 && IsFor(x, person) && IsOn(x, day));

    public static (IReadOnlyList<CalendarEvent> Shown, int Hidden) FitCell(IEnumerable<CalendarEvent> source, int maximum = 2)
    {
        var list = source.ToList();
        // A maximum of 0 hides every event. Hidden is the number of events beyond the maximum,
        // never below zero.
        return (list.Take(maximum).ToList(), Math.Max(0, list.Count - maximum));
    }

    /// <summary>月表示の一ますに入る行数は、そのとき実際のます寸法から算出する。
    /// 省略件数の行は出る時だけ差し引く。不明な値は、1件止まりへ倒す。</summary>
    public static (IReadOnlyList<CalendarEvent> Shown, int Hidden) FitCellByHeight(
        IEnumerable<CalendarEvent> source, double cellHeight, double headerHeight,
        double eventHeight, double moreHeight)
    {
        var list = source.ToList();
        // A cell or event height of zero or less means the size is not known yet, so only one
        // event is shown.
        if (cellHeight <= 0 || eventHeight <= 0) return FitCell(list, 1);
        // For example, with a cell height of 100, a header of 20 and events of 18 each, floor(80 /
        // 18) gives 4 rows.
        var exact = Math.Max(0, (int)Math.Floor((cellHeight - headerHeight) / eventHeight));
        if (list.Count <= exact) return FitCell(list, exact);
        // Once events overflow, the "more" line also needs space: with a more-line height of 16,
        // floor(64 / 18) gives 3 rows, and the remaining events are counted as hidden.
        var withMore = Math.Max(0, (int)Math.Floor((cellHeight - headerHeight - moreHeight) / eventHeight));
        return FitCell(list, withMore);
    }

    public static List<CalendarEvent> Merge(IEnumerable<CalendarEvent>? current, IEnumerable<CalendarEvent> automatic)
    {
        // Manual events are kept in their stored order, and automatic events follow them.
        var result = (current ?? Array.Empty<CalendarEvent>())
            .Where(x => x.SourceKind != "自動").ToList();
        // Stored automatic events are used only to look up old ids by (SourceId, Date); those that
        // are no longer generated disappear from the result.
        var currentAutomatic = (current ?? Array.Empty<CalendarEvent>())
            .Where(x => x.SourceKind == "自動" && !string.IsNullOrWhiteSpace(x.SourceId))
            .GroupBy(x => (x.SourceId, x.Date))
            .ToDictionary(x => x.Key, x => x.First());
        // Generated duplicates with the same key collapse to the first one, so each source and
        // date pair appears once.
        foreach (var item in automatic.GroupBy(x => (x.SourceId, x.Date)).Select(x => x.First()))
        {
            // Reusing the stored Id keeps references to an event valid across syncs. This changes
            // the generated object in place.
            if (currentAutomatic.TryGetValue((item.SourceId, item.Date), out var previous) && !string.IsNullOrWhiteSpace(previous.Id))
                item.Id = previous.Id;
            result.Add(item);
        }
        return result;
    }

    public static List<CalendarEvent> Load(string path)
    {
        try
        {
            // A missing file or a JSON null gives an empty list, and null entries are dropped.
            // Only JSON errors are caught, so I/O errors still propagate to the caller.
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<List<CalendarEvent>>(File.ReadAllText(path)) is { } x
                    ? x.Where(z => z != null).ToList() : new()
                : new();
        }
        catch (System.Text.Json.JsonException)
        {
            return new();
        }
    }

    public static bool IsUnreadable(string path)
    {
        try
        {
            // A missing file does not count as unreadable; a null list, null entries, parse
            // errors, I/O errors and access errors all do.
            if (!File.Exists(path)) return false;
            var loaded = System.Text.Json.JsonSerializer.Deserialize<List<CalendarEvent>>(File.ReadAllText(path));
            return loaded == null || loaded.Any(x => x == null);
        }
        catch (System.Text.Json.JsonException) { return true; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    public static void Save(string path, IEnumerable<CalendarEvent> events)
    {
        var full = Path.GetFullPath(path);
        // The archive folder sits inside the data file's own directory, and only moves into it are
        // renamed.
        var archive = Path.Combine(Path.GetDirectoryName(full)!,
            "一時保存", "カレンダー予定更新前");
        var stem = Path.GetFileNameWithoutExtension(full);
        var extension = Path.GetExtension(full);
        string? placed = null;
        void Verify(string p)
        {
            // The written file is read back and deserialized, and the write fails if the result is
            // null.
            if (System.Text.Json.JsonSerializer.Deserialize<List<CalendarEvent>>(File.ReadAllText(p), JsonOptions) == null)
                throw new InvalidDataException("カレンダー予定を確認できませんでした。");
        }
        NonDestructiveFile.WriteText(path, System.Text.Json.JsonSerializer.Serialize(events, JsonOptions), "カレンダー予定更新前", Verify,
            move: (from, to) =>
            {
                var targetFull = Path.GetFullPath(to);
                // Adding the separator before the prefix test stops a sibling folder with a longer
                // name from matching the archive path.
                var inFolder = targetFull.StartsWith(archive + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                if (inFolder)
                {
                    // The first archive of a day keeps a dated name and is never replaced. Later
                    // archives on the same day overwrite a single "_最新" file.
                    var firstToday = Path.Combine(archive, $"{stem}_{DateTime.Now:yyyyMMdd}_その日の最初{extension}");
                    placed = File.Exists(firstToday)
                        ? Path.Combine(archive, stem + "_最新" + extension) : firstToday;
                    File.Move(from, placed, overwrite: true);
                }
                else
                {
                    // The archived copy was renamed, so a later move out of the archive folder is
                    // redirected to the path recorded in placed.
                    if (placed != null)
                    {
                        var fromFull = Path.GetFullPath(from);
                        if (fromFull.StartsWith(archive + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            from = placed;
                    }
                    // File.Move without overwrite throws if the target already exists.
                    File.Move(from, to);
                }
            });
    }

    public static List<CalendarEvent> Sync(string path, BoardData data, ProgressStepSettings steps)
        => Sync(path, data, steps, out _);

    /// <summary>本体の予定。内容を理解できない場合は読めた分と自動予定を返し、
    /// 手入れの予定を失う保存は行いません。</summary>
    public static List<CalendarEvent> Sync(string path, BoardData data, ProgressStepSettings steps,
        out bool partlyUnreadable)
    {
        // If the file cannot be read, only the automatic events are returned, nothing is saved,
        // and the flag is set.
        partlyUnreadable = false;
        string? raw = null;
        try
        {
            if (File.Exists(path)) raw = File.ReadAllText(path);
        }
        catch (IOException) { partlyUnreadable = true; return Merge(Array.Empty<CalendarEvent>(), MakeAutomatic(data, steps)); }
        catch (UnauthorizedAccessException) { partlyUnreadable = true; return Merge(Array.Empty<CalendarEvent>(), MakeAutomatic(data, steps)); }

        var current = new List<CalendarEvent>();
        var loadError = false;
        if (raw != null)
        {
            try
            {
                var loaded = System.Text.Json.JsonSerializer.Deserialize<List<CalendarEvent>>(raw);
                // A JSON null or null entries still keep whatever events were readable, but the
                // load is marked as failed.
                if (loaded == null || loaded.Any(x => x == null))
                {
                    loadError = true;
                    current = (loaded ?? new()).Where(x => x != null).ToList();
                }
                else current = loaded;
            }
            catch (System.Text.Json.JsonException) { loadError = true; }
        }
        var merged = Merge(current, MakeAutomatic(data, steps));
        // After a failed load nothing is saved, so manual events in the unreadable file are not
        // overwritten.
        if (loadError) { partlyUnreadable = true; return merged; }
        // A missing file is created from the merged events.
        if (raw == null) { Save(path, merged); return merged; }
        // The save is skipped when the file text already matches or the same events are stored in
        // a different order.
        if (raw == System.Text.Json.JsonSerializer.Serialize(merged, JsonOptions) || SameEvents(current, merged)) return merged;
        Save(path, merged);
        return merged;
    }

    /// <summary>
    /// Relaxed escaping writes Japanese text unescaped and indentation makes the file readable;
    /// Save and both comparisons depend on these exact options.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static bool SameEvents(List<CalendarEvent> current, List<CalendarEvent> merged)
    {
        // Each event is serialized on its own and the results are sorted, so the comparison
        // ignores order but not content.
        static List<string> Normalized(IEnumerable<CalendarEvent> events)
            => events.Select(e => System.Text.Json.JsonSerializer.Serialize(e, JsonOptions))
                     .OrderBy(x => x, StringComparer.Ordinal).ToList();
        return current.Count == merged.Count
            && Normalized(current).SequenceEqual(Normalized(merged), StringComparer.Ordinal);
    }

    /// <summary>
    /// Only the four-digit year, two-digit month and two-digit day form parses, after trimming; a
    /// single-digit month or any time part fails.
    /// </summary>
    public static bool TryDate(string? value, out DateTime date)
        => DateTime.TryParseExact(value?.Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);

    /// <summary>
    /// The same source string always gives the same 24 lowercase hex characters, taken from the
    /// first 12 bytes of a SHA-256 hash of its UTF-8 bytes.
    /// </summary>
    private static string StableId(string sourceId)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sourceId)).AsSpan(0, 12)).ToLowerInvariant();
}
