/*
 * Creates an internal task under a parent item in one tenant's project, reporting most failures as
 * result records with fixed codes rather than exceptions. A call passes request and session
 * checks, a capability check, then reads and verifies the parent's authority receipt and every
 * assignee at one clock instant. A fingerprint of the request and the parent's responsibility
 * joins the operation ID in the reservation key, which reserves a task ID before an atomic
 * repository write. That write's receipt must match the expected rows and versions exactly. A
 * parent version that differs from the expected one sends the call down a replay path that looks
 * up an earlier stored create. The monotonic clock is a separate, lock-guarded time source whose
 * returned values never decrease.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Tasks;

namespace ProgressBoard.Application.Tasks;

/// <summary>
/// The Unknown result carries the operation ID under which a create may already have been stored.
/// </summary>
public sealed record CreateTaskConflict(string Code) : CreateTaskResult;
public sealed record CreateTaskUnavailable(string Code) : CreateTaskResult;
public sealed record CreateTaskOutcomeUnknown(string Code, OperationId OperationId) : CreateTaskResult;
public sealed record CreateTaskCancelled(string Code) : CreateTaskResult;

public sealed class CreateTaskService
{
    private readonly ICapabilityAuthorizer auth;
    private readonly IMiddleTaskAuthoritySource source;
    private readonly ITaskCreationAuthorityVerifier verifier;
    private readonly ITaskIdReservationStore ids;
    private readonly ITaskAtomicRepository repo;
    /// <summary>
    /// Falls back to DateTimeOffset.UtcNow when the constructor gets null.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;

    public CreateTaskService(
        ICapabilityAuthorizer auth,
        IMiddleTaskAuthoritySource source,
        ITaskCreationAuthorityVerifier verifier,
        ITaskIdReservationStore ids,
        ITaskAtomicRepository repo,
        Func<DateTimeOffset>? clock = null) =>
        (this.auth, this.source, this.verifier, this.ids, this.repo, this.clock) =
        (auth, source, verifier, ids, repo, clock ?? (() => DateTimeOffset.UtcNow));

    public async Task<CreateTaskResult> ExecuteAsync(CreateTaskRequest q, CancellationToken ct)
    {
        // A token that is already cancelled returns before any check or dependency call.
        if (ct.IsCancellationRequested) return Cancelled();
        // The scope's project must be the resource itself, so authorization is asked for the
        // project as a whole and within the session's own tenant.
        if (q is null || q.Session is null || !q.Session.IsUsable || !q.ProjectScope.IsComplete ||
            q.Session.Tenant != q.ProjectScope.Tenant || q.ProjectScope.Project != q.ProjectScope.Resource ||
            q.MiddleId.IsNone || !q.OperationId.IsValid)
            return Denied();
        AuthorizationDecision d;
        // Any exception from the authorizer is reported as unavailable, not as denied.
        try { d = auth.Authorize(q.Session, q.ProjectScope, "Task.Create"); }
        catch { return Unavailable(); }
        if (!d.Allowed) return Denied();
        // External orders get a distinct result naming another flow, and any kind other than
        // Internal is invalid.
        if (q.Kind == TaskKind.ExternalOrder)
            return new CreateTaskRequiresExternalOrderFlow("TASK_EXTERNAL_ORDER_FLOW_REQUIRED");
        if (q.Kind != TaskKind.Internal) return Invalid();

        MiddleTaskAuthorityReceipt middle;
        // Cancellation during the read is reported as cancelled, and any other failure as
        // unavailable.
        try { middle = await source.ReadAsync(q.Session.Tenant, q.ProjectScope.Project, q.MiddleId, ct); }
        catch (OperationCanceledException) { return Cancelled(); }
        catch { return Unavailable(); }
        // Cancellation is checked again after the read, before any reservation or write.
        if (ct.IsCancellationRequested) return Cancelled();
        // A single timestamp is shared by every Verify call below.
        var now = clock();
        try
        {
            // The parent must verify, be active and writable, and have exactly one accepted
            // responsible who is the caller. Assignees must verify and be active, and co-assignees
            // must be distinct and exclude the primary.
            if (middle is null || !verifier.Verify(middle, q.Session.Tenant, q.ProjectScope.Project, q.MiddleId, now) ||
                !middle.IsActive || !middle.CanCreate ||
                middle.AcceptedResponsibleCount != 1 || middle.AcceptedResponsibleUserId != q.Session.User ||
                middle.ResponsibilityVersion.Value < 1L || string.IsNullOrWhiteSpace(middle.ResponsibilityFingerprint) ||
                q.PrimaryAssignee is null || q.CoAssignees is null ||
                !verifier.Verify(q.PrimaryAssignee, q.Session.Tenant, q.ProjectScope.Project, q.PrimaryAssignee.UserId, now) || !q.PrimaryAssignee.IsActive ||
                q.CoAssignees.Any(x => x is null || !verifier.Verify(x, q.Session.Tenant, q.ProjectScope.Project, x.UserId, now) || !x.IsActive) ||
                q.CoAssignees.Select(x => x.UserId).Any(x => x == q.PrimaryAssignee!.UserId) ||
                q.CoAssignees.Select(x => x.UserId).Distinct().Count() != q.CoAssignees.Count) return Invalid();
        }
        catch { return Invalid(); }
        // Because the fingerprint sits in the reservation key, reusing an operation ID with
        // different content cannot match an earlier reservation.
        var intent = Intent(q, middle);
        var key = new TaskIdReservationKey(q.Session.Tenant, q.Session.User, "Task.Create", q.OperationId, intent);
        // The parent must still be at the expected version, unless a create already stored under
        // this operation ID is what moved it on; that create is replayed from its receipt.
        if (middle.MiddleVersion != q.ExpectedMiddleVersion)
        {
            CreateTaskStoreReceipt? done;
            // The lookup passes the parent as it stood at the expected version. For example, if 4
            // is expected and the parent is now at 5, a receipt from this operation must show
            // previous version 4 and new version 5.
            try { done = await repo.FindAsync(key, middle with { MiddleVersion = q.ExpectedMiddleVersion }, ct); }
            catch { return Unavailable(); }
            // No receipt means the request is invalid. A stored conflict stays a conflict, and a
            // receipt that fails the exact match is reported as unknown.
            return done is null ? Invalid() : done.Outcome == CreateTaskStoreOutcome.Conflict ? Conflict()
                : Exact(done, q, middle with { MiddleVersion = q.ExpectedMiddleVersion }, done.TaskId, intent) ? new CreateTaskReady(done.TaskId, done.TaskVersion) : Unknown(q.OperationId);
        }
        TaskIdReservation reservation;
        // Reservation failures are reported as unavailable, since nothing has been written yet.
        try { reservation = await ids.ReserveAsync(key, ct); }
        catch { return Unavailable(); }
        // The reservation must return an ID and echo the same fingerprint; otherwise the result is
        // a conflict.
        if (reservation.Outcome == TaskIdReservationOutcome.Conflict || reservation.TaskId.IsNone || reservation.IntentFingerprint != intent)
            return Conflict();
        TaskAggregate task;
        try
        {
            // The creation time comes from the reservation rather than the clock. Exceptions from
            // the constructor count as invalid input.
            task = new TaskAggregate(q.Session.Tenant, q.ProjectScope.Project, middle.MajorId, q.MiddleId, reservation.TaskId,
                q.Title, q.Content, q.Kind, q.PrimaryAssignee.UserId, q.CoAssignees.Select(x => x.UserId), q.DueAtUtc,
                q.Session.User, reservation.CreatedAtUtc, q.OperationId);
        }
        catch { return Invalid(); }
        CreateTaskStoreReceipt receipt;
        // An exception here leaves the commit state unknown, so the operation ID is returned
        // instead of unavailable.
        try { receipt = await repo.CreateAsync(key, task, middle, ct); }
        catch { return Unknown(q.OperationId); }
        if (receipt.Outcome == CreateTaskStoreOutcome.Conflict) return Conflict();
        if (receipt.Outcome == CreateTaskStoreOutcome.Unavailable) return Unavailable();
        return Exact(receipt, q, middle, task.TaskId, intent) ? new CreateTaskReady(task.TaskId, receipt.TaskVersion) : Unknown(q.OperationId);
    }

    /// <summary>
    /// Accepts only Committed or Replayed receipts that name the same tenant, project, parent,
    /// task, operation and intent, advance the parent by exactly one version and create task
    /// version 1. For example, two co-assignees require three assignment rows, and any external
    /// order, ACL, calendar or AI decision row fails the match.
    /// </summary>
    private static bool Exact(CreateTaskStoreReceipt r, CreateTaskRequest q, MiddleTaskAuthorityReceipt m, ResourceId task, string i) =>
        r.Outcome is CreateTaskStoreOutcome.Committed or CreateTaskStoreOutcome.Replayed &&
        r.TenantId == q.Session.Tenant && r.ProjectId == q.ProjectScope.Project && r.MajorId == m.MajorId &&
        r.MiddleId == q.MiddleId && r.TaskId == task && r.PreviousMiddleVersion == m.MiddleVersion &&
        r.NewMiddleVersion.Value == m.MiddleVersion.Value + 1L && r.TaskVersion.Value == 1L &&
        r.OperationId == q.OperationId && r.IntentFingerprint == i &&
        r.TaskRows == 1 && r.AssignmentRows == 1 + q.CoAssignees.Count && r.TaskEvents == 1 &&
        r.MiddleUpdateRows == 1 && r.ExternalOrderRows == 0 && r.AclRows == 0 &&
        r.CalendarRows == 0 && r.AiDecisionRows == 0;

    /// <summary>
    /// Hashes the request and the parent's responsibility into one fingerprint. The parent's own
    /// fingerprint is left out, because the create itself changes it before a retry reads it again.
    /// Co-assignees are sorted by user ID first, so listing them in another order still yields the
    /// same intent.
    /// </summary>
    private static string Intent(CreateTaskRequest q, MiddleTaskAuthorityReceipt m) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = "nws/task-create/v1",
            tenant = q.Session.Tenant.ToString(),
            project = q.ProjectScope.Project.ToString(),
            middle = q.MiddleId.ToString(),
            actor = q.Session.User.ToString(),
            operation = q.OperationId.ToString(),
            kind = q.Kind,
            title = q.Title,
            content = q.Content,
            primary = q.PrimaryAssignee,
            co = q.CoAssignees.OrderBy(x => x.UserId.ToString()).ToArray(),
            due = q.DueAtUtc,
            expected = q.ExpectedMiddleVersion.Value,
            responsibilityVersion = m.ResponsibilityVersion.Value,
            responsibilitySha = m.ResponsibilityFingerprint
        })));

    /// <summary>
    /// Each result carries a fixed code string, and only Unknown also carries the operation ID.
    /// </summary>
    private static CreateTaskDenied Denied() => new("TASK_DENIED");
    private static CreateTaskInvalid Invalid() => new("TASK_INVALID");
    private static CreateTaskConflict Conflict() => new("TASK_CONFLICT");
    private static CreateTaskUnavailable Unavailable() => new("TASK_UNAVAILABLE");
    private static CreateTaskOutcomeUnknown Unknown(OperationId op) => new("TASK_OUTCOME_UNKNOWN", op);
    private static CreateTaskCancelled Cancelled() => new("TASK_CANCELLED");
}

/// <summary>
/// Returns the source's time unless it is earlier than the last value returned, in which case that
/// last value is repeated. The lock makes the read, compare and store steps one atomic step. For
/// example, if the source gives 10:00:05 and then 10:00:03, the second call returns 10:00:05 again.
/// </summary>
public sealed class MonotonicTaskClock : IMonotonicTaskClock
{
    private Func<DateTimeOffset> source;
    private readonly object gate = new(); private DateTimeOffset? last;
    public MonotonicTaskClock(Func<DateTimeOffset> source) => this.source = source;
    public DateTimeOffset Next()
    {
        lock (gate)
        {
            var now = source();
            if (last is not null && now < last.Value) now = last.Value;
            last = now;
            return now;
        }
    }
}
