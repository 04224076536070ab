/*
 * Finds a member's schedules that overlap a requested period, turns project schedules and task due
 * dates into calendar events, and runs the save path for a new project schedule. Availability and
 * projection both read schedules through ProjectHierarchyCompatibility.Read, so they see the same
 * schedule list for a project. The save flow checks that the project is still in the shared board
 * list, adds the schedule to a JSON copy, and then passes the original and the copy to the commit
 * delegate. The add step writes only to the copy.
 */
namespace ProgressBoard;

/// <summary>
/// 一覧から拾い直した、1 メンバーの「この期間ふさがっている日程一覧」。
/// </summary>
public sealed record ProjectScheduleAvailabilitySnapshot(
    int MemberUserId,
    DateTimeOffset RequestedStart,
    DateTimeOffset RequestedEnd,
    IReadOnlyList<ProjectScheduleConflict> Conflicts,
    int UnresolvedScheduleCount)
{
    /// <summary>
    /// A member is free only when nothing overlaps and no involved schedule failed to resolve, so
    /// an unreadable schedule counts as busy rather than being ignored.
    /// </summary>
    public bool IsAvailable => Conflicts.Count == 0 && UnresolvedScheduleCount == 0;
}

/// <summary>
/// 渡された一覧から、要求期間に重なるメンバーの日程を拾う。
/// </summary>
public static class ProjectScheduleAvailability
{
    /// <summary>
    /// Collects the member's schedules that overlap the half-open range from requestedStart to
    /// requestedEnd across the given projects, and counts separately those whose times cannot be
    /// resolved.
    /// </summary>
    public static ProjectScheduleAvailabilitySnapshot ForMember(
        IEnumerable<ProjectData> authorizedProjects,
        ProgressStepSettings steps,
        int memberUserId,
        DateTimeOffset requestedStart,
        DateTimeOffset requestedEnd)
    {
        ArgumentNullException.ThrowIfNull(authorizedProjects);
        ArgumentNullException.ThrowIfNull(steps);
        // A zero or negative id is rejected, and an empty or reversed range throws, because the
        // end must be strictly after the start.
        if (memberUserId <= 0) throw new ArgumentOutOfRangeException(nameof(memberUserId));
        if (requestedEnd <= requestedStart) throw new ArgumentException("終了は開始より後である必要があります。", nameof(requestedEnd));

        var conflicts = new List<ProjectScheduleConflict>();
        var unresolved = 0;
        // Null entries are dropped and a ProjectId listed twice keeps only its first project, so
        // repeated projects do not double their conflicts.
        foreach (var project in authorizedProjects
                     .Where(x => x is not null)
                     .GroupBy(x => x.ProjectId)
                     .Select(x => x.First()))
        {
            if (project.ProjectId == Guid.Empty) continue;
            foreach (var schedule in ProjectHierarchyCompatibility.Read(project, steps).Schedules)
            {
                // Schedules that do not involve the member, or that have an empty ScheduleId, are
                // skipped before any time parsing, so they are never counted as unresolved either.
                if (!schedule.Involves(memberUserId) || schedule.ScheduleId == Guid.Empty) continue;
                if (!TryRead(schedule, out var start, out var end))
                {
                    unresolved++;
                    continue;
                }
                // 終了が要求の始まりと同じ日程は、要求と重ならない。
                if (start >= requestedEnd || requestedStart >= end) continue;
                // An unrecognised ScopeType does not drop the conflict; it falls back to the
                // enum's default value.
                var parsed = Enum.TryParse<ProjectScheduleScopeType>(schedule.ScopeType, out var scope) ? scope : default;
                conflicts.Add(new ProjectScheduleConflict(project.ProjectId, schedule.ScheduleId, schedule.TaskId, parsed, start, end));
            }
        }
        // Conflicts are ordered by start and then by ScheduleId, which keeps the order stable when
        // two schedules start at the same moment.
        return new ProjectScheduleAvailabilitySnapshot(
            memberUserId,
            requestedStart,
            requestedEnd,
            conflicts.OrderBy(x => x.Start).ThenBy(x => x.ScheduleId).ToArray(),
            unresolved);
    }

