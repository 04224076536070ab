/*
 * Task assignment handoffs go through two gated steps: proposing a new assignee and resolving a
 * pending handoff. Each step takes one time value from the clock, stamps it on the command, reads
 * an authority receipt for the tenant, project, task and actor, and checks it before passing the
 * command to the atomic repository. A failed read or store returns Unavailable, and a failed check
 * returns Conflict.
 */
namespace ProgressBoard.Application.Tasks;

/// <summary>
/// Authority snapshot that both operations check; Valid accepts it only when CommonUserId is
/// positive, the session is active, the actor is a project member, the fingerprint is not blank and
/// ExpiresAtUtc is later than the operation time.
/// </summary>
public sealed record TaskAssignmentHandoffAuthorityReceipt(
    ProgressBoard.Core.Identity.TenantId TenantId,
    ProgressBoard.Core.Identity.ResourceId ProjectId,
    ProgressBoard.Core.Identity.ResourceId TaskId,
    ProgressBoard.Core.Identity.UserId ActorUserId,
    int CommonUserId,
    bool IsSessionActive,
    bool IsProjectMember,
    ProgressBoard.Core.Identity.UserId RequesterUserId,
    ProgressBoard.Core.Identity.UserId CurrentAssigneeUserId,
    ProgressBoard.Core.Identity.UserId ProposedAssigneeUserId,
    ProgressBoard.Domain.Common.EntityVersion AssignmentVersion,
    TaskAssignmentAuthorityState State,
    Guid HandoffId,
    string Fingerprint,
    DateTimeOffset ExpiresAtUtc);

public sealed class TaskAssignmentHandoffService
{
    private ITaskAssignmentHandoffAuthoritySource authoritySource;
    private ITaskAssignmentHandoffAuthorityVerifier authorityVerifier;
    private ITaskAssignmentHandoffAtomicRepository repository;
    private IMonotonicTaskClock clock;
    public TaskAssignmentHandoffService(ITaskAssignmentHandoffAuthoritySource authoritySource, ITaskAssignmentHandoffAuthorityVerifier authorityVerifier, ITaskAssignmentHandoffAtomicRepository repository, IMonotonicTaskClock clock)
    {
        this.authoritySource = authoritySource;
        this.authorityVerifier = authorityVerifier;
        this.repository = repository;
        this.clock = clock;
    }

    /// <summary>
    /// Wraps a plain time function in MonotonicTaskClock, so callers without an IMonotonicTaskClock
    /// still get the same Next-based stamping.
    /// </summary>
    public TaskAssignmentHandoffService(
        ITaskAssignmentHandoffAuthoritySource source,
        ITaskAssignmentHandoffAuthorityVerifier verifier,
        ITaskAssignmentHandoffAtomicRepository repository,
        Func<DateTimeOffset> sourceClock)
        : this(source, verifier, repository, new MonotonicTaskClock(sourceClock))
    {
    }

    public async Task<TaskAssignmentHandoffStoreReceipt> ProposeAsync(ProposeTaskAssignmentHandoff command, CancellationToken ct)
    {
        // The time is read once per call and written into the command, so the expiry check in
        // Valid and the repository see the same instant.
        DateTimeOffset operationTime = this.clock.Next();
        command = command with { AtUtc = operationTime };
        TaskAssignmentHandoffAuthorityReceipt authority;
        // Any exception from the read, cancellation included, becomes an Unavailable receipt
        // instead of propagating.
        try { authority = await this.authoritySource.ReadAsync(command.TenantId, command.ProjectId, command.TaskId, command.ActorUserId, ct); }
        catch { return Unavailable(command.OperationId, command.IntentFingerprint, command.ExpectedAssignmentVersion); }
        // A proposal needs a Current assignment, a real proposed assignee that differs from the
        // current one, and an actor who is either the current assignee or the requester; for
        // example, with requester A and current assignee B, A proposing B gives Conflict.
        if (!Valid(authority, command.TenantId, command.ProjectId, command.TaskId, command.ActorUserId, command.ExpectedAssignmentVersion, operationTime) ||
            authority.State != TaskAssignmentAuthorityState.Current ||
            command.ProposedAssigneeUserId.IsNone ||
            command.ProposedAssigneeUserId == authority.CurrentAssigneeUserId ||
            (command.ActorUserId != authority.CurrentAssigneeUserId && command.ActorUserId != authority.RequesterUserId))
        {
            return Conflict(command.OperationId, command.IntentFingerprint, command.ExpectedAssignmentVersion);
        }
        // Store exceptions map to Unavailable just as read failures do, so callers cannot tell
        // which stage failed.
        try { return await this.repository.ProposeAsync(command, ct); }
        catch { return Unavailable(command.OperationId, command.IntentFingerprint, command.ExpectedAssignmentVersion); }
    }

