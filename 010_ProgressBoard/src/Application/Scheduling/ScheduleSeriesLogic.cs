/*
 * Applies the rules for adding, changing, cancelling and restoring personal schedule entries on an
 * in-memory list of calendar events, and writes nothing to storage. Each public operation works on
 * a JSON deep copy of the incoming list and checks the operation ID against what is already
 * stored, so a repeated request returns Replayed instead of adding duplicates. It then returns a
 * ScheduleResult with the whole new list and the affected items. Create turns one draft into one
 * entry per distinct date and person, all sharing one series ID. Change, Cancel and Restore go
 * through Mutate, which checks permission, picks a single day or the actor's part of the series,
 * validates every item before changing any, and appends a history entry with the prior snapshot.
 * IDs are hashed from the operation ID, so the same request always yields the same IDs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ProgressBoard.Application.Scheduling;

/// <summary>予定の追加・変更・取消の規則。ここをViewやXAMLへ書かない。</summary>
public static class ScheduleSeriesLogic
{
    public const string Kind = "個人予定";
    public const string SourceKind = "手入力";
    public const string FromOtherLabel = "他人から登録";
    /// <summary>
    /// MaxDays caps both a date range and the distinct dates in a draft, while MaxOccurrences caps
    /// people multiplied by dates.
    /// </summary>
    public const int MaxDays = 366;
    public const int MaxOccurrences = 2000;

    /// <summary>
    /// Builds the inclusive list of calendar days from start to end and ignores the time parts; for
    /// example, 3 May to 5 May gives 3 items. A reversed range, or one longer than MaxDays, gives
    /// an empty list rather than an error.
    /// </summary>
    public static IReadOnlyList<DateTime> DatesFromRange(DateTime start, DateTime end)
    {
        if (end.Date < start.Date)
        {
            return [];
        }
        var days = (end.Date - start.Date).Days + 1;
        if (days > MaxDays)
        {
            return [];
        }
        return Enumerable.Range(0, days).Select(i => start.Date.AddDays(i)).ToList();
    }

    /// <summary>
    /// Drops the time of day, removes repeated days and sorts ascending, so two timestamps on the
    /// same day count once.
    /// </summary>
    public static IReadOnlyList<DateTime> NormalizeDates(IEnumerable<DateTime> dates)
        => dates.Select(x => x.Date).Distinct().Order().ToList();

    /// <summary>
    /// Returns the first failing message in a fixed order, or null when the draft is acceptable.
    /// Create relies on null meaning that Title, Targets and Dates are present and both times
    /// parse.
    /// </summary>
    public static string? Validate(ScheduleDraft draft)
    {
        if (string.IsNullOrWhiteSpace(draft.Title))
        {
            return "作業内容を入力してください。";
        }
        if (draft.Targets is null || draft.Targets.Count == 0)
        {
            return "予定を入れる人を1人以上選んでください。";
        }
        if (draft.Dates is null || draft.Dates.Count == 0)
        {
            return "日付を1日以上選んでください。";
        }
        if (NormalizeDates(draft.Dates).Count > MaxDays)
        {
            return $"一度に登録できるのは{MaxDays}日までです。";
        }
        // The start must be strictly before the end, so 09:00 to 09:00 fails.
        if (!TimeOnly.TryParse(draft.StartTime?.Trim(), out var start) ||
            !TimeOnly.TryParse(draft.EndTime?.Trim(), out var end) ||
            start >= end)
        {
            return "開始・終了時刻を正しく入力してください。";
        }
        // People are counted by Key, so the same user ID listed twice counts once; for example, 10
        // people over 201 days makes 2010 entries and is rejected.
        var people = draft.Targets.Select(Key).Distinct(StringComparer.Ordinal).Count();
        if (people * NormalizeDates(draft.Dates).Count > MaxOccurrences)
        {
            return $"一度に登録できるのは{MaxOccurrences}件までです。";
        }
        return null;
    }

    /// <summary>
    /// Returns the copied list with the new entries appended, and the caller must persist it.
    /// </summary>
    public static ScheduleResult Create(IReadOnlyList<CalendarEvent> current, ScheduleDraft draft,
        ScheduleActor actor, Guid operationId, DateTime now)
    {
        var events = Clone(current);
        if (operationId == Guid.Empty)
        {
            return new(ScheduleOutcome.Invalid, "操作IDがありません。", events, default, null);
        }
        // A replay is any stored occurrence that already carries this operation ID, and the
        // entries saved earlier are returned as the result.
        var replay = events.Where(x => x.OperationId == operationId && x.OccurrenceId != Guid.Empty).ToList();
        if (replay.Count > 0)
        {
            return new(ScheduleOutcome.Replayed, "この登録はすでに保存されています。", events, replay[0].ScheduleId, replay);
        }
        if (Validate(draft) is { } error)
        {
            return new(ScheduleOutcome.Invalid, error, events, default, null);
        }
        // Parse cannot throw here because Validate has already accepted the same trimmed strings.
        var start = TimeOnly.Parse(draft.StartTime.Trim());
        var end = TimeOnly.Parse(draft.EndTime.Trim());
        // The series ID is hashed from the operation ID, so a retried operation reproduces the
        // same series ID.
        var seriesId = DeterministicGuid("schedule", operationId.ToString("D"));
        // Keeps the first target for each Key, which matches how Validate counted people.
        var targets = draft.Targets.GroupBy(Key, StringComparer.Ordinal).Select(x => x.First()).ToList();
        var created = new List<CalendarEvent>();
        foreach (var date in NormalizeDates(draft.Dates))
        {
            foreach (var target in targets)
            {
                // The occurrence ID also folds in the date and the person key, so it is distinct
                // for each day and person within one operation.
                var occurrenceId = DeterministicGuid("occurrence", operationId.ToString("D"), date.ToString("yyyy-MM-dd"), Key(target));
                var item = new CalendarEvent
                {
                    Id = "occurrence:" + occurrenceId.ToString("D"),
                    ScheduleId = seriesId,
                    OccurrenceId = occurrenceId,
                    OperationId = operationId,
                    ProjectId = draft.ProjectId,
                    ProjectName = draft.ProjectName ?? "",
                    TaskId = draft.TaskId,
                    Title = draft.Title.Trim(),
                    Date = date.ToString("yyyy-MM-dd"),
                    IsAllDay = false,
                    StartTime = start.ToString("HH:mm"),
                    EndTime = end.ToString("HH:mm"),
                    Note = draft.Note?.Trim() ?? "",
                    Owner = target.DisplayName.Trim(),
                    Owners = [target.DisplayName.Trim()],
                    TargetUserId = target.UserId,
                    CreatorUserId = actor.UserId,
                    CreatorName = actor.DisplayName.Trim(),
                    Kind = Kind,
                    SourceKind = SourceKind
                };
                // The creation entry carries no snapshot because the entry has no earlier state.
                item.History.Add(History("登録", actor, "", operationId, now, null));
                created.Add(item);
            }
        }
        events.AddRange(created);
        return new ScheduleResult(ScheduleOutcome.Committed,
            $"{targets.Count}人・{NormalizeDates(draft.Dates).Count}日・{created.Count}件を登録しました。", events, seriesId, created);
    }

    /// <summary>
    /// Only series entries can be modified, and only by their creator or by the person they were
    /// placed on.
    /// </summary>
    public static bool CanModify(CalendarEvent item, ScheduleActor actor)
        => IsSeriesEntry(item) && (IsCreator(item, actor) || IsTarget(item, actor));

    public static bool IsCreator(CalendarEvent item, ScheduleActor actor)
        => actor.IsSamePerson(item.CreatorUserId, item.CreatorName);

    public static bool IsTarget(CalendarEvent item, ScheduleActor actor)
        => actor.IsSamePerson(item.TargetUserId, TargetName(item));

    /// <summary>
    /// An entry whose occurrence or series ID is empty, or whose SourceKind is "自動", is not a
    /// series entry.
    /// </summary>
    public static bool IsSeriesEntry(CalendarEvent item)
        => item.OccurrenceId != Guid.Empty && item.ScheduleId != Guid.Empty && item.SourceKind != "自動";

    /// <summary>「本人と作成者が見られる」をそのまま対象の根拠にしない。作成者が別の人に予定を入れた
    /// ときも作成者には同じ系列が見えるので、無条件に広げると他人の本人可能な枝まで対象へ入ってしまう。</summary>
    public static IReadOnlyList<CalendarEvent> TargetsOf(IReadOnlyList<CalendarEvent> events,
        CalendarEvent selected, ScheduleScope scope, ScheduleActor actor)
        => scope == ScheduleScope.ThisDay
            ? events.Where(x => x.OccurrenceId == selected.OccurrenceId).Take(1).ToList()
            : events.Where(x => x.ScheduleId == selected.ScheduleId && IsSeriesEntry(x))
                .Where(x => IsCreator(x, actor) || IsTarget(x, actor))
                .OrderBy(x => x.Date, StringComparer.Ordinal)
                .ThenBy(TargetName, StringComparer.CurrentCulture)
                .ToList();

    /// <summary>
    /// Only entries that are not cancelled are changed. A null patch field leaves that value
    /// untouched, and a new date is applied only when the scope is a single day.
    /// </summary>
    public static ScheduleResult Change(IReadOnlyList<CalendarEvent> current, Guid occurrenceId,
        ScheduleScope scope, SchedulePatch patch, ScheduleActor actor, Guid operationId, DateTime now)
        => Mutate(current, occurrenceId, scope, actor, operationId, now, "変更", "",
            x => !x.IsCancelled,
            (item, _) =>
            {
                if (patch.Title != null) item.Title = patch.Title.Trim();
                if (patch.StartTime != null) item.StartTime = patch.StartTime.Trim();
                if (patch.EndTime != null) item.EndTime = patch.EndTime.Trim();
                if (patch.Note != null) item.Note = patch.Note.Trim();
                if (scope == ScheduleScope.ThisDay && patch.NewDate is { } date)
                    item.Date = date.ToString("yyyy-MM-dd");
            },
            () => patch.Title != null && patch.Title.Trim().Length == 0 ? "作業内容を入力してください。"
                : patch.NewDate.HasValue && scope == ScheduleScope.AllDays
                    ? "すべての日程をまとめて別の日へ動かすことはできません。" : null,
            item =>
            {
                // Each item is checked with the patched times laid over its own times, so a patch
                // that sets only the end time is still compared with that item's stored start.
                var start = patch.StartTime ?? item.StartTime;
                var end = patch.EndTime ?? item.EndTime;
                return TimeOnly.TryParse(start, out var a) && TimeOnly.TryParse(end, out var b) && a < b
                    ? null : "開始・終了時刻を正しく入力してください。";
            });

    /// <summary>
    /// Requires a non-blank reason and skips entries that are already cancelled.
    /// </summary>
    public static ScheduleResult Cancel(IReadOnlyList<CalendarEvent> current, Guid occurrenceId,
        ScheduleScope scope, string reason, ScheduleActor actor, Guid operationId, DateTime now)
        => Mutate(current, occurrenceId, scope, actor, operationId, now, "取消", reason,
            x => !x.IsCancelled, (item, _) => item.Status = "取消",
            () => string.IsNullOrWhiteSpace(reason) ? "取消の理由を入力してください。" : null);

    /// <summary>取消を戻す（再登録しない）。</summary>
    public static ScheduleResult Restore(IReadOnlyList<CalendarEvent> current, Guid occurrenceId,
        ScheduleScope scope, ScheduleActor actor, Guid operationId, DateTime now)
        => Mutate(current, occurrenceId, scope, actor, operationId, now, "復元", "",
            x => x.IsCancelled, (item, _) => item.Status = "");

    /// <summary>
    /// Checks run in a fixed order: operation ID, replay, lookup, permission, whole-request
    /// validation, item selection and per-item validation. All of them finish before any item is
    /// altered.
    /// </summary>
    private static ScheduleResult Mutate(IReadOnlyList<CalendarEvent> current, Guid occurrenceId,
        ScheduleScope scope, ScheduleActor actor, Guid operationId, DateTime now, string action,
        string reason, Func<CalendarEvent, bool> applicable, Action<CalendarEvent, ScheduleSnapshot> apply,
        Func<string?>? validate = null, Func<CalendarEvent, string?>? validateItem = null)
    {
        var events = Clone(current);
        if (operationId == Guid.Empty)
        {
            return new(ScheduleOutcome.Invalid, "操作IDがありません。", events, default, null);
        }
        // Unlike Create, a replay here is any entry whose history already holds this operation ID.
        var replay = events.Where(x => x.History.Any(h => h.OperationId == operationId)).ToList();
        if (replay.Count > 0)
        {
            return new(ScheduleOutcome.Replayed, "この操作はすでに保存されています。", events, replay[0].ScheduleId, replay);
        }
        // An empty occurrence ID never matches, even if an entry carries one.
        var selected = events.FirstOrDefault(x => x.OccurrenceId == occurrenceId && occurrenceId != Guid.Empty);
        if (selected is null || !IsSeriesEntry(selected))
        {
            return new(ScheduleOutcome.NotFound, "対象の予定が見つかりません。表示を読み直してください。", events, default, null);
        }
        if (!CanModify(selected, actor))
        {
            return new(ScheduleOutcome.Denied, "この予定を変更・取消できるのは、登録した人と予定を入れられた本人だけです。", events, default, null);
        }
        if (validate?.Invoke() is { } error)
        {
            return new(ScheduleOutcome.Invalid, error, events, default, null);
        }
        // Items in the wrong state are dropped; for example, cancelling a series where two of five
        // days are already cancelled affects the other three.
        var items = TargetsOf(events, selected, scope, actor).Where(applicable).ToList();
        if (items.Count == 0)
        {
            return new(ScheduleOutcome.Invalid, action + "できる予定がありません。", events, default, null);
        }
        foreach (var item in items)
        {
            if (validateItem?.Invoke(item) is { } itemError)
            {
                // Returns a fresh copy of the input, so nothing from this attempt is kept.
                return new(ScheduleOutcome.Invalid, itemError, Clone(current), default, null);
            }
        }
        foreach (var item in items)
        {
            // The snapshot is taken before apply so that the history records the values as they
            // were.
            var before = Snapshot(item);
            apply(item, before);
            item.History.Add(History(action, actor, reason, operationId, now, before));
        }
        return new ScheduleResult(ScheduleOutcome.Committed, $"{items.Count}件を{action}しました。", events, selected.ScheduleId, items);
    }

    /// <summary>画面で見分けるための文言。</summary>
    public static ScheduleAppearance Appearance(CalendarEvent item)
    {
        // An entry linked to a task gets the task ink, and the tag appears only when the creator
        // is not the target.
        var dueLinked = item.TaskId != Guid.Empty;
        var fromOther = IsFromOther(item);
        var tag = fromOther ? FromOtherLabel : "";
        return new ScheduleAppearance(dueLinked ? "ScheduleTaskInk" : "Ink", dueLinked, fromOther,
            fromOther && !dueLinked, tag);
    }

    /// <summary>
    /// Creator information is required, so an entry with no positive creator ID and a blank creator
    /// name never counts as from another person.
    /// </summary>
    public static bool IsFromOther(CalendarEvent item)
        => (item.CreatorUserId > 0 || !string.IsNullOrWhiteSpace(item.CreatorName))
            && !new ScheduleActor(item.CreatorUserId, item.CreatorName).IsSamePerson(item.TargetUserId, TargetName(item));

    /// <summary>取消済みは月の表に出さない。</summary>
    public static bool IsShownInGrid(CalendarEvent item) => !item.IsCancelled;

    /// <summary>
    /// Prefers the first non-blank name in Owners, then falls back to Owner, then to an empty
    /// string.
    /// </summary>
    public static string TargetName(CalendarEvent item)
        => (item.Owners.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim())
           ?? item.Owner?.Trim() ?? "";

    /// <summary>誰に何日分入るかの確認文。</summary>
    public static string DescribeTargets(IReadOnlyList<CalendarEvent> items)
    {
        // Dates are the stored yyyy-MM-dd strings, so an ordinal sort puts them in calendar order.
        var dates = items.Select(x => x.Date).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var people = items.Select(TargetName).Distinct(StringComparer.Ordinal).ToList();
        return $"対象者：{string.Join("・", people)}\n日付：{string.Join("、", dates.Select(ShortDate))}\n件数：{items.Count}件";
    }

    /// <summary>
    /// Shows the raw string when the date does not parse.
    /// </summary>
    private static string ShortDate(string value)
        => CalendarLogic.TryDate(value, out var date) ? date.ToString("M/d(ddd)") : value;

    /// <summary>
    /// A positive user ID wins; otherwise the trimmed display name is the key, so two people
    /// without IDs who share a name are treated as one.
    /// </summary>
    private static string Key(ScheduleActor actor)
        => actor.UserId > 0 ? "id:" + actor.UserId : "name:" + actor.DisplayName.Trim();

    private static ScheduleHistoryEntry History(string action, ScheduleActor actor, string reason,
        Guid operationId, DateTime now, ScheduleSnapshot? before)
        => new()
        {
            At = now.ToString("yyyy-MM-dd HH:mm:ss"),
            Action = action,
            ActorUserId = actor.UserId,
            ActorName = actor.DisplayName.Trim(),
            Reason = reason?.Trim() ?? "",
            OperationId = operationId,
            Before = before
        };

    private static ScheduleSnapshot Snapshot(CalendarEvent item)
        => new()
        {
            Title = item.Title,
            Date = item.Date,
            StartTime = item.StartTime,
            EndTime = item.EndTime,
            Note = item.Note,
            Status = item.Status
        };

    /// <summary>
    /// The JSON round trip builds new objects, so the caller's list and entries are not altered by
    /// work on the copy.
    /// </summary>
    private static List<CalendarEvent> Clone(IReadOnlyList<CalendarEvent> source)
        => JsonSerializer.Deserialize<List<CalendarEvent>>(JsonSerializer.Serialize(source)) ?? new List<CalendarEvent>();

    /// <summary>
    /// Takes the first 16 bytes of a SHA-256 hash over the parts joined by a unit separator; the
    /// separator keeps ("ab","c") distinct from ("a","bc").
    /// </summary>
    private static Guid DeterministicGuid(params string[] parts)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u001F", parts))).AsSpan(0, 16).ToArray();
        // Marks the value as a name-based version 5 GUID with the standard variant bits.
        bytes[7] = (byte)((bytes[7] & 0x0f) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes);
    }
}