    /// <summary>
    /// Reads Start and End as wall-clock times in the schedule's own TimeZoneId and attaches that
    /// zone's offset at each moment. It fails on a non-positive span, a blank, unknown or invalid
    /// zone, or a time that falls inside a clock-change gap.
    /// </summary>
    private static bool TryRead(ProjectScheduleEntry schedule, out DateTimeOffset start, out DateTimeOffset end)
    {
        start = default; end = default;
        if (schedule.End <= schedule.Start || string.IsNullOrWhiteSpace(schedule.TimeZoneId)) return false;
        try
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(schedule.TimeZoneId);
            // Forcing the kind to Unspecified makes GetUtcOffset treat the value as local time in
            // that zone, and it lets the DateTimeOffset constructor accept any offset.
            var startLocal = DateTime.SpecifyKind(schedule.Start, DateTimeKind.Unspecified);
            var endLocal = DateTime.SpecifyKind(schedule.End, DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(startLocal) || zone.IsInvalidTime(endLocal)) return false;
            start = new DateTimeOffset(startLocal, zone.GetUtcOffset(startLocal));
            end = new DateTimeOffset(endLocal, zone.GetUtcOffset(endLocal));
            // Each end gets its own offset, so this check confirms the absolute end still follows
            // the absolute start once both offsets are applied.
            return end > start;
        }
        catch (TimeZoneNotFoundException) { return false; }
        catch (InvalidTimeZoneException) { return false; }
    }
}