    public async Task<TaskAssignmentHandoffStoreReceipt> ResolveAsync(ResolveTaskAssignmentHandoff command, CancellationToken ct)
    {
        DateTimeOffset operationTime = this.clock.Next();
        command = command with { AtUtc = operationTime };
        TaskAssignmentHandoffAuthorityReceipt authority;
        try { authority = await this.authoritySource.ReadAsync(command.TenantId, command.ProjectId, command.TaskId, command.ActorUserId, ct); }
        catch { return Unavailable(command.OperationId, command.IntentFingerprint, command.ExpectedAssignmentVersion); }
        // Only the proposed assignee may resolve, and only the Pending handoff whose id matches
        // the command; a stale or different HandoffId gives Conflict.
        if (!Valid(authority, command.TenantId, command.ProjectId, command.TaskId, command.ActorUserId, command.ExpectedAssignmentVersion, operationTime) ||
            authority.State != TaskAssignmentAuthorityState.Pending ||
            authority.HandoffId != command.HandoffId ||
            authority.ProposedAssigneeUserId != command.ActorUserId)
        {
            return Conflict(command.OperationId, command.IntentFingerprint, command.ExpectedAssignmentVersion);
        }
        try { return await this.repository.ResolveAsync(command, ct); }
        catch { return Unavailable(command.OperationId, command.IntentFingerprint, command.ExpectedAssignmentVersion); }
    }

    /// <summary>
    /// Because &amp;&amp; short-circuits, the verifier runs only after every field check passes; an
    /// exception from it, or from any comparison, makes the receipt invalid rather than escaping.
    /// </summary>
    private bool Valid(TaskAssignmentHandoffAuthorityReceipt authority, ProgressBoard.Core.Identity.TenantId tenant, ProgressBoard.Core.Identity.ResourceId project, ProgressBoard.Core.Identity.ResourceId task, ProgressBoard.Core.Identity.UserId actor, ProgressBoard.Domain.Common.EntityVersion version, DateTimeOffset now)
    {
        try
        { return authority is not null && !actor.IsNone && authority.CommonUserId > 0 && authority.IsSessionActive && authority.IsProjectMember && authority.TenantId == tenant && authority.ProjectId == project && authority.TaskId == task && authority.ActorUserId == actor && authority.AssignmentVersion == version && !string.IsNullOrWhiteSpace(authority.Fingerprint) && authority.ExpiresAtUtc > now && this.authorityVerifier.Verify(authority, tenant, project, task, actor, now); }
        catch { return false; }
    }
    /// <summary>
    /// Both failure receipts carry an empty handoff id and echo the caller's expected version,
    /// operation id and intent fingerprint unchanged.
    /// </summary>
    private static TaskAssignmentHandoffStoreReceipt Conflict(ProgressBoard.Domain.Common.OperationId op, string intent, ProgressBoard.Domain.Common.EntityVersion version) => new(TaskAssignmentHandoffStoreOutcome.Conflict, Guid.Empty, version, op, intent);
    private static TaskAssignmentHandoffStoreReceipt Unavailable(ProgressBoard.Domain.Common.OperationId op, string intent, ProgressBoard.Domain.Common.EntityVersion version) => new(TaskAssignmentHandoffStoreOutcome.Unavailable, Guid.Empty, version, op, intent);
}
