/*
 * Persists task creation, assignment handoffs and task interactions as JSON files: each operation
 * loads the whole file inside a lock, changes it in memory and writes it back.
 * TaskAssignmentLedgerStore owns one ledger file. The task-creation and handoff repositories each
 * build their own store from the same path receipt. Because the lock object is looked up by ledger
 * path, their read-modify-write cycles on one ledger run one at a time within the process. Every
 * write method first looks up its operation id and answers Replayed or Conflict by intent
 * fingerprint before any state checks, while the interaction repository keeps a separate list file
 * under its own lock.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Tasks;

namespace ProgressBoard.Application.Tasks;

internal sealed class TaskAssignmentLedgerStore
{
    /// <summary>
    /// Lock objects shared by every store in the process, keyed by ledger path ignoring case, so
    /// two stores built for the same file hand out the same Gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly ProjectTaskAssignmentPathReceipt receipt;
    /// <summary>
    /// Callers must hold this lock across Load and Save, since neither of those methods takes it.
    /// </summary>
    internal object Gate => Gates.GetOrAdd(receipt.LedgerPath, _ => new object());
    public TaskAssignmentLedgerStore(ProjectTaskAssignmentPathReceipt receipt)
    {
        this.receipt = receipt;
        var full = Path.GetFullPath(receipt.LedgerPath);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(receipt.CanonicalProjectRoot));
        // The ledger must sit strictly below the project root, because a separator is appended to
        // the trimmed root: with root C:\p, the path C:\p2\ledger.json is rejected, and so is C:\p
        // itself.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Ledger escaped root.");
    }
    /// <summary>
    /// A missing file yields an empty document, so the first write starts from nothing; a file
    /// whose JSON is the literal null throws InvalidDataException rather than loading as empty.
    /// </summary>
    internal TaskAssignmentLedgerDocument Load() => System.IO.File.Exists(receipt.LedgerPath) ? JsonSerializer.Deserialize<TaskAssignmentLedgerDocument>(System.IO.File.ReadAllText(receipt.LedgerPath), Options) ?? throw new InvalidDataException("ledger") : new();
    internal void Save(TaskAssignmentLedgerDocument doc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(receipt.LedgerPath)!);
        // A fresh name on each call keeps temporary files from colliding; the finally block below
        // deletes the file if Replace or Move did not consume it.
        var temporary = receipt.LedgerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The temporary file is flushed to disk before it replaces the ledger, so a crash leaves
        // either the old or the new ledger whole. System.IO.File.Replace keeps the prior ledger as the
        // backup file; System.IO.File.Move is used only for the first write, when there is nothing to
        // replace.
        try { System.IO.File.WriteAllText(temporary, JsonSerializer.Serialize(doc, Options), new UTF8Encoding(false)); using (var s = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) s.Flush(true); if (System.IO.File.Exists(receipt.LedgerPath)) System.IO.File.Replace(temporary, receipt.LedgerPath, receipt.BackupPath, true); else System.IO.File.Move(temporary, receipt.LedgerPath); }
        finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
    }
}

/// <summary>
/// Creates tasks in the ledger once per tenant and operation id, and reads back who requested each
/// task and who first received it.
/// </summary>
public sealed class JsonTaskAssignmentAtomicRepository : ITaskAtomicRepository, ITaskCreationAssignmentProjectionReader
{
    private readonly TaskAssignmentLedgerStore store;
    public JsonTaskAssignmentAtomicRepository(ProjectTaskAssignmentPathReceipt receipt) => store = new(receipt);
    public Task<CreateTaskStoreReceipt> CreateAsync(TaskIdReservationKey key, TaskAggregate task, MiddleTaskAuthorityReceipt authority, CancellationToken ct)
    {
        lock (store.Gate)
        {
            ct.ThrowIfCancellationRequested();
            var doc = store.Load();
            // Idempotency lookup: a task row keeps the tenant and operation id that created it,
            // and SingleOrDefault throws if the ledger ever holds two rows for one pair.
            var existing = doc.Tasks.SingleOrDefault(x => x.TenantId == key.TenantId && x.CreateOperationId == key.OperationId);
            // A repeat with the same intent fingerprint is answered as Replayed from the stored
            // row, and one with a different fingerprint as Conflict; neither case writes anything.
            if (existing is not null) return Task.FromResult(Receipt(existing, authority, existing.CreateIntentFingerprint == key.IntentFingerprint ? CreateTaskStoreOutcome.Replayed : CreateTaskStoreOutcome.Conflict, key));
            // Nothing is written when the task id already exists in that tenant and project, or
            // when the task's tenant, project or middle id disagrees with the key or the authority
            // receipt. The conflict receipt is then built from the rejected aggregate.
            if (doc.Tasks.Any(x => x.TenantId == task.TenantId && x.ProjectId == task.ProjectId && x.TaskId == task.TaskId) || task.TenantId != key.TenantId || task.ProjectId != authority.ProjectId || task.MiddleId != authority.MiddleId)
                return Task.FromResult(Receipt(task, authority, CreateTaskStoreOutcome.Conflict, key));
            // The primary assignee is passed twice, and the row's version argument is 1.
            var row = new TaskAssignmentRow(task.TenantId, task.ProjectId, task.MajorId, task.MiddleId, task.TaskId, task.CreatedBy, task.PrimaryAssignee, task.PrimaryAssignee, task.CoAssignees.ToArray(), new(1), key.OperationId, key.IntentFingerprint, task.CreatedAtUtc);
            // The row is added and the whole ledger is saved while the gate is held, so no other
            // store on this path can slip in between the duplicate checks and the write.
            doc.Tasks.Add(row); store.Save(doc);
            return Task.FromResult(Receipt(row, authority, CreateTaskStoreOutcome.Committed, key));
        }
    }
    /// <summary>
    /// Read-only form of the replay lookup in CreateAsync: it returns null when the tenant has no
    /// task for that operation id, and otherwise Replayed or Conflict by fingerprint.
    /// </summary>
    public Task<CreateTaskStoreReceipt?> FindAsync(TaskIdReservationKey key, MiddleTaskAuthorityReceipt authority, CancellationToken ct)
    {
        lock (store.Gate) { ct.ThrowIfCancellationRequested(); var existing = store.Load().Tasks.SingleOrDefault(x => x.TenantId == key.TenantId && x.CreateOperationId == key.OperationId); return Task.FromResult(existing is null ? null : Receipt(existing, authority, existing.CreateIntentFingerprint == key.IntentFingerprint ? CreateTaskStoreOutcome.Replayed : CreateTaskStoreOutcome.Conflict, key)); }
    }
    public Task<TaskCreationAssignmentProjection?> ReadAsync(TenantId tenant, ResourceId project, ResourceId task, CancellationToken ct)
    {
        // The projection's version is fixed at 1 and its last flag at true. The assignee returned
        // is the initial one, which ResolveAsync never rewrites.
        lock (store.Gate) { ct.ThrowIfCancellationRequested(); var row = store.Load().Tasks.SingleOrDefault(x => x.TenantId == tenant && x.ProjectId == project && x.TaskId == task); return Task.FromResult(row is null ? null : new TaskCreationAssignmentProjection(tenant, project, task, row.RequesterUserId, row.InitialAssigneeUserId, new(1), true)); }
    }
    /// <summary>
    /// Receipt for a stored row: the middle version goes from the authority's value to one more (4
    /// becomes 5), and the second count is one plus the number of co-assignees, so two co-assignees
    /// give 3.
    /// </summary>
    private static CreateTaskStoreReceipt Receipt(TaskAssignmentRow row, MiddleTaskAuthorityReceipt a, CreateTaskStoreOutcome outcome, TaskIdReservationKey k) => new(outcome, row.TenantId, row.ProjectId, row.MajorId, row.MiddleId, row.TaskId, a.MiddleVersion, new(a.MiddleVersion.Value + 1), new(1), k.OperationId, k.IntentFingerprint, 1, 1 + row.CoAssigneeUserIds.Length, 1, 1, 0, 0, 0, 0);
    /// <summary>
    /// Receipt for an aggregate that was not stored, used only for conflicts, so every count is
    /// zero.
    /// </summary>
    private static CreateTaskStoreReceipt Receipt(TaskAggregate row, MiddleTaskAuthorityReceipt a, CreateTaskStoreOutcome outcome, TaskIdReservationKey k) => new(outcome, row.TenantId, row.ProjectId, row.MajorId, row.MiddleId, row.TaskId, a.MiddleVersion, new(a.MiddleVersion.Value + 1), new(1), k.OperationId, k.IntentFingerprint, 0, 0, 0, 0, 0, 0, 0, 0);
}

/// <summary>
/// Proposes and resolves hand-offs of a task's current assignee, using the task row's assignment
/// version as the optimistic concurrency check.
/// </summary>
public sealed class JsonTaskAssignmentHandoffAtomicRepository : ITaskAssignmentHandoffAtomicRepository, ITaskAssignmentHandoffProjectionReader
{
    private readonly TaskAssignmentLedgerStore store;
    public JsonTaskAssignmentHandoffAtomicRepository(ProjectTaskAssignmentPathReceipt receipt) => store = new(receipt);
    public Task<TaskAssignmentHandoffStoreReceipt> ProposeAsync(ProposeTaskAssignmentHandoff c, CancellationToken ct)
    {
        lock (store.Gate) { ct.ThrowIfCancellationRequested(); var d = store.Load();
            // Operation ids are looked up across all handoff rows, so proposals and resolutions
            // share one replay space. After a resolve, the row carries the resolver's operation id
            // and fingerprint, and that is what a replayed resolve matches.
            var old = d.Handoffs.SingleOrDefault(x => x.TenantId == c.TenantId && x.OperationId == c.OperationId);
            if (old is not null) return Task.FromResult(R(old, old.IntentFingerprint == c.IntentFingerprint ? TaskAssignmentHandoffStoreOutcome.Replayed : TaskAssignmentHandoffStoreOutcome.Conflict, c.OperationId, c.IntentFingerprint));
            var task = d.Tasks.SingleOrDefault(x => x.TenantId == c.TenantId && x.ProjectId == c.ProjectId && x.TaskId == c.TaskId);
            // A proposal needs an existing task, an actor who is its current assignee or its
            // requester, the expected assignment version, and a proposed assignee that is set and
            // differs from the current one. Any failure returns Conflict with an empty handoff id
            // and writes nothing.
            if (task is null || (task.CurrentAssigneeUserId != c.ActorUserId && task.RequesterUserId != c.ActorUserId) || task.AssignmentVersion != c.ExpectedAssignmentVersion || c.ProposedAssigneeUserId.IsNone || c.ProposedAssigneeUserId == task.CurrentAssigneeUserId)
                return Task.FromResult(new TaskAssignmentHandoffStoreReceipt(TaskAssignmentHandoffStoreOutcome.Conflict, Guid.Empty, c.ExpectedAssignmentVersion, c.OperationId, c.IntentFingerprint));
            // The pending row records the current assignee as both previous and current and pins
            // the task's version; the task row stays unchanged until acceptance.
            var h = new TaskAssignmentHandoffRow(Guid.NewGuid(), c.TenantId, c.ProjectId, c.TaskId, task.CurrentAssigneeUserId, c.ProposedAssigneeUserId, task.CurrentAssigneeUserId, task.AssignmentVersion, TaskAssignmentHandoffProjectionState.Pending, c.OperationId, c.IntentFingerprint, c.ActorUserId, c.AtUtc);
            d.Handoffs.Add(h); store.Save(d); return Task.FromResult(R(h, TaskAssignmentHandoffStoreOutcome.Committed, c.OperationId, c.IntentFingerprint));
        }
    }
    public Task<TaskAssignmentHandoffStoreReceipt> ResolveAsync(ResolveTaskAssignmentHandoff c, CancellationToken ct)
    {
        lock (store.Gate) { ct.ThrowIfCancellationRequested(); var d = store.Load();
            var old = d.Handoffs.SingleOrDefault(x => x.TenantId == c.TenantId && x.OperationId == c.OperationId);
            if (old is not null) return Task.FromResult(R(old, old.IntentFingerprint == c.IntentFingerprint ? TaskAssignmentHandoffStoreOutcome.Replayed : TaskAssignmentHandoffStoreOutcome.Conflict, c.OperationId, c.IntentFingerprint));
            int i = d.Handoffs.FindIndex(x => x.HandoffId == c.HandoffId && x.TenantId == c.TenantId && x.ProjectId == c.ProjectId && x.TaskId == c.TaskId);
            var task = d.Tasks.SingleOrDefault(x => x.TenantId == c.TenantId && x.ProjectId == c.ProjectId && x.TaskId == c.TaskId);
            // Only the proposed assignee may resolve, only while the row is Pending, and only
            // while both the caller's expected version and the version pinned at proposal still
            // equal the task's version. For example, a handoff pinned at 3 cannot resolve once
            // another accepted handoff has moved the task to 4.
            if (i < 0 || task is null || d.Handoffs[i].State != TaskAssignmentHandoffProjectionState.Pending || d.Handoffs[i].ProposedAssigneeUserId != c.ActorUserId || task.AssignmentVersion != c.ExpectedAssignmentVersion || d.Handoffs[i].AssignmentVersion != task.AssignmentVersion)
                return Task.FromResult(new TaskAssignmentHandoffStoreReceipt(TaskAssignmentHandoffStoreOutcome.Conflict, c.HandoffId, c.ExpectedAssignmentVersion, c.OperationId, c.IntentFingerprint));
            var h = d.Handoffs[i]; bool accept = c.Decision == TaskAssignmentHandoffDecision.Accept;
            // Accepting at version 3 moves both task and handoff to 4 with the proposed assignee;
            // rejecting keeps 3 and puts the previous assignee back on the handoff row only.
            var next = accept ? new EntityVersion(task.AssignmentVersion.Value + 1) : task.AssignmentVersion;
            var assignee = accept ? h.ProposedAssigneeUserId : h.PreviousAssigneeUserId;
            d.Handoffs[i] = h with { CurrentAssigneeUserId = assignee, AssignmentVersion = next, State = accept ? TaskAssignmentHandoffProjectionState.Accepted : TaskAssignmentHandoffProjectionState.Rejected, OperationId = c.OperationId, IntentFingerprint = c.IntentFingerprint, ActorUserId = c.ActorUserId, AtUtc = c.AtUtc };
            // IndexOf matches by record value, and task was read from this same list, so the
            // element is found.
            if (accept) { int ti = d.Tasks.IndexOf(task); d.Tasks[ti] = task with { CurrentAssigneeUserId = assignee, AssignmentVersion = next }; }
            // The saved handoff row, not the task row, supplies the receipt's version.
            store.Save(d); return Task.FromResult(R(d.Handoffs[i], TaskAssignmentHandoffStoreOutcome.Committed, c.OperationId, c.IntentFingerprint));
        }
    }
    /// <summary>
    /// Returns every handoff for the task in ledger order, pending and resolved alike; an unknown
    /// task gives an empty array rather than null.
    /// </summary>
    public Task<IReadOnlyList<TaskAssignmentHandoffProjection>> ReadAsync(TenantId tenant, ResourceId project, ResourceId task, CancellationToken ct)
    { lock (store.Gate) { ct.ThrowIfCancellationRequested(); return Task.FromResult<IReadOnlyList<TaskAssignmentHandoffProjection>>(store.Load().Handoffs.Where(x => x.TenantId == tenant && x.ProjectId == project && x.TaskId == task).Select(x => new TaskAssignmentHandoffProjection(tenant, project, task, x.PreviousAssigneeUserId, x.CurrentAssigneeUserId, x.AssignmentVersion, x.State, true)).ToArray()); } }
    private static TaskAssignmentHandoffStoreReceipt R(TaskAssignmentHandoffRow x, TaskAssignmentHandoffStoreOutcome o, OperationId op, string intent) => new(o, x.HandoffId, x.AssignmentVersion, op, intent);
}

/// <summary>
/// Atomic private repository for the request, read, reply, and evidence-completion interaction lifecycle.
/// </summary>
public sealed class JsonTaskInteractionAtomicRepository(string path) : ITaskInteractionAtomicRepository
{
    /// <summary>
    /// Each instance has its own gate and file path, and WriteCount counts only the commits made
    /// through this instance.
    /// </summary>
    private readonly string path = System.IO.Path.GetFullPath(path);
    public int WriteCount { get; private set; }
    private readonly object gate = new();
    private static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true };

    public TaskInteractionSnapshot Read(TenantId tenant, ResourceId project, ResourceId task)
    {
        // When the task has no interaction yet, SingleOrDefault returns the type's default.
        lock (gate) return Load().SingleOrDefault(x => x.TenantId == tenant && x.ProjectId == project && x.TaskId == task);
    }
    public Task<TaskInteractionStoreReceipt> ExecuteAsync(TaskInteractionCommandKey key, TaskInteractionRequest command, TaskInteractionAuthorityReceipt authority, DateTimeOffset now, CancellationToken ct)
    {
        lock (gate)
        {
            ct.ThrowIfCancellationRequested();
            var all = Load(); int index = all.FindIndex(x => x.TenantId == key.TenantId && x.ProjectId == command.ProjectScope.Project && x.TaskId == command.TaskId);
            // A task with no stored snapshot starts at version 0 and state None, with the
            // authority's requester and assignee and no events; it joins the list only if the
            // command commits.
            var current = index >= 0 ? all[index] : new TaskInteractionSnapshot(key.TenantId, command.ProjectScope.Project, command.TaskId, new(0), TaskInteractionState.None, authority.RequesterUserId, authority.AssigneeUserId, Array.Empty<TaskInteractionEvent>());
            // Replays are looked up only among this task's events, so an operation id reused on
            // another task is not found here.
            var replay = current.Events.SingleOrDefault(x => x.OperationId == key.OperationId);
            // A replay returns the current snapshot, which may already hold later events, with the
            // same 1 and 1 counts as a commit; a fingerprint mismatch returns Conflict with zero
            // counts.
            if (replay is not null) return Task.FromResult(replay.IntentFingerprint == key.IntentFingerprint ? new TaskInteractionStoreReceipt(TaskInteractionStoreOutcome.Replayed, current, key.OperationId, key.IntentFingerprint, 1, 1) : new TaskInteractionStoreReceipt(TaskInteractionStoreOutcome.Conflict, current, key.OperationId, key.IntentFingerprint, 0, 0));
            // Optimistic check: the version the screen expected, and the version and state the
            // caller read, must still hold. Otherwise nothing is written.
            if (current.Version != command.ExpectedVersion || current.Version != authority.InteractionVersion || current.State != authority.State) return Task.FromResult(new TaskInteractionStoreReceipt(TaskInteractionStoreOutcome.Conflict, current, key.OperationId, key.IntentFingerprint, 0, 0));
            // Each command kind maps to one target state without checking the current state; an
            // unlisted kind keeps the state but still appends an event and raises the version.
            var next = command.Kind switch { TaskInteractionCommandKind.Request => TaskInteractionState.Requested, TaskInteractionCommandKind.MarkRead => TaskInteractionState.Read, TaskInteractionCommandKind.Reply => TaskInteractionState.Replied, TaskInteractionCommandKind.CompleteWithEvidence => TaskInteractionState.Completed, _ => current.State };
            // Events are numbered from 1 in step with the version: a snapshot at version 2 with
            // two events gets event 3 and becomes version 3.
            var e = new TaskInteractionEvent(current.Events.Count + 1, command.Kind, key.ActorUserId, command.TargetUserId, now, command.Summary, command.ArtifactReference, key.OperationId, key.IntentFingerprint);
            var item = current with { Version = new(current.Version.Value + 1), State = next, Events = current.Events.Append(e).ToArray() };
            if (index < 0) all.Add(item); else all[index] = item;
            Save(all); WriteCount++; return Task.FromResult(new TaskInteractionStoreReceipt(TaskInteractionStoreOutcome.Committed, item, key.OperationId, key.IntentFingerprint, 1, 1));
        }
    }
    /// <summary>
    /// A missing file and a JSON null both load as an empty list, and reading uses the default
    /// serializer options.
    /// </summary>
    private List<TaskInteractionSnapshot> Load() => System.IO.File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<List<TaskInteractionSnapshot>>(System.IO.File.ReadAllText(path)) ?? [] : [];
    private void Save(List<TaskInteractionSnapshot> all)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(all, Options), new System.Text.UTF8Encoding(false));
            using (var s = new System.IO.FileStream(tmp, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None)) s.Flush(true);
            // This follows the same temporary-file sequence as the ledger store, keeping the prior
            // file beside the list as the path plus .previous.
            if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, path + ".previous", true); else System.IO.File.Move(tmp, path);
        }
        finally { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
    }
}