/// <summary>
/// プロジェクト日程を、カレンダー表示項目へ変える。
/// </summary>
public static class ProjectScheduleProjection
{
    /// <summary>
    /// Builds schedule events first and due-date events after them. It then keeps the first event
    /// for each Id; the "schedule:" and "due:" prefixes keep the two kinds from colliding.
    /// </summary>
    public static IReadOnlyList<CalendarEvent> Calendar(ProjectData project, ProgressStepSettings steps)
    {
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
        // Schedules with an empty ScheduleId are left out because both Id and SourceId are built
        // from it. Null Resources or Outsourcing lists count as empty. Keys are deduplicated
        // ordinally, and each key's name comes from its first entry. Cancelled schedules still
        // appear, with status "取消".
        var events = hierarchy.Schedules
            .Where(x => x.ScheduleId != Guid.Empty)
            .Select(x => new CalendarEvent
            {
                ProjectId = project.ProjectId,
                Id = "schedule:" + x.ScheduleId.ToString("D"),
                ScheduleId = x.ScheduleId,
                TaskId = x.TaskId,
                Title = ResourceTitle(x),
                Date = x.Start.ToString("yyyy-MM-dd"),
                // 終わりを「翌日0:00」として読みこんだ日程は、終了日を前日にそろえる。
                EndDate = (x.EndImplied && x.End.TimeOfDay == TimeSpan.Zero && x.End > x.Start
                    ? x.End.AddDays(-1) : x.End).ToString("yyyy-MM-dd"),
                // A schedule with its times is not an all-day event (the ICS writes it timed); one
                // whose end was left open runs to the end of the day and stays all-day.
                IsAllDay = x.EndImplied,
                StartTime = x.Start.ToString("HH:mm"),
                EndTime = x.EndImplied ? "24:00" : x.End.ToString("HH:mm"),
                Owner = x.Member,
                Owners = x.MemberNames.ToList(),
                ResourceKeys = (x.Resources ?? new()).Select(r => r.Key).Distinct(StringComparer.Ordinal).ToList(),
                ResourceNames = (x.Resources ?? new()).GroupBy(r => r.Key).ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal),
                ApplicantName = x.CreatedByName ?? "",
                CreatorUserId = x.CreatedByUserId,
                CreatorName = x.CreatedByName ?? "",
                Status = x.Cancelled ? "取消" : "",
                OutsourceKeys = (x.Outsourcing ?? new()).Select(o => o.Key).Distinct(StringComparer.Ordinal).ToList(),
                OutsourceNames = (x.Outsourcing ?? new()).GroupBy(o => o.Key).ToDictionary(g => g.Key, g => g.First().Display, StringComparer.Ordinal),
                Note = x.Note,
                ProjectName = project.Name,
                Kind = "プロジェクト日程",
                SourceKind = "自動",
                SourceId = SourceId(project, x)
            })
            .ToList();
        // Walks from L to M to S, so every level can add its own due date; AddDue skips entries
        // without a parsable date.
        foreach (var major in hierarchy.Majors)
        {
            AddDue(events, project, major.MajorId, Guid.Empty, Guid.Empty, "Lタスク", major.Name, major.DueDate, major.Responsible);
            foreach (var middle in major.Middles)
            {
                AddDue(events, project, major.MajorId, middle.MiddleId, Guid.Empty, "Mタスク", middle.Name, middle.DueDate, middle.Responsible);
                foreach (var task in middle.SmallTasks)
                    AddDue(events, project, major.MajorId, middle.MiddleId, task.SmallTaskId, "Sタスク", task.Name, task.DueDate, task.Responsible);
            }
        }
        // A repeated Id, such as the same ScheduleId read twice, keeps its first occurrence.
        return events
            .GroupBy(x => x.Id, StringComparer.Ordinal)
            .Select(x => x.First()).ToList();
    }

    /// <summary>
    /// The Id uses the narrowest non-empty id: the small task's id for an Sタスク, the middle's for an
    /// Mタスク, otherwise the major's. SourceId spells out the full path and ends with "/due".
    /// </summary>
    private static void AddDue(List<CalendarEvent> target, ProjectData project, Guid majorId, Guid middleId, Guid taskId, string level, string name, string dueDate, string responsible)
    {
        // A blank or unparsable due date produces no event at all.
        if (!CalendarLogic.TryDate(dueDate, out var date)) return;
        var sourceId = "project:" + project.ProjectId.ToString("D") + "/major:" + majorId.ToString("D");
        if (middleId != Guid.Empty) sourceId += "/middle:" + middleId.ToString("D");
        if (taskId != Guid.Empty) sourceId += "/task:" + taskId.ToString("D");
        target.Add(new CalendarEvent
        {
            ProjectId = project.ProjectId,
            Id = "due:" + (taskId != Guid.Empty ? taskId : middleId != Guid.Empty ? middleId : majorId).ToString("D"),
            TaskId = taskId,
            Title = level + "期日　" + name,
            Date = date.ToString("yyyy-MM-dd"),
            Owner = responsible,
            Owners = string.IsNullOrWhiteSpace(responsible) ? new() : new() { responsible },
            ProjectName = project.Name,
            Kind = level + "の期日",
            SourceKind = "自動",
            SourceId = sourceId + "/due"
        });
    }

    /// <summary>
    /// 共用資源つきの日程は、資源の印と申請者を題名に付ける。
    /// </summary>
    public static string ResourceTitle(ProjectScheduleEntry x)
    {
        // The outsourcing count is appended whenever the list is non-empty, even when the schedule
        // has no resources.
        var outsourcing = (x.Outsourcing?.Count ?? 0) > 0 ? $"（外注 {x.Outsourcing!.Count} 人）" : "";
        if (x.Resources is not { Count: > 0 })
        {
            return x.Title + outsourcing;
        }
        var marks = ProgressBoard.Resources.ResourceBooking.Marks(x.Resources);
        var who = string.IsNullOrWhiteSpace(x.CreatedByName) ? "" : "（申請 " + x.CreatedByName + "）";
        // With resource marks M, title T, creator C and two outsourced people, the result is "M
        // T（申請 C）（外注 2 人）".
        return $"{marks} {x.Title}{who}{outsourcing}";
    }

    /// <summary>
    /// The path runs from project down to the narrowest scope set and ends with the schedule's own
    /// id; empty scope ids are left out, so a project-wide schedule is
    /// "project:{id}/schedule:{scheduleId}". Each schedule has its own source, so two schedules of
    /// one scope on one day both stay when the calendar merges by source and date.
    /// </summary>
    private static string SourceId(ProjectData project, ProjectScheduleEntry entry)
    {
        var sourceId = "project:" + project.ProjectId.ToString("D");
        if (entry.ScopeMajorId != Guid.Empty) sourceId += "/major:" + entry.ScopeMajorId.ToString("D");
        if (entry.ScopeMiddleId != Guid.Empty) sourceId += "/middle:" + entry.ScopeMiddleId.ToString("D");
        if (entry.TaskId != Guid.Empty) sourceId += "/task:" + entry.TaskId.ToString("D");
        return sourceId + "/schedule:" + entry.ScheduleId.ToString("D");
    }
}

