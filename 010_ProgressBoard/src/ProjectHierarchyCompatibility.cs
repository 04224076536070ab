/*
 * Stores a project's task hierarchy of L, M and S tasks, along with its chats, schedules, board
 * posts and completion marks, as one JSON value under ExtensionKey in ProjectData.AdditionalData.
 * Most public methods follow one cycle. Read deserializes and normalizes the value, or builds
 * majors from the legacy progress steps. The method then validates and mutates that in-memory
 * state, and Write serializes it back and stamps UpdatedAt. UpdatedAt is the project version that
 * schedule and work-state commands compare. OperationId and PostId let repeated calls succeed
 * without applying twice. Completion, force and problem marks go through Change and the private
 * TaskNode wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgressBoard;

/// <summary>
/// The class keeps no mutable state of its own: each call works on the ProjectData it is given and
/// leaves the updated JSON in that object's AdditionalData.
/// </summary>
public static class ProjectHierarchyCompatibility {
    /// <summary>
    /// Key of the hierarchy JSON inside AdditionalData. Read, Write, CopyHierarchy and IsWholeChat
    /// all look it up here, so data stored under another key is not seen and Read falls back to
    /// majors built from the legacy steps.
    /// </summary>
    public const string ExtensionKey = "NWS階層_v1";
    /// <summary>
    /// Values stored in ChatMode. IsWhole compares ordinally against the whole-project value, so
    /// any other string, including a differently cased one or null, is treated as individual mode.
    /// </summary>
    public const string IndividualChatMode = "individual";
    public const string WholeProjectChatMode = "whole-project";
    /// <summary>
    /// Normalize writes this into SchemaVersion every time it runs, so any state that has passed
    /// through Read or Write carries this value.
    /// </summary>
    public const string SchemaVersionNow = "brilevio/project-hierarchy/v2";
    /// <summary>
    /// The caps count every entry in the list, including ones marked Deleted, because Normalize
    /// keeps deleted entries and only sorts them last.
    /// </summary>
    public const int MajorLimit = 16;
    public const int MiddleLimit = 20;
    public const int SmallTaskLimit = 30;
    /// <summary>
    /// ChatLimit applies to each chat list separately, so the whole chat, the project chat and each
    /// task chat can each hold up to 3000 messages.
    /// </summary>
    public const int ChatLimit = 3000;
    public const int LinkLimit = 50;
    public const int MemoLimit = 200;
    /// <summary>
    /// BoardLimit caps the number of board posts, and the same 500 is reused as the maximum
    /// character length of problem texts, resolution texts, work-state problem summaries and
    /// force-completion reasons.
    /// </summary>
    public const int BoardLimit = 500;

    /// <summary>
    /// Exact, ordinal set of statuses that TryUpdateOperationalState accepts after trimming.
    /// Statuses written by the state methods below, such as the force-completion status, are not in
    /// it and cannot be chosen through that path.
    /// </summary>
    private static readonly HashSet<string> OperationalStatuses = new(StringComparer.Ordinal) {
        "未着手", "進行中", "問題発生", "完了"
    };

    /// <summary>
    /// Uniform view over the three entry types: its delegates read and write the live entry, so
    /// anything set through a node lands in the ProjectHierarchyState that Change later writes.
    /// Status, Progress and Children are evaluated again on every access rather than cached.
    /// </summary>
    private sealed class TaskNode {
        public required Guid Id { get; init; }
        public required string Name { get; init; }
        public required ProjectTaskStateInfo State { get; init; }
        public required Func<string> GetStatus { get; init; }
        public required Action<string> SetStatus { get; init; }
        public required Func<int> GetProgress { get; init; }
        public required Action<int> SetProgress { get; init; }
        public required Func<IEnumerable<TaskNode>> GetChildren { get; init; }
        public string Status => GetStatus();
        public int Progress => GetProgress();
        public IEnumerable<TaskNode> Children => GetChildren();

        /// <summary>
        /// Pre-order walk: the node itself first, then each child's subtree in list order. For a
        /// major with middle M1 holding S1 and S2, then middle M2, it yields major, M1, S1, S2, M2.
        /// Callers use Skip(1) to get only the descendants.
        /// </summary>
        public IEnumerable<TaskNode> SelfAndDescendants()
            => Children.SelectMany(x => x.SelfAndDescendants()).Prepend(this);

        /// <summary>
        /// The ??= stores a new State on the entry itself when it had none. Normalize already gives
        /// every entry a State, so this only matters for a state that did not pass through it.
        /// </summary>
        public static TaskNode Of(ProjectMajorEntry x) => new() {
            Id = x.MajorId, Name = x.Name,
            State = x.State ??= new ProjectTaskStateInfo(),
            GetStatus = () => x.Status,
            SetStatus = v => x.Status = v,
            GetProgress = () => x.ProgressPercent,
            SetProgress = v => x.ProgressPercent = v,
            GetChildren = () => x.Middles.Select(Of)
        };

        public static TaskNode Of(ProjectMiddleEntry x) => new() {
            Id = x.MiddleId, Name = x.Name,
            State = x.State ??= new ProjectTaskStateInfo(),
            GetStatus = () => x.Status,
            SetStatus = v => x.Status = v,
            GetProgress = () => x.ProgressPercent,
            SetProgress = v => x.ProgressPercent = v,
            GetChildren = () => x.SmallTasks.Select(Of)
        };

        /// <summary>
        /// Small tasks are leaves; the empty child list lets SelfAndDescendants and the child check
        /// in TryComplete work without special cases.
        /// </summary>
        public static TaskNode Of(ProjectSmallTaskEntry x) => new() {
            Id = x.SmallTaskId, Name = x.Name,
            State = x.State ??= new ProjectTaskStateInfo(),
            GetStatus = () => x.Status,
            SetStatus = v => x.Status = v,
            GetProgress = () => x.ProgressPercent,
            SetProgress = v => x.ProgressPercent = v,
            GetChildren = () => Array.Empty<TaskNode>()
        };
    }

    /// <summary>
    /// 新規Projectは全員共通の「全体チャット」として始める。
    /// 既に階層の拡張エントリがあれば何もしない。
    /// </summary>
    public static void InitializeNewProjectWholeChat(ProjectData project) {
        ArgumentNullException.ThrowIfNull(project);
        // The mere presence of the key is enough to skip, whatever its value, so an existing
        // project in individual mode is never switched to whole mode here.
        if (project.AdditionalData?.ContainsKey(ExtensionKey) == true) {
            return;
        }
        // Write normalizes this otherwise empty state, creating the lists and ProjectState, and
        // stamps UpdatedAt, so initialization counts as a version change for later version checks.
        Write(project, new ProjectHierarchyState { ChatMode = WholeProjectChatMode });
    }

    /// <summary>
    /// Returns a new object on every call, so changes survive only if the caller hands that same
    /// object to Write. Only JsonException triggers the fallback; a JSON null also falls back
    /// because it deserializes to null.
    /// </summary>
    public static ProjectHierarchyState Read(ProjectData project, ProgressStepSettings steps) {
        if (project.AdditionalData?.TryGetValue(ExtensionKey, out var element) == true) {
            try {
                var state = System.Text.Json.JsonSerializer.Deserialize<ProjectHierarchyState>(element);
                if (state != null) {
                    // Required legacy steps are removed after Normalize, so DisplayOrder can have
                    // gaps, e.g. 1 and 3 once step 2 is removed, until the next Write renumbers
                    // the list to 1 and 2 and persists the removal.
                    return ExcludeRequiredLegacySteps(Normalize(state), steps);
                }
            } catch (System.Text.Json.JsonException) {
            }
        }
        // Reached when the key is missing, the value is JSON null or it fails to parse. The result
        // is rebuilt from the steps each time with stable ids, but it holds no chats, schedules or
        // board posts.
        return ProjectLegacySteps(project, steps);
    }

    /// <summary>
    /// Checks run in this order: name length 1 to 120 after trimming, the 16-major cap, project
    /// force completion, then a name clash. Only the first failure is reported and nothing is
    /// written.
    /// </summary>
    public static bool TryAddMajor(ProjectData project, ProgressStepSettings steps, string name, out string error) {
        name = (name ?? "").Trim();
        var state = Read(project, steps);
        if (name.Length is < 1 or > 120) {
            error = "Lタスク名は1～120文字で入力してください。";
            return false;
        }
        if (state.Majors.Count >= MajorLimit) {
            error = $"Lタスクは1つのProjectに最大{MajorLimit}件です。";
            return false;
        }
        if (state.ProjectState?.ForceCompleted == true) {
            error = "このプロジェクトは強制完了しているため、Lタスクを新しく足せません。";
            return false;
        }
        // Names differing only in case clash, e.g. 'Design' and 'design'. Deleted majors are still
        // in the list, so their names also block reuse.
        if (state.Majors.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) {
            error = "同じ名前のLタスクがあります。";
            return false;
        }
        // Count + 1 places the new major after the others. Normalize sorts by Deleted first, so
        // when deleted majors exist, the new one ends up just before them and is renumbered.
        // CreatedAt holds the local date only, which DisplayStateOf later parses.
        state.Majors.Add(new ProjectMajorEntry {
            MajorId = Guid.NewGuid(),
            Name = name,
            DisplayOrder = state.Majors.Count + 1,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd")
        });
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>
    /// The major's own force mark is checked before the project's, and either one blocks adding.
    /// specialKind is stored trimmed, or null when blank, and can only be set here because
    /// TrySetMiddleSpecialKind refuses every change.
    /// </summary>
    public static bool TryAddMiddle(
        ProjectData project, ProgressStepSettings steps, Guid majorId, string name, out string error, string? specialKind = null) {
        name = (name ?? "").Trim();
        var state = Read(project, steps);
        var major = state.Majors.SingleOrDefault(x => x.MajorId == majorId);
        if (major == null) {
            error = "Lタスクを再読込してください。"; return false;
        }
        if (major.State?.ForceCompleted == true) {
            error = $"「{major.Name}」は強制完了しているため、Mタスクを新しく足せません。"; return false;
        }
        if (state.ProjectState?.ForceCompleted == true) {
            error = "このプロジェクトは強制完了しているため、Mタスクを新しく足せません。"; return false;
        }
        if (name.Length is < 1 or > 120) {
            error = "Mタスク名は1～120文字で入力してください。"; return false;
        }
        // The cap of 20 includes middles marked Deleted.
        if (major.Middles.Count >= MiddleLimit) {
            error = $"Mタスクは1つのLタスクにつき最大{MiddleLimit}件です。"; return false;
        }
        if (major.Middles.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) {
            error = "同じLタスク内に同名のMタスクがあります。"; return false;
        }
        major.Middles.Add(new ProjectMiddleEntry {
            MiddleId = Guid.NewGuid(), Name = name,
            SpecialKind = string.IsNullOrWhiteSpace(specialKind) ? null : specialKind.Trim(),
            DisplayOrder = major.Middles.Count + 1, CreatedAt = DateTime.Now.ToString("yyyy-MM-dd")
        });
        Write(project, state);
        error = "";
        return true;
    }

    public static bool TryUpdateMajor(
        ProjectData project, ProgressStepSettings steps, Guid majorId,
        string name, string responsible, IEnumerable<string> participants, string summary, string dueDate, out string error,
        string by = "", string? plannedStart = null) {
        // Replaces the editable fields as a whole: a null responsible, summary or due date becomes
        // an empty string, and each field that really changed is logged through AddFieldChanges.
        var state = Read(project, steps);
        var entry = state.Majors.SingleOrDefault(x => x.MajorId == majorId);
        name = (name ?? "").Trim();
        if (entry == null) {
            error = "Lタスクを再読込してください。"; return false;
        }
        if (name.Length is < 1 or > 120) {
            error = "Lタスク名は1～120文字で入力してください。"; return false;
        }
        // The due date is parsed with the current culture by DateOnly.TryParse; a blank value
        // passes and clears the stored date.
        if (!string.IsNullOrWhiteSpace(dueDate) && !DateOnly.TryParse(dueDate, out _)) {
            error = "期限を確認してください。"; return false;
        }
        // A null plannedStart means 'leave as is': the format check is skipped, and the stored
        // value is used for the order check and kept afterwards.
        if (plannedStart != null && !PlannedPeriod.IsValidOrEmpty(plannedStart)) {
            error = "着手予定日を確認してください（例 2026-10-15）。"; return false;
        }
        // OrderError receives the start that will apply after the update, together with the new
        // due date. An edit that only moves the due date before an existing start is therefore
        // caught.
        var orderError = PlannedPeriod.OrderError(plannedStart ?? entry.PlannedStart, dueDate);
        if (orderError != null) {
            error = orderError; return false;
        }
        // Participants is copied with ToList, so the old list survives the replacement below and
        // AddFieldChanges compares real before and after values.
        var before = (entry.Name, entry.Responsible, entry.Participants.ToList(), entry.ProblemSummary, entry.DueDate);
        entry.Name = name;
        entry.Responsible = (responsible ?? "").Trim();
        // Each participant is trimmed, then blanks and exact duplicates are dropped, keeping the
        // first occurrence: [' a', 'a', '', 'b'] becomes ['a', 'b'].
        entry.Participants = participants.Select(x => (x ?? "").Trim())
            .Where(x => x.Length > 0).Distinct().ToList();
        entry.ProblemSummary = (summary ?? "").Trim();
        entry.DueDate = (dueDate ?? "").Trim();
        if (plannedStart != null) entry.PlannedStart = plannedStart.Trim();
        AddFieldChanges(entry, by, before,
            (entry.Name, entry.Responsible, entry.Participants, entry.ProblemSummary, entry.DueDate));
        // Touch sets LastChangedAt, which stops DisplayStateOf from showing the task as not
        // started.
        Touch(state, new ProjectTaskRef(majorId, Guid.Empty, Guid.Empty));
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>旧ファイルの階層拡張エントリを、新ファイルへそのまま引き継ぐ。
    /// JSON値の中身は写すだけで、作り直さない。</summary>
    public static void CopyHierarchy(ProjectData from, ProjectData to) {
        // Without a source entry, the target keeps whatever entry it already had. Clone detaches
        // the element from the source's JsonDocument so the copy stays valid on its own, and
        // UpdatedAt of the target is not changed.
        if (from.AdditionalData?.TryGetValue(ExtensionKey, out var element) != true) return;
        (to.AdditionalData ??= new(StringComparer.Ordinal))[ExtensionKey] = element.Clone();
    }

    public static bool TryReorderMajors(ProjectData project, ProgressStepSettings steps, IReadOnlyList<Guid> order, out string error) {
        var state = Read(project, steps);
        // The order must be a permutation of every current major id, deleted ones included: the
        // same count, no repeats and no unknown id. Any mismatch means the caller's list is stale.
        if (order.Count != state.Majors.Count || order.Distinct().Count() != order.Count
            || order.Any(id => state.Majors.All(x => x.MajorId != id))) {
            error = "Lタスクを再読込してください。"; return false;
        }
        // Each major gets its 1-based position, e.g. order [B, A] gives B 1 and A 2. Normalize in
        // Write still sorts deleted majors after the others, whatever position they were given.
        foreach (var entry in state.Majors) {
            entry.DisplayOrder = order.ToList().IndexOf(entry.MajorId) + 1;
        }
        Write(project, state);
        error = "";
        return true;
    }

    public static bool TryAddSmallTask(
        ProjectData project, ProgressStepSettings steps, Guid majorId, Guid middleId, string name, out string error) {
        name = (name ?? "").Trim();
        var state = Read(project, steps);
        // The middle is searched only inside the given major. TryForceComplete on a major also
        // marks each of its middles, so a forced major blocks adding here through the middle's own
        // mark.
        var middle = state.Majors.SingleOrDefault(x => x.MajorId == majorId)
            ?.Middles.SingleOrDefault(x => x.MiddleId == middleId);
        if (middle == null) {
            error = "Mタスクを再読込してください。"; return false;
        }
        if (middle.State?.ForceCompleted == true) {
            error = $"「{middle.Name}」は強制完了しているため、Sタスクを新しく足せません。"; return false;
        }
        if (state.ProjectState?.ForceCompleted == true) {
            error = "このプロジェクトは強制完了しているため、Sタスクを新しく足せません。"; return false;
        }
        if (name.Length is < 1 or > 120) {
            error = "Sタスク名は1～120文字で入力してください。"; return false;
        }
        if (middle.SmallTasks.Count >= SmallTaskLimit) {
            error = $"Sタスクは1つのMタスクにつき最大{SmallTaskLimit}件です。"; return false;
        }
        if (middle.SmallTasks.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) {
            error = "同じMタスク内に同名のSタスクがあります。"; return false;
        }
        middle.SmallTasks.Add(new ProjectSmallTaskEntry {
            SmallTaskId = Guid.NewGuid(), Name = name,
            DisplayOrder = middle.SmallTasks.Count + 1, CreatedAt = DateTime.Now.ToString("yyyy-MM-dd")
        });
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>Mタスクの種類は作る時に決まり、あとからは変えられないので、ここでは必ず断る。</summary>
    public static bool TrySetMiddleSpecialKind(
        ProjectData project, ProgressStepSettings steps, Guid majorId, Guid middleId, string specialKind, out string error) {
        // The middle is looked up only to choose the message: a missing middle gets the reload
        // message and an existing one gets the fixed refusal. Nothing is written in either case.
        var entry = Read(project, steps).Majors.SingleOrDefault(x => x.MajorId == majorId)
            ?.Middles.SingleOrDefault(x => x.MiddleId == middleId);
        if (entry == null) {
            error = "Mタスクを再読込してください。";
            return false;
        }
        error = "M タスクの種類は作った後から変えられません。";
        return false;
    }

    /// <summary>このMタスクの外注登録（相手ごとの連絡先と、通知を送る相手のメール）を、
    /// 渡された一覧どおりにそろえる。<paramref name="wanted"/> にある相手は残り
    /// （前からいた相手は登録IDと登録者・登録日時を引き継ぐ）、無い相手は消える。
    /// 外注のMタスクだけで使える。</summary>
    public static bool TryReplaceOutsourcing(
        ProjectData project, ProgressStepSettings steps, Guid majorId, Guid middleId,
        IReadOnlyList<ProgressBoard.Outsourcing.OutsourceRegistration> wanted, int actorId, string now, out string error) {
        // Validation order: the middle exists, it is an outsourcing middle, actorId is positive,
        // every wanted row has partner and person ids, and no partner and person pair repeats. The
        // list is rebuilt only after all checks pass.
        var state = Read(project, steps);
        var entry = state.Majors.SingleOrDefault(x => x.MajorId == majorId)
            ?.Middles.SingleOrDefault(x => x.MiddleId == middleId);
        if (entry == null) {
            error = "Mタスクを再読込してください。"; return false;
        }
        if (!entry.IsOutsource) {
            error = "外注登録は「外注登録」のマスターで作った M タスクだけで使えます。"; return false;
        }
        if (actorId <= 0) {
            error = "共通ログインの利用者を確かめられないため、保存できません。"; return false;
        }
        if (wanted.Any(x => string.IsNullOrWhiteSpace(x.PartnerId) || string.IsNullOrWhiteSpace(x.PersonId))) {
            error = "取引先の番号か人の番号が無い相手は登録できません（取引先の台帳で番号を付けてから）。"; return false;
        }
        // 同じ会社の同じ人は 1 回だけ。
        var dup = wanted.GroupBy(x => (PartnerId: x.PartnerId.Trim(), PersonId: x.PersonId.Trim()))
            .FirstOrDefault(g => g.Count() > 1);
        if (dup != null) {
            error = "同じ会社の同じ人は 1 回だけ登録できます：" + dup.First().PartnerName + "／" + dup.First().PersonName;
            return false;
        }
        var previous = entry.Outsourcing ?? new List<ProgressBoard.Outsourcing.OutsourceRegistration>();
        var set = new List<ProgressBoard.Outsourcing.OutsourceRegistration>();
        foreach (var w in wanted) {
            // Rows saved by this method were stored trimmed, so matching on trimmed wanted ids
            // finds them. A match keeps its RegistrationId, AddedBy and AddedAt. A new row takes
            // the caller's RegistrationId if it is set, or else a new one, with actorId and now as
            // the adder.
            var old = previous.FirstOrDefault(x => x.PartnerId == w.PartnerId.Trim() && x.PersonId == w.PersonId.Trim());
            set.Add(new ProgressBoard.Outsourcing.OutsourceRegistration {
                RegistrationId = old?.RegistrationId ?? (w.RegistrationId == Guid.Empty ? Guid.NewGuid() : w.RegistrationId),
                PartnerId = w.PartnerId.Trim(),
                PersonId = w.PersonId.Trim(),
                PartnerName = w.PartnerName.Trim(),
                PersonName = w.PersonName.Trim(),
                Mail = (w.Mail ?? "").Trim(),
                AddedBy = old?.AddedBy ?? actorId,
                AddedAt = old?.AddedAt ?? now,
            });
        }
        // An empty wanted list stores null instead of an empty list, which removes every
        // registration for this middle.
        entry.Outsourcing = set.Count == 0 ? null : set;
        Write(project, state);
        error = "";
        return true;
    }

    public static bool TryUpdateMiddle(
        ProjectData project, ProgressStepSettings steps, Guid majorId, Guid middleId,
        string name, string responsible, IEnumerable<string> participants, string summary, string dueDate, out string error,
        string by = "", string? plannedStart = null) {
        var state = Read(project, steps);
        var entry = state.Majors.SingleOrDefault(x => x.MajorId == majorId)?.Middles
            .SingleOrDefault(x => x.MiddleId == middleId);
        name = (name ?? "").Trim();
        if (entry == null) {
            error = "Mタスクを再読込してください。"; return false;
        }
        if (name.Length is < 1 or > 120) {
            error = "Mタスク名は1～120文字で入力してください。"; return false;
        }
        if (!string.IsNullOrWhiteSpace(dueDate) && !DateOnly.TryParse(dueDate, out _)) {
            error = "期限を確認してください。"; return false;
        }
        if (plannedStart != null && !PlannedPeriod.IsValidOrEmpty(plannedStart)) {
            error = "着手予定日を確認してください（例 2026-10-15）。"; return false;
        }
        var orderError = PlannedPeriod.OrderError(plannedStart ?? entry.PlannedStart, dueDate);
        if (orderError != null) {
            error = orderError; return false;
        }
        var before = (entry.Name, entry.Responsible, entry.Participants.ToList(), entry.ProblemSummary, entry.DueDate);
        entry.Name = name;
        entry.Responsible = (responsible ?? "").Trim();
        entry.Participants = participants.Select(x => (x ?? "").Trim())
            .Where(x => x.Length > 0).Distinct().ToList();
        entry.ProblemSummary = (summary ?? "").Trim();
        entry.DueDate = (dueDate ?? "").Trim();
        if (plannedStart != null) entry.PlannedStart = plannedStart.Trim();
        AddFieldChanges(entry, by, before,
            (entry.Name, entry.Responsible, entry.Participants, entry.ProblemSummary, entry.DueDate));
        Touch(state, new ProjectTaskRef(majorId, middleId, Guid.Empty));
        Write(project, state);
        error = "";
        return true;
    }

    public static bool TryUpdateSmallTask(
        ProjectData project, ProgressStepSettings steps, Guid majorId, Guid middleId, Guid smallTaskId,
        string name, string responsible, IEnumerable<string> participants, string summary, string dueDate, out string error,
        string by = "", string? plannedStart = null) {
        var state = Read(project, steps);
        var middle = state.Majors.SingleOrDefault(x => x.MajorId == majorId)?.Middles
            .SingleOrDefault(x => x.MiddleId == middleId);
        var entry = middle?.SmallTasks
            .SingleOrDefault(x => x.SmallTaskId == smallTaskId);
        name = (name ?? "").Trim();
        // A missing middle and a missing small task share one message.
        if (middle == null || entry == null) {
            error = "Sタスクを再読込してください。"; return false;
        }
        if (name.Length is < 1 or > 120) {
            error = "Sタスク名は1～120文字で入力してください。"; return false;
        }
        // The clash check skips the task being edited, so renaming a task to a different casing of
        // its own name passes.
        if (middle.SmallTasks
            .Any(x => x.SmallTaskId != smallTaskId && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) {
            error = "同じMタスク内に同名のSタスクがあります。"; return false;
        }
        if (!string.IsNullOrWhiteSpace(dueDate) && !DateOnly.TryParse(dueDate, out _)) {
            error = "期限を確認してください。"; return false;
        }
        if (plannedStart != null && !PlannedPeriod.IsValidOrEmpty(plannedStart)) {
            error = "着手予定日を確認してください（例 2026-10-15）。"; return false;
        }
        var orderError = PlannedPeriod.OrderError(plannedStart ?? entry.PlannedStart, dueDate);
        if (orderError != null) {
            error = orderError; return false;
        }
        var before = (entry.Name, entry.Responsible, entry.Participants.ToList(), entry.ProblemSummary, entry.DueDate);
        entry.Name = name;
        entry.Responsible = (responsible ?? "").Trim();
        entry.Participants = participants.Select(x => (x ?? "").Trim())
            .Where(x => x.Length > 0).Distinct().ToList();
        entry.ProblemSummary = (summary ?? "").Trim();
        entry.DueDate = (dueDate ?? "").Trim();
        if (plannedStart != null) entry.PlannedStart = plannedStart.Trim();
        AddFieldChanges(entry, by, before,
            (entry.Name, entry.Responsible, entry.Participants, entry.ProblemSummary, entry.DueDate));
        Touch(state, new ProjectTaskRef(majorId, middleId, smallTaskId));
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>日程を追加する。同じ操作識別子の日程が既にあれば、その1件を返して足さない。
    /// 保存前に、開いた時のProject世代と担当者（参加メンバー）を確かめる。</summary>
    public static bool TryAddSchedule(
        ProjectData project, ProgressStepSettings steps, ProjectScheduleSaveCommand command,
        out Guid scheduleId, out string error) {
        // The order of checks matters: scope and OperationId first, then the repeat lookup, then
        // the version check. Because the lookup precedes the version check, a retried command
        // whose first try already saved, and so changed UpdatedAt, still returns success with the
        // original scheduleId.
        ArgumentNullException.ThrowIfNull(command);
        scheduleId = Guid.Empty;
        var state = Read(project, steps);
        var title = (command.Title ?? "").Trim();
        var scope = command.Scope;
        // scope.ProjectId must equal this project's id, so a command built for another project is
        // refused before anything is read from it.
        if (scope.ProjectId == Guid.Empty || scope.ProjectId != project.ProjectId
            || command.OperationId == Guid.Empty) {
            error = "日程のProjectまたは操作識別子が不正です。"; return false;
        }
        var sameOperation = state.Schedules.Where(x => x.OperationId == command.OperationId).ToList();
        // More than one match means stored data already holds duplicates for this operation, so it
        // stops rather than pick one. Exactly one match returns that schedule's id without
        // writing.
        if (sameOperation.Count > 1) {
            error = "同じ日程操作が重複しているため保存を停止しました。"; return false;
        }
        if (sameOperation.Count == 1) {
            scheduleId = sameOperation[0].ScheduleId;
            error = "";
            return true;
        }
        // EntityVersion is the UpdatedAt the caller saw. Write stamps UpdatedAt to seven
        // fractional digits, so any write since then, of any kind, makes this check fail.
        if (!string.Equals(command.EntityVersion ?? "", project.UpdatedAt ?? "", StringComparison.Ordinal)) {
            error = "Projectが更新されています。再読込してから日程を保存してください。"; return false;
        }
        var major = state.Majors.SingleOrDefault(x => x.MajorId == scope.MajorId);
        var middle = major?.Middles.SingleOrDefault(x => x.MiddleId == scope.MiddleId);
        // The task is first looked up across the whole project; the switch below then decides
        // whether it lies inside the given scope.
        var task = command.TaskId == Guid.Empty ? null
            : state.Majors.SelectMany(x => x.Middles).SelectMany(x => x.SmallTasks)
                .SingleOrDefault(x => x.SmallTaskId == command.TaskId);
        if (command.TaskId != Guid.Empty && task == null) {
            error = "Small Taskを再読込してください。"; return false;
        }
        // Project scope accepts any found task, or none. Major and Middle scopes need the scoped
        // entry to exist and, when a task is given, to contain it. SmallTask scope needs a task,
        // the scope's TaskId equal to it, and the scoped middle to contain it. Any other type
        // fails.
        var valid = scope.Type switch {
            ProjectScheduleScopeType.Project => true,
            ProjectScheduleScopeType.Major => major != null && (
                command.TaskId == Guid.Empty
                || major.Middles.SelectMany(x => x.SmallTasks).Any(x => x.SmallTaskId == command.TaskId)),
            ProjectScheduleScopeType.Middle => middle != null && (
                command.TaskId == Guid.Empty
                || middle.SmallTasks.Any(x => x.SmallTaskId == command.TaskId)),
            ProjectScheduleScopeType.SmallTask => command.TaskId != Guid.Empty
                && scope.TaskId == command.TaskId && middle != null
                && middle.SmallTasks.Any(x => x.SmallTaskId == command.TaskId),
            _ => false
        };
        if (!valid) {
            error = "呼出元の範囲外のSmall Taskには保存できません。";
            return false;
        }
        // A non-empty MemberUserIds wins; otherwise the single MemberUserId is used. Each distinct
        // id must be positive and match exactly one project member, so an id of 0, or one shared
        // by two members, fails.
        var memberIds = (command.MemberUserIds is { Count: > 0 } ? command.MemberUserIds : [command.MemberUserId]);
        var ids = memberIds.Distinct().ToList();
        if (ids.Count <= 0 || string.IsNullOrWhiteSpace(command.MemberDisplay)
            || !ids.All(id => id > 0 && project.Members.Count(x => x.CommonUserId == id) == 1)) {
            error = "参加メンバーから担当者を選択してください。"; return false;
        }
        if (title.Length is < 1 or > 120 || command.End <= command.Start) {
            error = "日程の題名と開始・終了時刻を確認してください。";
            return false;
        }
        // ids[0] becomes MemberUserId, and the full list is stored only when it holds more than
        // one id. Resources are de-duplicated by Key and outsourcing people by partner/person id,
        // with the first occurrence winning, and each person starts with MailStatus 未送信. Start and
        // End keep the clock time of the given offsets, with TimeZoneId stored beside them.
        scheduleId = Guid.NewGuid();
        state.Schedules.Add(new ProjectScheduleEntry {
            ScheduleId = scheduleId, TaskId = command.TaskId, Title = title,
            Start = command.Start.DateTime, End = command.End.DateTime,
            Member = command.MemberDisplay ?? "",
            MemberUserId = ids[0],
            MemberUserIds = ids.Count > 1 ? ids : null,
            Resources = command.Resources is { Count: > 0 }
                ? command.Resources.GroupBy(r => r.Key).Select(g => new ProgressBoard.Resources.ScheduleResource {
                    Kind = g.First().Kind, ResourceId = g.First().ResourceId, Name = g.First().Name
                }).ToList() : null,
            EndImplied = command.EndImplied,
            Outsourcing = command.Outsourcing?.Count > 0
                ? command.Outsourcing.GroupBy(o => o.PartnerId + "/" + o.PersonId).Select(g => new ProgressBoard.Outsourcing.ScheduleOutsourcePerson {
                    RegistrationId = g.First().RegistrationId, PartnerId = g.First().PartnerId,
                    PersonId = g.First().PersonId, PartnerName = g.First().PartnerName,
                    PersonName = g.First().PersonName, Mail = g.First().Mail,
                    MailStatus = "未送信"
                }).ToList() : null,
            CreatedByUserId = command.CreatedByUserId,
            CreatedByName = string.IsNullOrWhiteSpace(command.CreatedByName)
                ? null : command.CreatedByName.Trim(),
            Note = command.Note ?? "", ScopeType = scope.Type.ToString(),
            ScopeProjectId = scope.ProjectId, ScopeMajorId = scope.MajorId,
            ScopeMiddleId = scope.MiddleId, ScopeTaskId = scope.TaskId,
            TimeZoneId = command.TimeZoneId ?? "", OperationId = command.OperationId,
            EntityVersion = command.EntityVersion ?? "", EnteredAt = DateTime.Now.ToString("yyyy-MM-dd")
        });
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>予定を変更する。登録した人と管理者だけ。変更の前後をその予定自身の履歴へ残す。</summary>
    public static bool TryChangeSchedule(
        ProjectData project, ProgressStepSettings steps, ProjectScheduleChangeRequest req,
        string now, out string error) {
        // Only title, times, EndImplied, note and resources change; members, scope and outsourcing
        // stay as they were. Permission goes through ProjectScheduleChange.CanModify, and no
        // EntityVersion is compared here.
        var state = Read(project, steps);
        var entry = state.Schedules.FirstOrDefault(x => x.ScheduleId == req.ScheduleId);
        if (entry == null) { error = "その予定が見つかりません。読み直してください。"; return false; }
        if (!ProjectScheduleChange.CanModify(entry, req.ActorId, req.IsAdmin)) {
            error = "この予定を変更・取消できるのは、予定を登録した人と管理者だけです。"; return false;
        }
        if (entry.Cancelled) { error = "この予定はもう取り消されています。"; return false; }
        var title = (req.Title ?? "").Trim();
        if (title.Length is < 1 or > 120 || req.End <= req.Start) {
            error = "日程の題名と開始・終了時刻を確認してください。"; return false;
        }
        // The summary is taken both before and after the edits, so the history line shows both
        // versions.
        var before = ProjectScheduleChange.Summary(entry);
        entry.Title = title;
        entry.Start = req.Start.DateTime;
        entry.End = req.End.DateTime;
        entry.EndImplied = req.EndImplied;
        entry.Note = req.Note ?? "";
        entry.Resources = req.Resources is { Count: > 0 }
            ? req.Resources.GroupBy(r => r.Key).Select(g => new ProgressBoard.Resources.ScheduleResource {
                Kind = g.First().Kind, ResourceId = g.First().ResourceId, Name = g.First().Name
            }).ToList() : null;
        // Revision counts changes to this schedule. TryUpdateOutsourceMail records it on a
        // successful send, so a later change leaves SentRevision below Revision.
        entry.Revision++;
        (entry.History ??= new()).Add(new ProjectScheduleHistory {
            At = now, ByUserId = req.ActorId, ByName = req.ActorName, Action = "変更",
            Detail = "前：" + before + "\n後：" + ProjectScheduleChange.Summary(entry)
        });
        Write(project, state);
        error = "";
        return true;
    }
    /// <summary>予定を取り消す（表示から消すだけ・記録は履歴に残す）。登録した人と管理者だけ。</summary>
    public static bool TryCancelSchedule(
        ProjectData project, ProgressStepSettings steps, ProjectScheduleChangeRequest req,
        string now, out string error) {
        var state = Read(project, steps);
        var entry = state.Schedules.FirstOrDefault(x => x.ScheduleId == req.ScheduleId);
        if (entry == null) { error = "その予定が見つかりません。読み直してください。"; return false; }
        if (!ProjectScheduleChange.CanModify(entry, req.ActorId, req.IsAdmin)) {
            error = "この予定を変更・取消できるのは、予定を登録した人と管理者だけです。"; return false;
        }
        if (entry.Cancelled) { error = "この予定はもう取り消されています。"; return false; }
        // The schedule stays in Schedules with Cancelled set, and the earlier cancelled check
        // makes a second cancel fail instead of adding another history line. A blank reason is
        // stored as null and left out of the history detail.
        entry.Cancelled = true;
        entry.CancelledAt = now;
        entry.CancelledBy = req.ActorId;
        entry.CancelReason = string.IsNullOrWhiteSpace(req.Reason) ? null : req.Reason.Trim();
        entry.Revision++;
        (entry.History ??= new()).Add(new ProjectScheduleHistory {
            At = now, ByUserId = req.ActorId, ByName = req.ActorName, Action = "取消",
            Detail = ProjectScheduleChange.Summary(entry) + (entry.CancelReason == null ? "" : "｜理由：" + entry.CancelReason)
        });
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>日程に登録した外注の人への連絡メールの結果を書き戻す。
    /// 送信済みになった時は、その時の予定の版を控える。</summary>
    public static bool TryUpdateOutsourceMail(ProjectData project, ProgressStepSettings steps, Guid scheduleId,
        string partnerId, string personId, string status, string at, string lastError, out string error, string operationId = "") {
        var state = Read(project, steps);
        // partnerId and personId are compared exactly, without trimming, against the ids stored
        // when the schedule was added.
        var target = state.Schedules.FirstOrDefault(x => x.ScheduleId == scheduleId)?.Outsourcing?
            .FirstOrDefault(x => x.PartnerId == partnerId && x.PersonId == personId);
        if (state.Schedules.FirstOrDefault(x => x.ScheduleId == scheduleId) is not { } entry || target is null) {
            error = "その予定の外注の人が見つかりません。読み直してください。"; return false;
        }
        target.MailStatus = status;
        // LastSentAt moves only for 送信済み and 送信失敗; any other status, e.g. the initial 未送信, keeps
        // the previous time. LastError is overwritten every time, even with an empty string.
        target.LastSentAt = status is "送信済み" or "送信失敗" ? at : target.LastSentAt;
        target.LastError = lastError;
        if (status == "送信済み") {
            // Keeping Revision at send time lets a comparison with the schedule's current Revision
            // show whether the schedule changed after the mail went out.
            target.SentRevision = entry.Revision;
        }
        // An empty operationId keeps the one stored earlier.
        if (operationId.Length > 0) target.OperationId = operationId;
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>
    /// Member, start and end arrive as plain values and are converted into a save command for the
    /// richer overload above.
    /// </summary>
    public static bool TryAddSchedule(
        ProjectData project, ProgressStepSettings steps, Guid taskId,
        string title, DateTime start, DateTime end, string member, string note,
        out Guid scheduleId, out string error) {
        // Legacy overload. It uses project scope, the id of the one project member whose display
        // name is the given member (0 when none or several match), a new OperationId and the
        // current UpdatedAt, so the version check passes.
        var memberIds = project.Members.Where(x => string.Equals(x.DisplayName?.Trim(), member?.Trim(), StringComparison.Ordinal)).Select(x => x.CommonUserId).ToList();
        // A display name matched by no member, or by several, yields id 0, which the main overload
        // rejects as no member chosen. The DateTimeOffset constructor treats an Unspecified start
        // or end as local time.
        return TryAddSchedule(project, steps, new ProjectScheduleSaveCommand(
            ProjectScheduleScope.ForProject(project.ProjectId), taskId, title,
            new DateTimeOffset(start), new DateTimeOffset(end), member, memberIds.Count == 1 ? memberIds[0] : 0, note,
            TimeZoneInfo.Local.Id, Guid.NewGuid(), project.UpdatedAt), out scheduleId, out error);
    }

    private static ProjectHierarchyState ProjectLegacySteps(ProjectData project, ProgressStepSettings steps) {
        // StepIdsOrDefault gets the active step ids as its default, and WithRequired adds the
        // required ones. The filter then removes required and basic-info steps, so each remaining
        // step becomes one major, numbered by position, with a StableId.
        var steps2 = steps.WithRequired(project.StepIdsOrDefault(steps.ActiveSteps.Select(x => x.Id).ToList()))
            .Where(id => !IsProjectBasicInfoStep(id, steps));
        return Normalize(new ProjectHierarchyState {
            Majors = steps2.Select((id, index) => new ProjectMajorEntry {
                MajorId = StableId(project, id), LegacyStepId = id,
                Name = steps.NameOf(id), DisplayOrder = index + 1
            }).ToList()
        });
    }

    private static bool IsProjectBasicInfoStep(string stepId, ProgressStepSettings steps) {
        // A step counts as basic info when it is required or its trimmed id is exactly 基本情報; such
        // steps never become majors.
        return steps.IsRequired(stepId ?? "")
            || string.Equals(stepId?.Trim(), "基本情報", StringComparison.Ordinal);
    }

    private static Guid StableId(ProjectData project, string stepId) {
        // The Guid is derived from project and step, so fallback majors keep the same ids on every
        // Read, and a MajorId passed back by a caller finds the same major. A project with an
        // empty ProjectId uses its Name instead, so two such projects with equal names produce the
        // same ids.
        var projectKey = project.ProjectId == Guid.Empty ? project.Name : project.ProjectId.ToString("D");
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            "brilevio/legacy-major/v1|" + projectKey + "|" + stepId));
        Span<byte> bytes = stackalloc byte[16];
        // The first 16 bytes of the SHA-256 hash are taken. Bytes 7 and 8 then get the RFC 4122
        // version-4 nibble and variant bits, so the value has the layout of a random Guid.
        hash.AsSpan(0, 16).CopyTo(bytes);
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x40);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }

    private static void Lists(IProjectTaskEntry entry) {
        // Makes the per-task lists non-null, so code reading Links, Memos, Changes, Chat or State
        // after Read can skip null checks.
        entry.State ??= new();
        entry.Links ??= new();
        entry.Memos ??= new();
        entry.Changes ??= new();
        entry.Chat ??= new();
    }

    private static ProjectHierarchyState Normalize(ProjectHierarchyState state) {
        state.Majors ??= new();
        state.Schedules ??= new();
        state.Board ??= new();
        state.ProjectChat ??= new();
        state.WholeChat ??= new();
        state.ProjectState ??= new();
        // At each level, entries with an empty id or a blank name are dropped, and the rest are
        // ordered by Deleted (false first), DisplayOrder, then Name, and renumbered. Example: A
        // and C both at 1 and B at 3 become A 1, C 2, B 3.
        state.Majors = state.Majors.Where(x => x.MajorId != Guid.Empty && !string.IsNullOrWhiteSpace(x.Name))
            .OrderBy(x => x.Deleted).ThenBy(x => x.DisplayOrder).ThenBy(x => x.Name).ToList();
        for (var i = 0; i < state.Majors.Count; i++) {
            var major = state.Majors[i];
            major.DisplayOrder = i + 1;
            major.Middles ??= new();
            Lists(major);
            major.Middles = major.Middles.Where(x => x.MiddleId != Guid.Empty && !string.IsNullOrWhiteSpace(x.Name))
                .OrderBy(x => x.Deleted).ThenBy(x => x.DisplayOrder).ThenBy(x => x.Name).ToList();
            for (var j = 0; j < major.Middles.Count; j++) {
                var middle = major.Middles[j];
                middle.DisplayOrder = j + 1;
                middle.SmallTasks ??= new();
                Lists(middle);
                middle.SmallTasks = middle.SmallTasks.Where(x => x.SmallTaskId != Guid.Empty && !string.IsNullOrWhiteSpace(x.Name))
                    .OrderBy(x => x.Deleted).ThenBy(x => x.DisplayOrder).ThenBy(x => x.Name).ToList();
                for (var k = 0; k < middle.SmallTasks.Count; k++) {
                    middle.SmallTasks[k].DisplayOrder = k + 1;
                    Lists(middle.SmallTasks[k]);
                }
            }
        }
        state.SchemaVersion = SchemaVersionNow;
        return state;
    }

    private static ProjectHierarchyState ExcludeRequiredLegacySteps(ProjectHierarchyState state, ProgressStepSettings steps) {
        // Majors without a LegacyStepId are always kept. One built from a step that is now
        // required is removed.
        state.Majors = state.Majors
            .Where(x => string.IsNullOrWhiteSpace(x.LegacyStepId) || !steps.IsRequired(x.LegacyStepId)).ToList();
        return state;
    }

    /// <summary>
    /// Public route to Write for callers that built or edited a state themselves. It gets the same
    /// unreadable-entry guard, normalization and UpdatedAt stamp.
    /// </summary>
    public static void WriteState(ProjectData project, ProjectHierarchyState state) => Write(project, state);

    /// <summary>掲示板だけを、外部から取り込んだ最新の内容に差し替える。</summary>
    public static void ReplaceBoardFrom(
        ProjectData held, ProjectData fresh, ProgressStepSettings steps) {
        // The guard runs before Read, because Read on an unreadable held entry would return
        // fallback data without held's tasks and chats. fresh is read normally, so an unreadable
        // fresh entry yields an empty board.
        ThrowIfUnreadable(held);
        var state = Read(held, steps);
        // ToList gives held its own list, and the rest of held's state is kept and re-serialized.
        // Because Write is bypassed, callers still holding the earlier version keep passing
        // version checks.
        state.Board = (Read(fresh, steps).Board ?? new()).ToList();
        (held.AdditionalData ??= new(StringComparer.Ordinal))[ExtensionKey]
            = System.Text.Json.JsonSerializer.SerializeToElement(Normalize(state));
        // 世代（UpdatedAt）は変えない。
    }

    // Read falls back to the legacy step majors when the stored entry cannot be read; writing that
    // copy back would destroy the stored tasks, chats, schedules and board posts, so it throws.
    private static void ThrowIfUnreadable(ProjectData project) {
        // Only a JsonException signals a broken entry; the result is discarded, and a missing key
        // or a JSON null passes.
        if (project.AdditionalData?.TryGetValue(ExtensionKey, out var stored) == true)
            System.Text.Json.JsonSerializer.Deserialize<ProjectHierarchyState>(stored);
    }

    /// <summary>
    /// Serializes the normalized state and stamps UpdatedAt in local time to seven fractional
    /// digits. TryAddSchedule and TryUpdateOperationalState compare that stamp with the caller's
    /// EntityVersion.
    /// </summary>
    private static void Write(ProjectData project, ProjectHierarchyState state) {
        ThrowIfUnreadable(project);
        (project.AdditionalData ??= new(StringComparer.Ordinal))[ExtensionKey] =
            System.Text.Json.JsonSerializer.SerializeToElement(Normalize(state));
        project.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
    }

    /// <summary>作業状態（進捗・状態・期限・問題内容）の保存口。OperationIdは冪等キーで、
    /// 同じ操作が戻ってきた時は二重に適用しない。</summary>
    public static bool TryUpdateOperationalState(
        ProjectData project, ProgressStepSettings steps,
        ProjectWorkStateCommand command, out string error) {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(command);
        // Checks that need no stored data run first, and the state is read only after all of them
        // pass.
        var scope = command.Scope;
        if (scope is null || scope.ProjectId == Guid.Empty || scope.ProjectId != project.ProjectId
            || command.OperationId == Guid.Empty) {
            error = "対象Projectまたは操作識別子が不正です。"; return false;
        }
        var status = (command.Status ?? "").Trim();
        var dueDate = (command.DueDate ?? "").Trim();
        var problem = (command.ProblemSummary ?? "").Trim();
        // The range is inclusive: 0 and 100 pass, while -1 and 101 fail.
        if (command.ProgressPercent is < 0 or > 100) {
            error = "進捗は0～100％で入力してください。"; return false;
        }
        if (!OperationalStatuses.Contains(status)) {
            error = "状態は未着手・進行中・問題発生・完了から選択してください。"; return false;
        }
        // Example: 完了 with 99 fails and 完了 with 100 passes. 問題発生 needs a non-empty problem text of
        // at most 500 characters.
        if (status == "完了" && command.ProgressPercent != 100) {
            error = "完了にするには進捗を100％にしてください。"; return false;
        }
        if (status == "問題発生" && problem.Length == 0) {
            error = "問題発生時は内容を入力してください。"; return false;
        }
        if (problem.Length > BoardLimit) {
            error = "問題内容は500文字以内で入力してください。"; return false;
        }
        // Here the due date must be exactly yyyy-MM-dd in the invariant culture, which is stricter
        // than the culture-based parse used by the edit methods.
        if (dueDate.Length > 0 && !DateOnly.TryParseExact(
            dueDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _)) {
            error = "期限はyyyy-MM-dd形式で入力してください。"; return false;
        }
        var state = Read(project, steps);
        var major = state.Majors.SingleOrDefault(x => x.MajorId == scope.MajorId);
        var middle = major?.Middles.SingleOrDefault(x => x.MiddleId == scope.MiddleId);
        var task = middle?.SmallTasks.SingleOrDefault(x => x.SmallTaskId == scope.TaskId);
        // Each scope type pins the ids below it: a Major scope must carry empty middle and task
        // ids, and a Middle scope an empty task id. Project scope and any other type fail here.
        var valid = scope.Type switch {
            ProjectScheduleScopeType.Major => major is not null && scope.MiddleId == Guid.Empty && scope.TaskId == Guid.Empty,
            ProjectScheduleScopeType.Middle => major is not null && middle is not null && scope.TaskId == Guid.Empty,
            ProjectScheduleScopeType.SmallTask => major is not null && middle is not null && task is not null,
            _ => false
        };
        if (!valid) {
            error = "呼出元の階層範囲を再読込してください。"; return false;
        }
        // processed is the entry's last applied OperationId. apply is deferred, so nothing changes
        // before the repeat and version checks.
        Guid processed;
        Action apply;
        switch (scope.Type) {
        case ProjectScheduleScopeType.Major:
            processed = major!.StateOperationId;
            apply = () => Apply(major, command.ProgressPercent, status, dueDate, problem, command.OperationId);
            break;
        case ProjectScheduleScopeType.Middle:
            processed = middle!.StateOperationId;
            apply = () => Apply(middle, command.ProgressPercent, status, dueDate, problem, command.OperationId);
            break;
        case ProjectScheduleScopeType.SmallTask:
            processed = task!.StateOperationId;
            apply = () => Apply(task, command.ProgressPercent, status, dueDate, problem, command.OperationId);
            break;
        default:
            error = "プロジェクトの基本情報の状態は、この階層更新では変更できません。"; return false;
        }
        // Repeating the last applied operation succeeds without writing and without the version
        // check. Only the latest id is kept per entry, so an older operation retried after a newer
        // one is treated as new and has to pass the version check.
        if (processed == command.OperationId) {
            error = "";
            return true;
        }
        if (!string.Equals(command.EntityVersion ?? "", project.UpdatedAt ?? "", StringComparison.Ordinal)) {
            error = "Projectが更新されています。再読込してから状態を保存してください。"; return false;
        }
        // These updates set Status and ProgressPercent directly and leave the State flags, such as
        // Completed and ProblemOpen, that TryComplete and TryRaiseProblem manage.
        apply();
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>
    /// The three overloads do the same work for each entry type; storing operationId is what makes
    /// the repeat check in TryUpdateOperationalState work.
    /// </summary>
    private static void Apply(ProjectMajorEntry entry, int progress, string status,
        string dueDate, string problem, Guid operationId) {
        entry.ProgressPercent = progress;
        entry.Status = status;
        entry.DueDate = dueDate;
        entry.ProblemSummary = problem;
        entry.StateOperationId = operationId;
    }

    private static void Apply(ProjectMiddleEntry entry, int progress, string status,
        string dueDate, string problem, Guid operationId) {
        entry.ProgressPercent = progress;
        entry.Status = status;
        entry.DueDate = dueDate;
        entry.ProblemSummary = problem;
        entry.StateOperationId = operationId;
    }

    private static void Apply(ProjectSmallTaskEntry entry, int progress, string status,
        string dueDate, string problem, Guid operationId) {
        entry.ProgressPercent = progress;
        entry.Status = status;
        entry.DueDate = dueDate;
        entry.ProblemSummary = problem;
        entry.StateOperationId = operationId;
    }

    /// <summary>チャットの置き場を解決する。
    /// 全体方式なら <see cref="ProjectHierarchyState.WholeChat"/>、タスクの指定が無ければ
    /// <see cref="ProjectHierarchyState.ProjectChat"/>、あればそのタスクの Chat。</summary>
    private static List<ProjectChatMessage>? ChatListOf(ProjectHierarchyState state, ProjectTaskRef? task, bool create) {
        // Whole mode overrides the task reference: any post goes to WholeChat. In individual mode
        // a null reference means the project chat, and a task that cannot be found gives null,
        // which callers treat as stale.
        if (IsWhole(state)) {
            if (create) state.WholeChat ??= new();
            return state.WholeChat;
        }
        if (task is null) {
            if (create) state.ProjectChat ??= new();
            return state.ProjectChat;
        }
        var entry = FindEntry(state, task);
        if (entry is null) return null;
        if (create) entry.Chat ??= new();
        return entry.Chat;
    }

    public static IReadOnlyList<ProjectChatMessage> ChatOf(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task) {
        var list = ChatListOf(Read(project, steps), task, false) ?? new();
        // At has the form yyyy-MM-dd HH:mm:ss, so ordinal order is chronological, and OrderBy is
        // stable, so messages from the same second keep their stored order. A task that cannot be
        // found gives an empty list.
        return list.OrderBy(x => x.At, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Each call gets a new message id and no attachments, so repeating this overload posts the
    /// message twice.
    /// </summary>
    public static bool TryPostChat(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task,
        string text, string by, IEnumerable<string> to, bool callerAuthorized, out string error)
        => TryPostChat(project, steps, task, text, by, to, callerAuthorized, Guid.NewGuid(), Array.Empty<ProjectChatAttachment>(), out error, null);

    /// <summary>添付・送信者・送信元つきの書き込み口。</summary>
    public static bool TryPostChat(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task,
        string text, string by, IEnumerable<string> to, bool callerAuthorized, Guid messageId,
        IReadOnlyList<ProjectChatAttachment> attachments, out string error, string? senderUserId = null, string? origin = null) {
        text = (text ?? "").Trim();
        attachments ??= Array.Empty<ProjectChatAttachment>();
        // A message with only attachments is allowed, and text is limited to 2000 characters after
        // trimming. callerAuthorized is decided by the caller; this method only honours it.
        if (text.Length == 0 && attachments.Count == 0) {
            error = "書く内容を入れてください。"; return false;
        }
        if (text.Length > 2000) {
            error = "1回に書けるのは2000文字までです。"; return false;
        }
        if (!callerAuthorized) {
            error = "このチャットに書く権限がありません。"; return false;
        }
        var state = Read(project, steps);
        var list = ChatListOf(state, task, true);
        // ChatListOf returns null only for a non-null task that cannot be found, which is why task
        // can be dereferenced for the message.
        if (list is null) {
            error = task!.Level + "を再読込してください。"; return false;
        }
        if (list.Count >= ChatLimit) {
            error = $"このチャットは{ChatLimit}件までです。"; return false;
        }
        var who = Who2(by);
        // An empty messageId is replaced by a new one; any other id is stored as given. Recipients
        // are trimmed, blanks and the sender's own name are removed, and duplicates are dropped
        // ordinally, e.g. [' x', 'x', sender] becomes ['x'].
        list.Add(new ProjectChatMessage {
            MessageId = messageId == Guid.Empty ? Guid.NewGuid() : messageId,
            Text = text,
            By = who,
            At = NowSeconds(),
            Attachments = attachments.ToList(),
            SenderUserId = string.IsNullOrWhiteSpace(senderUserId) ? null : senderUserId,
            Origin = string.IsNullOrWhiteSpace(origin) ? null : origin,
            To = (to ?? Array.Empty<string>()).Select(x => (x ?? "").Trim())
                .Where(x => x.Length > 0 && !string.Equals(x, who, StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal).ToList()
        });
        // Only task chats in individual mode touch the task; whole-mode posts change no task's
        // LastChangedAt.
        if (task != null && !IsWhole(state)) {
            Touch(state, task);
        }
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>
    /// An ordinal exact match: only the whole-project value selects whole mode.
    /// </summary>
    private static bool IsWhole(ProjectHierarchyState state) =>
        string.Equals(state.ChatMode, WholeProjectChatMode, StringComparison.Ordinal);

    public static bool IsWholeChat(ProjectHierarchyState state) => IsWhole(state);

    /// <summary>
    /// In whole mode the project-level chat shown is WholeChat. Task chats then show empty, because
    /// ChatListOf sends every post to WholeChat.
    /// </summary>
    public static List<ProjectChatMessage> ProjectChatShown(ProjectHierarchyState state) =>
        (IsWhole(state) ? state.WholeChat : state.ProjectChat) ?? new();

    public static List<ProjectChatMessage> TaskChatShown(ProjectHierarchyState state, IProjectTaskEntry entry) =>
        IsWhole(state) ? new() : (entry.Chat ?? new());

    public static string ProjectChatName(ProjectHierarchyState state) =>
        IsWhole(state) ? "全体チャット" : "メンバーチャット";

    /// <summary>拡張エントリの ChatMode だけを見る。拡張エントリが無い時は個別として扱う。</summary>
    public static bool IsWholeChat(ProjectData project) {
        // Reads the raw JSON property instead of calling Read, so no fallback state is built. A
        // missing entry, or a value that is not a JSON object, counts as individual.
        if (project.AdditionalData?.TryGetValue(ExtensionKey, out var element) != true
            || element.ValueKind != System.Text.Json.JsonValueKind.Object) {
            return false;
        }
        return element.TryGetProperty("ChatMode", out var mode)
            && mode.ValueKind == System.Text.Json.JsonValueKind.String
            && string.Equals(mode.GetString(), WholeProjectChatMode, StringComparison.Ordinal);
    }

    /// <summary>全体チャットの宛先の候補: 登録メンバー・作成者・各タスクの責任者と参加者。重複を省く。</summary>
    public static IReadOnlyList<string> WholeChatPeople(ProjectData project, ProgressStepSettings steps) {
        var state = Read(project, steps);
        // Candidates come in this order: project members, then the creator, then each task's
        // responsible and participants in hierarchy order, deleted tasks included. A member
        // contributes its cleaned display name, or else the user name loaded for its CommonUserId.
        var tasks = state.Majors.SelectMany(m => new IProjectTaskEntry[] { m }
            .Concat(m.Middles.SelectMany(x => new IProjectTaskEntry[] { x }.Concat(x.SmallTasks))));
        Dictionary<int, string> emails;
        // A failure to load the user list is swallowed and leaves the lookup empty, so members
        // then only contribute their own display names.
        try {
            emails = ProjectManagementUsers.Load().Users.Where(u => u.CommonUserId != 0)
                .GroupBy(u => u.CommonUserId).ToDictionary(g => g.Key, g => g.First().UserName ?? "");
        } catch (Exception) {
            emails = new();
        }
        return (project.Members ?? new()).Select(x => {
            var name = ProjectManagementUsers.CleanName(x.DisplayName);
            return name is { Length: > 0 } ? name : emails.GetValueOrDefault(x.CommonUserId, "");
        })
            .Append(project.Creator).Concat(tasks.SelectMany(t => (t.Participants ?? new()).Prepend(t.Responsible)))
            .Select(x => ProjectManagementUsers.CleanName(x))
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>チャットの方式を変えられるのは、管理者とプロジェクトの作成者だけ。</summary>
    public static bool CanChangeChatMode(ProjectData project, string person, bool isAdmin) =>
        isAdmin || (!string.IsNullOrWhiteSpace(person)
            && string.Equals((project.Creator ?? "").Trim(), person.Trim(), StringComparison.Ordinal));

    /// <summary>チャットの方式を変え、変えた日時と人を残す。</summary>
    public static bool TrySetChatMode(ProjectData project, ProgressStepSettings steps,
        string mode, string by, bool canChange, DateTimeOffset nowUtc, out string error) {
        // The mode is checked before permission, so an invalid mode is reported even to someone
        // who may not change it.
        if (mode is not (IndividualChatMode or WholeProjectChatMode)) {
            error = "チャットの方式は「個別」か「全体」を選んでください。"; return false;
        }
        if (!canChange) {
            error = "チャットの方式を変えられるのは、管理者とプロジェクトの作成者だけです。"; return false;
        }
        var state = Read(project, steps);
        // Setting the current mode again succeeds without writing, so the change stamp and
        // UpdatedAt stay as they were.
        if (string.Equals(state.ChatMode, mode, StringComparison.Ordinal)) {
            error = ""; return true;
        }
        state.ChatMode = mode;
        // Round-trip O format in UTC.
        state.ChatModeChangedAtUtc = nowUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        state.ChatModeChangedBy = Who2(by);
        Write(project, state);
        error = "";
        return true;
    }

    public static ProjectScheduleEntry? ScheduleOf(ProjectData project, ProgressStepSettings steps, Guid scheduleId) {
        // An empty id returns null without reading the state.
        return scheduleId == Guid.Empty ? null : Read(project, steps).Schedules.FirstOrDefault(x => x.ScheduleId == scheduleId);
    }

    public static bool TrySetMajorShare(ProjectData project, ProgressStepSettings steps, Guid majorId, int? percent, out string error, string by = "") {
        var state = Read(project, steps);
        var target = state.Majors.SingleOrDefault(x => x.MajorId == majorId);
        if (target is null) { error = "Lタスクを再読込してください。"; return false; }
        // ProjectProgressShare.CanSet judges the new percent against the shares of all sibling
        // majors and fills error when it refuses.
        if (!ProjectProgressShare.CanSet(state.Majors.Select(x => (x.MajorId, x.SharePercent)).ToList(), majorId, percent, "Lタスク", out error)) {
            return false;
        }
        // The change is logged before SharePercent is overwritten, so the old value can still be
        // read for the history.
        AddChange(target, by, "持ち分", ShareWord(target.SharePercent), ShareWord(percent));
        target.SharePercent = percent;
        Touch(state, new ProjectTaskRef(majorId, Guid.Empty, Guid.Empty));
        Write(project, state);
        error = "";
        return true;
    }

    public static bool TrySetMiddleShare(ProjectData project, ProgressStepSettings steps, Guid majorId, Guid middleId, int? percent, out string error, string by = "") {
        var state = Read(project, steps);
        var major = state.Majors.SingleOrDefault(x => x.MajorId == majorId);
        var target = major?.Middles.SingleOrDefault(x => x.MiddleId == middleId);
        if (target is null || major is null) { error = "Mタスクを再読込してください。"; return false; }
        // For middles, only the siblings under the same major are considered.
        if (!ProjectProgressShare.CanSet(major.Middles.Select(x => (x.MiddleId, x.SharePercent)).ToList(), middleId, percent, "Mタスク", out error)) {
            return false;
        }
        AddChange(target, by, "持ち分", ShareWord(target.SharePercent), ShareWord(percent));
        target.SharePercent = percent;
        Touch(state, new ProjectTaskRef(majorId, middleId, Guid.Empty));
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>
    /// Example: 40 gives 40%（手）, and null, 0 or a negative value gives 自動.
    /// </summary>
    private static string ShareWord(int? percent) =>
        percent is > 0 ? $"{percent}%（手）" : "自動";

    /// <summary>
    /// Second precision. Chat, change, link, memo and board stamps use this, while task State
    /// stamps use the minute-precision Now.
    /// </summary>
    private static string NowSeconds() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    private static IProjectTaskEntry? FindEntry(ProjectHierarchyState state, ProjectTaskRef task) {
        // An empty MiddleId selects the major itself and an empty SmallTaskId the middle, so
        // ProjectTaskRef(majorId, Guid.Empty, Guid.Empty) addresses a major. SingleOrDefault
        // throws if an id appears twice in one list.
        var major = state.Majors.SingleOrDefault(x => x.MajorId == task.MajorId);
        if (major is null) return null;
        if (task.MiddleId == Guid.Empty) return major;
        var middle = major.Middles.SingleOrDefault(x => x.MiddleId == task.MiddleId);
        if (middle is null) return null;
        if (task.SmallTaskId == Guid.Empty) return middle;
        return middle.SmallTasks.SingleOrDefault(x => x.SmallTaskId == task.SmallTaskId);
    }

    /// <summary>L、M、Sを共通で見る。</summary>
    public static IProjectTaskEntry? EntryOf(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task) {
        return FindEntry(Read(project, steps), task);
    }

    /// <summary>今日このタスクに日報を記録したか。</summary>
    public static bool HasDailyReportToday(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task) {
        var entry = EntryOf(project, steps, task);
        if (entry?.Changes == null) return false;
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // Matches changes whose item is 日報 and whose At starts with today's local date, as written
        // by TryRecordDailyReport through AddChange.
        return entry.Changes.Any(c => c.Item == "日報" && (c.At ?? "").StartsWith(today, StringComparison.Ordinal));
    }

    /// <summary>
    /// Blank names become the placeholder （名前不明）.
    /// </summary>
    private static string Who2(string by) =>
        string.IsNullOrWhiteSpace(by) ? "（名前不明）" : by.Trim();

    private static void AddChange(IProjectTaskEntry entry, string by, string item, string before, string after) {
        before = (before ?? "").Trim();
        after = (after ?? "").Trim();
        // Values are compared after trimming. Equal values add nothing, so saving a form unchanged
        // leaves no history.
        if (string.Equals(before, after, StringComparison.Ordinal)) return;
        entry.Changes ??= new();
        entry.Changes.Add(new ProjectTaskChange {
            At = NowSeconds(), By = Who2(by), Item = item, Before = Short(before), After = Short(after)
        });
    }

    /// <summary>
    /// Example: a 75-character text keeps its first 60 characters plus …, while 60 or fewer stay
    /// whole. Length counts UTF-16 code units.
    /// </summary>
    private static string Short(string text) => text.Length <= 60 ? text : text[..60] + "…";

    private static void AddFieldChanges(IProjectTaskEntry entry, string by,
        (string Name, string Responsible, List<string> Participants, string Summary, string DueDate) before,
        (string Name, string Responsible, IEnumerable<string> Participants, string Summary, string DueDate) after) {
        AddChange(entry, by, "名前", before.Name, after.Name);
        AddChange(entry, by, "責任者", before.Responsible, after.Responsible);
        // Participants are joined with 、 before comparing, so merely reordering them counts as a
        // change.
        AddChange(entry, by, "参加者", string.Join("、", before.Participants), string.Join("、", after.Participants));
        AddChange(entry, by, "概要", before.Summary, after.Summary);
        AddChange(entry, by, "終了期日", before.DueDate, after.DueDate);
    }

    /// <summary>タスクに参考URLを登録する（http/https だけ）。</summary>
    public static bool TryAddLink(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task,
        string name, string url, string by, out string error) {
        name = (name ?? "").Trim();
        url = (url ?? "").Trim();
        var state = Read(project, steps);
        var entry = FindEntry(state, task);
        if (entry is null) { error = task.Level + "を再読込してください。"; return false; }
        if (name.Length is < 1 or > 100) {
            error = "名前は1～100文字で入れてください。"; return false;
        }
        // Only absolute http or https URIs pass. The stored form is uri.AbsoluteUri, in which Uri
        // lowercases scheme and host and adds / for an empty path.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) {
            error = "URLは http:// か https:// で始まる形で入れてください。"; return false;
        }
        entry.Links ??= new();
        if (entry.Links.Count >= LinkLimit) {
            error = $"URLは1つのタスクに{LinkLimit}件までです。"; return false;
        }
        // The clash check compares that normalized form ignoring case, so two inputs differing
        // only in host casing count as one URL.
        if (entry.Links.Any(x => string.Equals(x.Url, uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))) {
            error = "同じURLがもう登録されています。"; return false;
        }
        entry.Links.Add(new ProjectTaskLink { LinkId = Guid.NewGuid(), Name = name, Url = uri.AbsoluteUri, By = Who2(by), At = NowSeconds() });
        // The change is logged with an empty before, so AddChange always records it, shortened to
        // 60 characters.
        AddChange(entry, by, "URL登録", "", name + "（" + uri.AbsoluteUri + "）");
        Touch(state, task);
        Write(project, state);
        error = "";
        return true;
    }

    public static bool TryAddMemo(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task,
        string text, string by, out string error) {
        text = (text ?? "").Trim();
        var state = Read(project, steps);
        var entry = FindEntry(state, task);
        if (entry is null) { error = task.Level + "を再読込してください。"; return false; }
        // Memo text is limited to 1000 characters, with at most 200 memos per task. The whole text
        // goes into Memos, while the change history keeps only its first 60 characters.
        if (text.Length == 0) {
            error = "メモを書いてください。"; return false;
        }
        if (text.Length > 1000) {
            error = "メモは1000文字以内で書いてください。"; return false;
        }
        entry.Memos ??= new();
        if (entry.Memos.Count >= MemoLimit) {
            error = $"重要メモは1つのタスクに{MemoLimit}件までです。"; return false;
        }
        entry.Memos.Add(new ProjectTaskMemo { MemoId = Guid.NewGuid(), Text = text, By = Who2(by), At = NowSeconds() });
        AddChange(entry, by, "重要メモ", "", text);
        Touch(state, task);
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>日報を書いたことを、タスクの変更履歴へ残す。</summary>
    public static bool TryRecordDailyReport(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task, string subject, string by, out string error) {
        var state = Read(project, steps);
        var entry = FindEntry(state, task);
        if (entry is null) { error = task.Level + "を再読込してください。"; return false; }
        // Only a history line is stored. A blank subject becomes （件名なし）, so the after value is
        // never empty and AddChange always records it.
        AddChange(entry, by, "日報", "", string.IsNullOrWhiteSpace(subject) ? "（件名なし）" : subject.Trim());
        Touch(state, task);
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>タスクの変更履歴と状態の履歴を、新しい順にまとめる。</summary>
    public static IReadOnlyList<ProjectTaskHistoryLine> HistoryOf(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task) {
        var entry = FindEntry(Read(project, steps), task);
        if (entry is null) return Array.Empty<ProjectTaskHistoryLine>();
        // Merges field changes, which have second stamps, with state events, which have minute
        // stamps, newest first by ordinal At. A minute stamp is a prefix of the second stamps of
        // the same minute, so it sorts below them as if older. A change with an empty before shows
        // only its after text.
        return (entry.Changes ?? new()).Select(x => new ProjectTaskHistoryLine(x.At, x.By, x.Item, x.Before.Length == 0 ? x.After : x.Before + " → " + x.After))
            .Concat((entry.State?.History ?? new()).Select(x => new ProjectTaskHistoryLine(x.At, x.By, x.Kind, x.Text)))
            .OrderByDescending(x => x.At, StringComparer.Ordinal).ToList();
    }

    /// <summary>掲示板のお知らせを新しい順に返す。</summary>
    public static IReadOnlyList<ProjectBoardPost> BoardOf(ProjectData project, ProgressStepSettings steps) {
        // Newest first, by ordinal comparison of At.
        return (Read(project, steps).Board ?? new()).OrderByDescending(x => x.At, StringComparer.Ordinal).ToList();
    }

    public static bool TryPostBoard(ProjectData project, ProgressStepSettings steps, string text, string by, out string error) {
        text = (text ?? "").Trim();
        if (text.Length == 0) {
            error = "お知らせを書いてください。"; return false;
        }
        if (text.Length > 1000) {
            error = "お知らせは1000文字以内で書いてください。"; return false;
        }
        var state = Read(project, steps);
        state.Board ??= new();
        if (state.Board.Count >= BoardLimit) {
            error = $"掲示板は{BoardLimit}件までです。"; return false;
        }
        // ById takes the signed-in user key from ReadMarks, or an empty string when there is none.
        // IsMine prefers ById over the By name.
        state.Board.Add(new ProjectBoardPost { PostId = Guid.NewGuid(), Text = text, By = Who2(by), ById = ReadMarks.SignedInUserKey ?? "", At = NowSeconds() });
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>書いたお知らせの中身だけ変える（書いた日時と書いた人は変えない）。書いた本人だけが直せる。</summary>
    public static bool TryEditBoard(ProjectData project, ProgressStepSettings steps, Guid postId, string text, string by, out string error) {
        text = (text ?? "").Trim();
        if (text.Length == 0) {
            error = "お知らせを書いてください。"; return false;
        }
        if (text.Length > 1000) {
            error = "お知らせは1000文字以内で書いてください。"; return false;
        }
        var state = Read(project, steps);
        var post = (state.Board ?? new()).FirstOrDefault(x => x.PostId == postId);
        if (post is null) {
            error = "そのお知らせが見つかりません。画面を開き直してください。"; return false;
        }
        if (!CanChangeBoard(post, by)) {
            error = "自分が書いたお知らせだけ直せます。"; return false;
        }
        // Only Text and EditedAt change; ownership was checked through IsMine.
        post.Text = text;
        post.EditedAt = NowSeconds();
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>保存せずに一枚分のお知らせを作る。</summary>
    public static ProjectBoardPost NewBoardPost(string text, string by) => new() {
        PostId = Guid.NewGuid(), Text = (text ?? "").Trim(), By = Who2(by), ById = ReadMarks.SignedInUserKey ?? "", At = NowSeconds()
    };

    /// <summary>作った一枚だけを足す。同じ PostId が既にあれば足さずに成功とする。</summary>
    public static bool TryAppendBoardPost(ProjectData project, ProgressStepSettings steps, ProjectBoardPost post, out string error) {
        // post.Text is checked as given, without trimming; NewBoardPost has already trimmed it.
        if (post.Text.Length == 0) {
            error = "お知らせを書いてください。"; return false;
        }
        if (post.Text.Length > 1000) {
            error = "お知らせは1000文字以内で書いてください。"; return false;
        }
        var state = Read(project, steps);
        state.Board ??= new();
        // The PostId check comes before the limit, so a retry of an already saved post succeeds
        // even when the board is full.
        if (state.Board.Any(x => x.PostId == post.PostId)) {
            error = ""; return true;
        }
        if (state.Board.Count >= BoardLimit) {
            error = $"掲示板は{BoardLimit}件までです。"; return false;
        }
        state.Board.Add(post);
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>いまの中身が <paramref name="expectedText"/> か、直そうとしている文と同じ時だけ直す。
    /// ほかの人が先に直していたら直さない。</summary>
    public static bool TryEditBoardExpecting(ProjectData project, ProgressStepSettings steps, Guid postId, string expectedText, string text, string by, out string error) {
        var current = (Read(project, steps).Board ?? new()).FirstOrDefault(x => x.PostId == postId);
        if (current is null) {
            error = "そのお知らせは、ほかの人がもう消しています。直せません（書いた内容は残しています）。"; return false;
        }
        // Passes when the stored text still equals expectedText, or already equals the new text so
        // that a repeated request succeeds. Example: stored A, expected A, new B edits; stored B
        // then also passes; stored C is refused.
        if (!string.Equals(current.Text, expectedText, StringComparison.Ordinal)
            && !string.Equals(current.Text, text, StringComparison.Ordinal)) {
            error = "そのお知らせは、ほかの人が先に直しています。読み直してから、もう一度お試しください（書いた内容は残しています）。";
            return false;
        }
        // TryEditBoard reads the state again and does the length and ownership checks itself.
        return TryEditBoard(project, steps, postId, text, by, out error);
    }

    /// <summary>お知らせが無ければ、もう消えているものとして成功にする。</summary>
    public static bool TryDeleteBoardIfExists(ProjectData project, ProgressStepSettings steps, Guid postId, string by, out string error) {
        var state = Read(project, steps);
        // A missing board counts as empty, so the post is treated as already gone.
        if ((state.Board ?? new()).All(x => x.PostId != postId)) {
            error = ""; return true;
        }
        return TryDeleteBoard(project, steps, postId, by, out error);
    }

    public static bool TryDeleteBoard(ProjectData project, ProgressStepSettings steps, Guid postId, string by, out string error) {
        var state = Read(project, steps);
        var target = (state.Board ?? new()).FirstOrDefault(x => x.PostId == postId);
        // Removal is permanent: the post leaves the list and no history is kept.
        if (target is null) {
            error = "そのお知らせが見つかりません。画面を開き直してください。"; return false;
        }
        if (!CanChangeBoard(target, by)) {
            error = "自分が書いたお知らせだけ消せます。"; return false;
        }
        // Board cannot be null here, because target was found in it.
        state.Board!.Remove(target);
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>
    /// A blank by never owns anything, even for posts matched by ById.
    /// </summary>
    public static bool CanChangeBoard(ProjectBoardPost post, string by) =>
        post is not null && !string.IsNullOrWhiteSpace(by) && IsMine(post, by);

    public static bool IsMine(ProjectBoardPost post, string by) {
        // A post with a ById belongs to whoever is signed in under that key, and by is not
        // compared. Posts without one fall back to comparing the By name with the trimmed by.
        if (string.IsNullOrWhiteSpace(post.ById))
            return string.Equals(post.By, Who2(by), StringComparison.Ordinal);
        return string.Equals(post.ById, ReadMarks.SignedInUserKey ?? "", StringComparison.Ordinal);
    }

    /// <summary>
    /// The greatest At by ordinal order, or an empty string when there are no posts.
    /// </summary>
    public static string LatestBoardAt(ProjectData project, ProgressStepSettings steps) =>
        (Read(project, steps).Board ?? new()).Select(x => x.At).DefaultIfEmpty("").Max(StringComparer.Ordinal) ?? "";

    /// <summary>
    /// Minute precision, used for task State stamps and history events.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm");

    /// <summary>タスクの操作状態。タスクが見つからなければ null。</summary>
    public static ProjectTaskStateInfo? StateOf(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task)
        => Find(Read(project, steps), task)?.State;

    /// <summary>表示の状態。一度も変更の無いタスクは、<paramref name="createdAt"/> から7日以上たつと未着手として出す。</summary>
    public static ProjectTaskDisplayState DisplayStateOf(ProjectTaskStateInfo? state, string createdAt, DateOnly today) {
        // Priority: force completion, completion, open problem, then the not-started check. Not
        // started needs an empty LastChangedAt and a createdAt whose date part, the text before
        // the first space, parses and lies 7 or more days back. Created on day D means not started
        // from D+7, while D+6 is still normal.
        if (state is null) return ProjectTaskDisplayState.Normal;
        if (state.ForceCompleted) return ProjectTaskDisplayState.ForceCompleted;
        if (state.Completed) return ProjectTaskDisplayState.Completed;
        if (state.ProblemOpen) return ProjectTaskDisplayState.Problem;
        if (string.IsNullOrWhiteSpace(state.LastChangedAt)
            && DateOnly.TryParse((createdAt ?? "").Split(' ')[0], out var created)
            && today.DayNumber - created.DayNumber >= 7) {
            return ProjectTaskDisplayState.NotStarted;
        }
        return ProjectTaskDisplayState.Normal;
    }

    /// <summary>問題発生。その階層を「問題発生」にする。</summary>
    public static bool TryRaiseProblem(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task, string text, string by, out string error) =>
        Change(project, steps, task, out error, n => {
            // text is trimmed inside the callback, which Change runs after finding the task.
            // Completed and force-completed tasks refuse a new problem.
            text = (text ?? "").Trim();
            if (text.Length == 0) return "問題の内容を書いてください。";
            if (text.Length > BoardLimit) return "問題の内容は500文字以内で書いてください。";
            if (n.State.ForceCompleted || n.State.Completed) return "完了したタスクには問題発生を付けられません。";
            n.State.ProblemOpen = true;
            n.State.ProblemText = text;
            n.State.ProblemBy = Who(by);
            n.State.ProblemAt = Now();
            n.SetStatus("問題発生");
            n.State.History.Add(new ProjectTaskStateEvent("問題発生", text, Who(by), Now()));
            return null;
        });

    /// <summary>問題解決。記録を残して、状態は進行中に戻す（完了済みなら完了のまま）。</summary>
    public static bool TryResolveProblem(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task, string text, string by, out string error) =>
        Change(project, steps, task, out error, n => {
            text = (text ?? "").Trim();
            // ProblemText is kept after resolving; only ProblemOpen is cleared. Status returns to
            // 完了 for a completed task and to 進行中 otherwise, whatever it was before the problem.
            if (!n.State.ProblemOpen) return "解決する問題がありません。";
            if (text.Length == 0) return "どう解決したかを書いてください。";
            if (text.Length > BoardLimit) return "解決の内容は500文字以内で書いてください。";
            n.State.ProblemOpen = false;
            n.SetStatus(n.State.Completed ? "完了" : "進行中");
            n.State.History.Add(new ProjectTaskStateEvent("問題解決", text, Who(by), Now()));
            return null;
        });

    /// <summary>完了。下に終わっていないタスクがあれば断る。</summary>
    public static bool TryComplete(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task, string by, out string error) =>
        Change(project, steps, task, out error, n => {
            if (n.State.ForceCompleted) return "強制完了しています。";
            if (n.State.Completed) return "もう完了しています。";
            if (n.State.ProblemOpen) return "問題が解決していません。先に「問題解決」を押してください。";
            // Only direct children are examined. A child counts as done only through
            // State.Completed; a status or progress set by TryUpdateOperationalState does not
            // count. With five open children, the message names the first three and adds ほか.
            var open = n.Children.Where(x => !x.State.Completed).ToArray();
            if (open.Length > 0) {
                var names = string.Join("、", open.Take(3).Select(x => x.Name)) + (open.Length > 3 ? " ほか" : "");
                // The message depends on whether any open child is force-completed, which the
                // work-done action can turn into real completion.
                return open.Any(x => x.State.ForceCompleted)
                    ? "下に理由つきの強制完了が残っています（" + names + "）。このタスクの「強制完了」から「作業実完了」を押すと、正規の完了にできます。"
                    : "下のタスクが終わっていません（" + names + "）。全部が正規の「完了」になってから押せます。";
            }
            n.State.Completed = true;
            n.State.CompletedBy = Who(by);
            n.State.CompletedAt = Now();
            n.SetStatus("完了"); n.SetProgress(100);
            n.State.History.Add(new ProjectTaskStateEvent("完了", "", Who(by), Now()));
            return null;
        });

    /// <summary>強制完了。下の全てに広げて「理由つき」で印を付ける（理由は必須。あとで「復活」で戻せる印）。</summary>
    public static bool TryForceComplete(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task, string reason, string by, out string error) =>
        Change(project, steps, task, out error, n => {
            reason = (reason ?? "").Trim();
            if (reason.Length == 0) return "強制完了の理由を書いてください。";
            if (reason.Length > BoardLimit) return "理由は500文字以内で書いてください。";
            if (n.State.ForceCompleted) return "もう強制完了しています。";
            // The node and every descendant not already forced are marked with this node as root,
            // and their status, progress and Completed flag are saved for TryRevive. Descendants
            // forced earlier keep their own root and saved values.
            foreach (var x in n.SelfAndDescendants().Where(x => !x.State.ForceCompleted)) {
                x.State.BeforeForceStatus = x.Status;
                x.State.BeforeForceProgress = x.Progress;
                x.State.BeforeForceCompleted = x.State.Completed;
                x.State.ForceCompleted = true;
                x.State.ForceRootId = n.Id;
                x.State.ForceReason = reason;
                x.State.ForceBy = Who(by);
                x.State.ForceAt = Now();
                x.SetStatus("強制完了"); x.SetProgress(100);
                x.State.LastChangedAt = Now();
                x.State.History.Add(new ProjectTaskStateEvent(
                    "強制完了", ReferenceEquals(x, n) ? reason : "「" + n.Name + "」の強制完了で一緒に：" + reason, Who(by), Now()));
            }
            return null;
        });

    /// <summary>復活。この階層で押した「強制完了」を戻す（上の階層の強制完了で一緒になった物は、その上の階層でしか戻さない）。</summary>
    public static bool TryRevive(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task, string by, out string error) =>
        Change(project, steps, task, out error, n => {
            if (!n.State.ForceCompleted) return "強制完了していません。";
            // A task can be revived only from the node whose force completion marked it:
            // project-rooted marks need TryReviveProject, and parent-rooted marks need the parent.
            if (n.State.ForceRootId == project.ProjectId) return "プロジェクトの強制完了で一緒に強制完了になっています。プロジェクトの基本情報で「復活」を押してください。";
            if (n.State.ForceRootId != n.Id) return "上のタスクの強制完了で一緒に強制完了になっています。上のタスクで「復活」を押してください。";
            // Only nodes rooted here are restored, so a descendant forced earlier from its own
            // lower root stays forced. A blank saved status becomes 未着手.
            foreach (var x in n.SelfAndDescendants().Where(x => x.State.ForceCompleted && x.State.ForceRootId == n.Id)) {
                x.State.ForceCompleted = false;
                x.State.ForceRootId = Guid.Empty;
                x.SetStatus(string.IsNullOrWhiteSpace(x.State.BeforeForceStatus) ? "未着手" : x.State.BeforeForceStatus);
                x.SetProgress(x.State.BeforeForceProgress);
                x.State.Completed = x.State.BeforeForceCompleted;
                x.State.LastChangedAt = Now();
                x.State.History.Add(new ProjectTaskStateEvent("復活", ReferenceEquals(x, n) ? "" : "「" + n.Name + "」の復活で一緒に", Who(by), Now()));
            }
            return null;
        });

    /// <summary>作業実完了。L・Mタスクの下で完了していないタスク（理由つき強制完了を含む）を正規の完了にし、
    /// 取り消せるよう前の状態を控える。</summary>
    public static bool TryWorkDone(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task, string by, out string error) =>
        Change(project, steps, task, out error, n => {
            // S tasks are refused by checking the reference rather than the node.
            if (task.SmallTaskId != Guid.Empty)
                return "作業実完了は Lタスク・Mタスクだけです。";
            if (n.State.ForceCompleted) return "理由つきで強制完了しています。先に「復活」を押してください。";
            if (n.State.Completed) return "もう完了しています。";
            var who = Who(by);
            var now = Now();
            // Skip(1) leaves out the node itself. Each unfinished descendant, whether forced or
            // with an open problem, saves what TryUndoWorkDone needs and is then cleared of force
            // and problem and marked completed.
            foreach (var child in n.SelfAndDescendants().Skip(1).Where(x => !x.State.Completed)) {
                var forced = child.State.ForceCompleted
                    ? "（理由つき強制完了だった：" + child.State.ForceReason + "）" : "";
                child.State.WorkDoneRootId = n.Id;
                child.State.BeforeWorkDoneRecorded = true;
                child.State.BeforeWorkDoneStatus = child.Status;
                child.State.BeforeWorkDoneProgress = child.Progress;
                child.State.BeforeWorkDoneForceCompleted = child.State.ForceCompleted;
                child.State.BeforeWorkDoneForceRootId = child.State.ForceRootId;
                child.State.BeforeWorkDoneProblemOpen = child.State.ProblemOpen;
                child.State.ForceCompleted = false;
                child.State.ForceRootId = Guid.Empty;
                if (child.State.ProblemOpen) {
                    child.State.ProblemOpen = false;
                    child.State.History.Add(new ProjectTaskStateEvent("問題解決", "「" + n.Name + "」の作業実完了で完了にしたため", who, now));
                }
                child.State.Completed = true;
                child.State.CompletedBy = who;
                child.State.CompletedAt = now;
                child.State.CompletedByWorkDone = true;
                child.SetStatus("完了"); child.SetProgress(100);
                child.State.LastChangedAt = now;
                child.State.History.Add(new ProjectTaskStateEvent("完了", "「" + n.Name + "」の作業実完了で完了" + forced, who, now));
            }
            // The node itself is not completed; it only gets WorkDone. Since all its descendants
            // are now Completed, a following TryComplete passes its child check.
            n.State.WorkDone = true;
            n.State.WorkDoneBy = who;
            n.State.WorkDoneAt = now;
            n.State.History.Add(new ProjectTaskStateEvent("作業実完了", "下のタスクを正規の完了にした", who, now));
            return null;
        });

    /// <summary>作業実完了の取消。「作業実完了」を押した時より前の状態に戻す（このタスク自身がもう完了なら取り消せない）。</summary>
    public static bool TryUndoWorkDone(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task, string by, out string error) =>
        Change(project, steps, task, out error, n => {
            if (!n.State.WorkDone) return "作業実完了を押していません。";
            // Once the node itself is completed, the work-done action can no longer be undone.
            if (n.State.Completed) return "このタスクはもう「完了」になっています。作業実完了は取り消せません。";
            // Targets are descendants completed by this node's work-done that carry a saved
            // record.
            var targets = n.SelfAndDescendants().Skip(1)
                .Where(x => x.State.CompletedByWorkDone && x.State.WorkDoneRootId == n.Id && x.State.BeforeWorkDoneRecorded)
                .ToArray();
            // 前の状態を控える前に作業実完了になった物は、自動では戻せない。
            var unrecorded = n.SelfAndDescendants().Skip(1).Any(x => x.State.CompletedByWorkDone && !x.State.BeforeWorkDoneRecorded);
            // Refuses only when no target exists and unrecorded ones do. When some targets exist,
            // unrecorded descendants stay completed and only the targets are restored.
            if (targets.Length == 0 && unrecorded)
                return "この作業実完了は、取り消しの記録を残す前に押された物なので、自動では戻せません。";
            var who = Who(by);
            var now = Now();
            foreach (var x in targets) {
                var s = x.State;
                s.Completed = false;
                s.CompletedBy = "";
                s.CompletedAt = "";
                s.CompletedByWorkDone = false;
                s.ForceCompleted = s.BeforeWorkDoneForceCompleted;
                s.ForceRootId = s.BeforeWorkDoneForceRootId;
                s.ProblemOpen = s.BeforeWorkDoneProblemOpen;
                // A blank saved status becomes 進行中.
                x.SetStatus(string.IsNullOrWhiteSpace(s.BeforeWorkDoneStatus) ? "進行中" : s.BeforeWorkDoneStatus);
                x.SetProgress(s.BeforeWorkDoneProgress);
                s.WorkDoneRootId = Guid.Empty;
                s.BeforeWorkDoneRecorded = false;
                s.LastChangedAt = now;
                s.History.Add(new ProjectTaskStateEvent("作業実完了の取消", "「" + n.Name + "」の作業実完了を取り消したので、前の状態に戻した", who, now));
            }
            n.State.WorkDone = false;
            n.State.WorkDoneBy = "";
            n.State.WorkDoneAt = "";
            n.State.History.Add(new ProjectTaskStateEvent("作業実完了の取消", $"下のタスク{targets.Length}件を前の状態に戻した", who, now));
            return null;
        });

    /// <summary>いま選んでいるタスクの下に「強制完了」の印が残っているか。</summary>
    public static bool HasForcedDescendant(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task) {
        var n = Find(Read(project, steps), task);
        // Skip(1) ignores the node's own mark, so only marks below it count.
        return n is null ? false : n.SelfAndDescendants().Skip(1).Any(x => x.State.ForceCompleted);
    }

    /// <summary>Project全体の状態（完了・強制完了の印と履歴）。</summary>
    public static ProjectTaskStateInfo? ProjectStateOf(ProjectData project, ProgressStepSettings steps) =>
        Read(project, steps).ProjectState;

    private static IEnumerable<TaskNode> AllTasks(ProjectHierarchyState state) {
        // Every task in pre-order, major by major, deleted tasks included.
        return state.Majors.Select(TaskNode.Of).SelectMany(x => x.SelfAndDescendants());
    }

    /// <summary>Projectの完了。全部のタスクが正規の「完了」の時だけ押せる。</summary>
    public static bool TryCompleteProject(ProjectData project, ProgressStepSettings steps, string by, out string error) {
        // A project without tasks passes the open check and can be completed at once.
        var state = Read(project, steps);
        state.ProjectState ??= new();
        if (state.ProjectState.ForceCompleted) {
            error = "理由つきで強制完了しています。先に「復活」を押してください。"; return false;
        }
        if (state.ProjectState.Completed) {
            error = "もう完了しています。"; return false;
        }
        var open = AllTasks(state).Where(x => !x.State.Completed).ToArray();
        if (open.Length > 0) {
            var names = string.Join("、", open.Take(3).Select(x => x.Name)) + (open.Length > 3 ? " ほか" : "");
            error = open.Any(x => x.State.ForceCompleted)
                ? "理由つきの強制完了が残っています（" + names + "）。その上の Lタスク（Mタスク）で「作業実完了」を押すと、正規の完了にできます。"
                : "まだ終わっていないタスクがあります（" + names + "）。全部が正規の「完了」になってから押せます。"; return false;
        }
        var who = Who(by);
        var now = Now();
        state.ProjectState.Completed = true;
        state.ProjectState.CompletedBy = who;
        state.ProjectState.CompletedAt = now;
        // 完了にする前の大枠の状態を控えておく。
        state.ProjectState.BeforeForceStatus = project.Status ?? "";
        state.ProjectState.History.Add(new ProjectTaskStateEvent("完了", "", who, now));
        project.Status = "完了";
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>Projectの強制完了。下の全てに広げて理由つき印を付け、大枠も「強制完了」にする（理由は必須）。</summary>
    public static bool TryForceCompleteProject(ProjectData project, ProgressStepSettings steps, string reason, string by, out string error) {
        // The reason is checked before the state is read, so an invalid reason never costs a
        // deserialization.
        reason = (reason ?? "").Trim();
        if (reason.Length == 0) {
            error = "強制完了の理由を書いてください。"; return false;
        }
        if (reason.Length > BoardLimit) {
            error = "理由は500文字以内で書いてください。"; return false;
        }
        var state = Read(project, steps);
        state.ProjectState ??= new();
        if (state.ProjectState.ForceCompleted) {
            error = "もう強制完了しています。"; return false;
        }
        if (state.ProjectState.Completed) {
            error = "もう完了しています。"; return false;
        }
        var who = Who(by);
        var now = Now();
        // Marks every task that is neither completed nor already forced, with the project id as
        // root. Completed tasks stay as they are, which is why BeforeForceCompleted is always
        // false here. Tasks forced under a task root keep that root.
        foreach (var x in AllTasks(state).Where(x => !x.State.Completed && !x.State.ForceCompleted)) {
            x.State.BeforeForceStatus = x.Status;
            x.State.BeforeForceProgress = x.Progress;
            x.State.BeforeForceCompleted = false;
            x.State.ForceCompleted = true;
            x.State.ForceRootId = project.ProjectId;
            x.State.ForceReason = reason;
            x.State.ForceBy = who;
            x.State.ForceAt = now;
            x.SetStatus("強制完了"); x.SetProgress(100);
            x.State.LastChangedAt = now;
            x.State.History.Add(new ProjectTaskStateEvent("強制完了", "プロジェクトの強制完了で一緒に：" + reason, who, now));
        }
        state.ProjectState.ForceCompleted = true;
        state.ProjectState.ForceRootId = project.ProjectId;
        state.ProjectState.ForceReason = reason;
        state.ProjectState.ForceBy = who;
        state.ProjectState.ForceAt = now;
        state.ProjectState.BeforeForceStatus = project.Status ?? "";
        state.ProjectState.History.Add(new ProjectTaskStateEvent("強制完了", reason, who, now));
        project.Status = "強制完了";
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>Projectの復活。一緒に強制完了になっていた物と大枠を元に戻す。</summary>
    public static bool TryReviveProject(ProjectData project, ProgressStepSettings steps, string by, out string error) {
        // Only project-rooted tasks are restored, and the project's Completed flag is left as it
        // is.
        var state = Read(project, steps);
        if (state.ProjectState?.ForceCompleted != true) {
            error = "強制完了していません。"; return false;
        }
        var who = Who(by);
        var now = Now();
        foreach (var x in AllTasks(state).Where(x => x.State.ForceCompleted && x.State.ForceRootId == project.ProjectId)) {
            x.State.ForceCompleted = false;
            x.State.ForceRootId = Guid.Empty;
            x.SetStatus(string.IsNullOrWhiteSpace(x.State.BeforeForceStatus) ? "未着手" : x.State.BeforeForceStatus);
            x.SetProgress(x.State.BeforeForceProgress);
            x.State.Completed = x.State.BeforeForceCompleted;
            x.State.LastChangedAt = now;
            x.State.History.Add(new ProjectTaskStateEvent("復活", "プロジェクトの復活で一緒に", who, now));
        }
        state.ProjectState.ForceCompleted = false;
        state.ProjectState.ForceRootId = Guid.Empty;
        state.ProjectState.History.Add(new ProjectTaskStateEvent("復活", "", who, now));
        // The saved status comes back unless it is empty or contains 完了, in which case Status
        // becomes empty. A saved 進行中 gives 進行中, while a saved 強制完了 gives an empty string.
        project.Status = state.ProjectState.BeforeForceStatus is { Length: > 0 } b && !b.Contains("完了", StringComparison.Ordinal) ? b : "";
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>親が強制完了していて下に足せない時の理由。足せる時は null。</summary>
    public static string? AddBlockedReason(ProjectData project, ProgressStepSettings steps, ProjectTaskRef parent) {
        // Checks only the given node's own mark, not the project's.
        var n = Find(Read(project, steps), parent);
        return n?.State.ForceCompleted == true ? "「" + n.Name + "」は強制完了しているため、下に新しく足せません。" : null;
    }

    /// <summary>タスクの最終変更時刻を今にする。</summary>
    internal static void Touch(ProjectHierarchyState state, ProjectTaskRef task) {
        // A reference that matches nothing is ignored without error. Wrapping the entry in a node
        // also creates its State if it had none.
        var n = Find(state, task);
        if (n is not null) n.State.LastChangedAt = Now();
    }

    /// <summary>
    /// Same placeholder rule as Who2.
    /// </summary>
    private static string Who(string by) =>
        string.IsNullOrWhiteSpace(by) ? "（名前不明）" : by.Trim();

    /// <summary>印をつけて記録を取る（どの階層も共有の流れ）。<paramref name="apply"/> は条件に合わない時は文を、合えば null を返す。</summary>
    private static bool Change(ProjectData project, ProgressStepSettings steps, ProjectTaskRef task, out string error, Func<TaskNode, string?> apply) {
        // On refusal nothing is written, so any change to the state from Read is dropped; the
        // callbacks here check before they mutate anyway. On success the target's LastChangedAt is
        // refreshed and Write stamps UpdatedAt.
        var state = Read(project, steps);
        var n = Find(state, task);
        if (n is null) { error = task.Level + "を再読込してください。"; return false; }
        var message = apply(n);
        if (message != null) {
            error = message;
            return false;
        }
        n.State.LastChangedAt = Now();
        Write(project, state);
        error = "";
        return true;
    }

    /// <summary>
    /// Same id rules as FindEntry, returning a TaskNode so state changes can treat all three levels
    /// alike.
    /// </summary>
    private static TaskNode? Find(ProjectHierarchyState state, ProjectTaskRef task) {
        var major = state.Majors.SingleOrDefault(x => x.MajorId == task.MajorId);
        if (major is null) return null;
        if (task.MiddleId == Guid.Empty) return TaskNode.Of(major);
        var middle = major.Middles.SingleOrDefault(x => x.MiddleId == task.MiddleId);
        if (middle is null) return null;
        if (task.SmallTaskId == Guid.Empty) return TaskNode.Of(middle);
        var small = middle.SmallTasks.SingleOrDefault(x => x.SmallTaskId == task.SmallTaskId);
        return small is null ? null : TaskNode.Of(small);
    }
}