/// <summary>
/// プロジェクト日程申請の流れを保存先と切り離す。
/// </summary>
public sealed class ProjectScheduleSaveFlow
{
    /// <summary>
    /// Both texts are returned as the Reason from SaveAsync and tell the user that their input was
    /// kept.
    /// </summary>
    public const string NotInListText = "このプロジェクトが一覧に見つかりません。" +
        "画面を閉じて読み直してください（入力は残しています）。";
    public const string SaveFailedText = "保存できませんでした：ほかの画面の保存と重なったか、" +
        "保存先に書けませんでした。画面を閉じて読み直してから、もう一度お試しください（入力は残しています）。";

    private readonly IList<ProjectData> board;
    private readonly ProgressStepSettings steps;
    /// <summary>
    /// Receives the untouched original and the edited copy and reports whether the save succeeded;
    /// failureReason is consulted only after a failed commit.
    /// </summary>
    private readonly Func<ProjectData, ProjectData, Task<bool>> commit;
    private readonly Func<string?>? failureReason;

    public ProjectScheduleSaveFlow(IList<ProjectData> board, ProgressStepSettings steps,
        Func<ProjectData, ProjectData, Task<bool>> commit, Func<string?>? failureReason = null)
    {
        this.board = board;
        this.steps = steps;
        this.commit = commit;
        this.failureReason = failureReason;
    }

    /// <summary>予定画面を開く前に、プロジェクトが最新の一覧にあるかを確かめる。</summary>
    public bool PrepareOpen(ProjectData project) => ProjectEditCommit.EnsureCurrent(board, project);

    /// <summary>JSON を経由して編集用コピーを作る。</summary>
    public static ProjectData Clone(ProjectData source)
    {
        // Makes a deep copy through System.Text.Json, so only members the serializer round-trips
        // survive. A null source serializes to null and ends in the InvalidOperationException
        // below.
        var json = System.Text.Json.JsonSerializer.Serialize(source);
        return System.Text.Json.JsonSerializer.Deserialize<ProjectData>(json)
            ?? throw new InvalidOperationException("プロジェクトの編集用コピーを作れませんでした。");
    }

    /// <summary>編集用コピーへ書いてから、最新の一覧へ写す。</summary>
    public async Task<(bool Ok, Guid ScheduleId, string Reason)> SaveAsync(ProjectData original,
        ProjectScheduleSaveCommand command)
    {
        // Checking against the current board before editing means a stale project returns
        // NotInListText without cloning or committing anything.
        if (!ProjectEditCommit.EnsureCurrent(board, original))
            return (false, Guid.Empty, NotInListText);
        var edited = Clone(original);
        // On failure the add step's own reason is passed through, and no commit is attempted.
        if (!ProjectHierarchyCompatibility.TryAddSchedule(edited, steps, command, out var scheduleId, out var reason))
            return (false, Guid.Empty, reason!);
        if (await commit(original, edited))
            return (true, scheduleId, "");
        // A non-empty reason from failureReason replaces the generic SaveFailedText. The returned
        // ScheduleId is empty on every failure path.
        var detail = failureReason?.Invoke() ?? "";
        return (false, Guid.Empty, detail.Length > 0 ? detail : SaveFailedText);
    }
}
