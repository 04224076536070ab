/*
 * Checks task creation, assignment handoffs and external-order creation against the JSON ledger
 * and handoff repositories, using in-test doubles for authorization, middle-item authority and
 * task-id reservation. One Middle instance serves as the authority source, the verifier and the
 * reservation store. Its mutable receipt is shared with the repository doubles, which advance it
 * when they commit. LostReply and OrderStore persist the create and then throw on the first call.
 * Each retry test therefore expects, in order, an unknown outcome, then Ready on the retry, then
 * Conflict once the title changes under the same operation id.
 */
using ProgressBoard;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Application.Tasks;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;
using ProgressBoard.Domain.Tasks;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class TaskAssignmentTests
{
    /// <summary>
    /// Grants every capability, so each test gets past authorization and exercises the authority,
    /// reservation and store checks.
    /// </summary>
    sealed class AllowAll : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode) => AuthorizationDecision.Allow;
    }

    // The middle item's authority and the task-id reservation are handed in by the caller.
    sealed class Middle(MiddleTaskAuthorityReceipt receipt) : IMiddleTaskAuthoritySource, ITaskCreationAuthorityVerifier, ITaskIdReservationStore
    {
        /// <summary>
        /// Settable so the repository doubles can swap in a newer receipt after a commit; ReadAsync
        /// hands out whatever receipt is current at the time of the call.
        /// </summary>
        public MiddleTaskAuthorityReceipt Receipt { get; set; } = receipt;
        public Task<MiddleTaskAuthorityReceipt> ReadAsync(TenantId tenant, ResourceId project, ResourceId middle, CancellationToken ct) => Task.FromResult(Receipt);
        /// <summary>
        /// Accepts a middle receipt only when tenant, project and middle ids all match and the
        /// expiry is strictly after now; the tests build receipts expiring five minutes ahead, so
        /// they pass.
        /// </summary>
        public bool Verify(MiddleTaskAuthorityReceipt r, TenantId tenant, ResourceId project, ResourceId middle, DateTimeOffset now) => r.TenantId == tenant && r.ProjectId == project && r.MiddleId == middle && r.ExpiresAtUtc > now;
        /// <summary>
        /// Same rule for the assignee's member receipt, matched on tenant, project and user instead
        /// of middle id.
        /// </summary>
        public bool Verify(ActiveTaskMemberReceipt r, TenantId tenant, ResourceId project, UserId user, DateTimeOffset now) => r.TenantId == tenant && r.ProjectId == project && r.UserId == user && r.ExpiresAtUtc > now;
        /// <summary>
        /// Every call returns Committed with a freshly generated id and echoes the key's intent
        /// fingerprint; this double keeps no record of earlier keys.
        /// </summary>
        public Task<TaskIdReservation> ReserveAsync(TaskIdReservationKey key, CancellationToken ct) => Task.FromResult(new TaskIdReservation(TaskIdReservationOutcome.Committed, new ResourceId(Guid.NewGuid()), DateTimeOffset.UtcNow, key.IntentFingerprint));
    }

    // Stores through the ledger and moves the middle item on, as the store's commit does, but the
    // first reply is lost.
    sealed class LostReply(JsonTaskAssignmentAtomicRepository ledger, Middle middle) : ITaskAtomicRepository
    {
        /// <summary>
        /// False until the first create; from then on creates return the ledger's receipt normally.
        /// </summary>
        bool lost;
        public async Task<CreateTaskStoreReceipt> CreateAsync(TaskIdReservationKey key, TaskAggregate task, MiddleTaskAuthorityReceipt authority, CancellationToken ct)
        {
            // The ledger write happens before the throw below, so the task is durable even though
            // the caller sees a failure.
            var stored = await ledger.CreateAsync(key, task, authority, ct);
            if (lost) return stored;
            lost = true;
            // Advances the middle receipt to the version the ledger reports and gives it a new
            // fingerprint, as a committed create does; starting at 3, a retry then reads version
            // 4.
            middle.Receipt = middle.Receipt with { MiddleVersion = stored.NewMiddleVersion, Fingerprint = new string('D', 64) };
            // Thrown after the commit, which the service reports as CreateTaskOutcomeUnknown
            // rather than a plain failure.
            throw new IOException("reply lost");
        }
        /// <summary>
        /// Delegates to the ledger, so a retry can find the create that was committed behind the
        /// lost reply.
        /// </summary>
        public Task<CreateTaskStoreReceipt?> FindAsync(TaskIdReservationKey key, MiddleTaskAuthorityReceipt authority, CancellationToken ct) => ledger.FindAsync(key, authority, ct);
    }

    // Keeps each external-order create by operation and moves the middle item on, but the first
    // reply is lost.
    sealed class OrderStore(Middle middle) : IExternalOrderTaskAtomicRepository
    {
        /// <summary>
        /// Keyed by operation id; keeps the intent fingerprint and task from the first create under
        /// that id.
        /// </summary>
        readonly Dictionary<OperationId, (string Intent, TaskAggregate Task)> stored = new();
        public Task<CreateExternalOrderStoreReceipt> CreateAsync(TaskIdReservationKey key, TaskAggregate task, ExternalOrderAggregate order, MiddleTaskAuthorityReceipt authority, CancellationToken ct)
        {
            // A repeated operation returns the Find result (Replayed or Conflict) instead of
            // storing again or throwing.
            if (stored.ContainsKey(key.OperationId)) return Task.FromResult(Find(key, authority)!);
            stored[key.OperationId] = (key.IntentFingerprint, task);
            // Bumps the receipt's middle version by one (3 to 4 in the test) before losing the
            // reply, so the retry reads the advanced version.
            middle.Receipt = middle.Receipt with { MiddleVersion = new(authority.MiddleVersion.Value + 1), Fingerprint = new string('D', 64) };
            throw new IOException("reply lost");
        }
        public Task<CreateExternalOrderStoreReceipt?> FindAsync(TaskIdReservationKey key, MiddleTaskAuthorityReceipt authority, CancellationToken ct) => Task.FromResult(Find(key, authority));
        /// <summary>
        /// Replayed when the stored fingerprint equals the key's, Conflict when it differs, null
        /// for an unknown operation. The previous and new middle versions come from the authority
        /// passed in and that value plus one, and the assignee count is 1 plus the stored task's
        /// co-assignees.
        /// </summary>
        CreateExternalOrderStoreReceipt? Find(TaskIdReservationKey k, MiddleTaskAuthorityReceipt a) => stored.TryGetValue(k.OperationId, out var s)
            ? new(s.Intent == k.IntentFingerprint ? CreateExternalOrderStoreOutcome.Replayed : CreateExternalOrderStoreOutcome.Conflict, s.Task.TenantId, s.Task.ProjectId, s.Task.MajorId, s.Task.MiddleId, s.Task.TaskId, s.Task.TaskId,
                TaskKind.ExternalOrder, TaskWorkState.NotStarted, TaskClosureState.Ongoing, ExternalOrderLifecycleState.Active, ExternalNotificationState.NotCreated,
                a.MiddleVersion, new(a.MiddleVersion.Value + 1), new(1), new(1), k.OperationId, k.IntentFingerprint, 1, 1, 1 + s.Task.CoAssignees.Count, 1, 1, 1, 0, 0, 0, 0, 0, 0)
            : null;
    }

    /// <summary>
    /// Creates a task, moves its assignee through an accepted handoff, then checks that a proposal
    /// against the old assignment version and a changed create under the same operation are both
    /// refused.
    /// </summary>
    [Fact]
    public async Task ATaskCreatedUnderAMiddleItemIsHandedToAnotherMember_AndAStaleHandoffIsRefused()
    {
        var dataFolder = Directory.CreateTempSubdirectory("p010-task").FullName;
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "倉庫改修" };
        var tenant = new TenantId(Guid.NewGuid());
        var projectId = new ResourceId(project.ProjectId);
        UserId responsible = new(Guid.NewGuid()), worker = new(Guid.NewGuid()), next = new(Guid.NewGuid());
        var middleId = new ResourceId(Guid.NewGuid());
        var soon = DateTimeOffset.UtcNow.AddMinutes(5);
        // Middle-item receipt at version 3, expiring in five minutes; the create request below
        // expects version 3 as well.
        var middle = new Middle(new MiddleTaskAuthorityReceipt(tenant, projectId, new ResourceId(Guid.NewGuid()), middleId, new EntityVersion(3), new string('A', 64), true, true, responsible, 1, new EntityVersion(1), new string('B', 64), soon));
        // The same ledger paths and repositories the task panel composes.
        var path = new ProjectTaskAssignmentPathProvider(new ProjectFolderTaskInteractionRootAuthority()).Resolve(project, dataFolder);
        // The ledger and the handoff repository share one resolved path, and the graph reader
        // combines both, so an accepted handoff is visible as the new assignee.
        var ledger = new JsonTaskAssignmentAtomicRepository(path);
        var handoffs = new JsonTaskAssignmentHandoffAtomicRepository(path);
        var graph = new TaskAssignmentTypedGraphReaderAdapter(ledger, handoffs);

        var session = new ActiveSession(tenant, responsible, ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        // Internal task under the middle item, with the worker's member receipt as its assignee,
        // no co-assignees and an expected middle version of 3.
        var request = new CreateTaskRequest(session, new ResourceKey(tenant, projectId, projectId), new OperationId("op-create"), middleId, TaskKind.Internal, "足場の点検", "",
            new ActiveTaskMemberReceipt(tenant, projectId, worker, new EntityVersion(1), new string('C', 64), true, soon), [], null, new EntityVersion(3));
        // The same Middle instance supplies the authority read, both verifications and the id
        // reservation.
        var created = Assert.IsType<CreateTaskReady>(await new CreateTaskService(new AllowAll(), middle, middle, middle, ledger).ExecuteAsync(request, default));
        Assert.True(File.Exists(path.LedgerPath));
        // Right after creation the assignee is the worker named in the member receipt.
        Assert.Equal(worker, (await graph.ReadAsync(tenant, projectId, created.TaskId, default))!.AssigneeUserId);

        // Worker proposes handing the task to next against assignment version 1.
        var proposed = await handoffs.ProposeAsync(new(tenant, projectId, created.TaskId, worker, next, new EntityVersion(1), new OperationId("op-propose"), "P", DateTimeOffset.UtcNow), default);
        Assert.Equal(TaskAssignmentHandoffStoreOutcome.Committed, proposed.Outcome);
        // Next accepts at version 1, which commits and moves the assignment to version 2.
        var accepted = await handoffs.ResolveAsync(new(tenant, projectId, created.TaskId, proposed.HandoffId, next, TaskAssignmentHandoffDecision.Accept, new EntityVersion(1), new OperationId("op-accept"), "A", DateTimeOffset.UtcNow), default);
        Assert.Equal(TaskAssignmentHandoffStoreOutcome.Committed, accepted.Outcome);
        Assert.Equal(2, accepted.AssignmentVersion.Value);
        Assert.Equal(next, (await graph.ReadAsync(tenant, projectId, created.TaskId, default))!.AssigneeUserId);

        // A handoff proposed against the version before the accept no longer fits.
        var stale = await handoffs.ProposeAsync(new(tenant, projectId, created.TaskId, next, worker, new EntityVersion(1), new OperationId("op-stale"), "S", DateTimeOffset.UtcNow), default);
        // The proposal still names version 1 after the accept moved it to 2, so it is refused as a
        // conflict.
        Assert.Equal(TaskAssignmentHandoffStoreOutcome.Conflict, stale.Outcome);
        // Creating the same operation again with other content is refused, not a second task.
        Assert.IsType<CreateTaskConflict>(await new CreateTaskService(new AllowAll(), middle, middle, middle, ledger).ExecuteAsync(request with { Title = "別の題名" }, default));
    }

    /// <summary>
    /// Two proposals are made at the same assignment version; after one is accepted, the other
    /// cannot be accepted even when the current version is supplied.
    /// </summary>
    [Fact]
    public async Task AHandoffProposedBeforeAnotherWasAcceptedIsRefused_EvenWithTheCurrentVersion()
    {
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "倉庫改修" };
        var tenant = new TenantId(Guid.NewGuid());
        var projectId = new ResourceId(project.ProjectId);
        UserId responsible = new(Guid.NewGuid()), worker = new(Guid.NewGuid()), next = new(Guid.NewGuid()), third = new(Guid.NewGuid());
        var middleId = new ResourceId(Guid.NewGuid());
        var soon = DateTimeOffset.UtcNow.AddMinutes(5);
        var middle = new Middle(new MiddleTaskAuthorityReceipt(tenant, projectId, new ResourceId(Guid.NewGuid()), middleId, new EntityVersion(3), new string('A', 64), true, true, responsible, 1, new EntityVersion(1), new string('B', 64), soon));
        var path = new ProjectTaskAssignmentPathProvider(new ProjectFolderTaskInteractionRootAuthority()).Resolve(project, Directory.CreateTempSubdirectory("p010-task").FullName);
        var ledger = new JsonTaskAssignmentAtomicRepository(path);
        var handoffs = new JsonTaskAssignmentHandoffAtomicRepository(path);
        var session = new ActiveSession(tenant, responsible, ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var created = Assert.IsType<CreateTaskReady>(await new CreateTaskService(new AllowAll(), middle, middle, middle, ledger).ExecuteAsync(new CreateTaskRequest(session, new ResourceKey(tenant, projectId, projectId), new OperationId("op-create"), middleId, TaskKind.Internal, "足場の点検", "",
            new ActiveTaskMemberReceipt(tenant, projectId, worker, new EntityVersion(1), new string('C', 64), true, soon), [], null, new EntityVersion(3)), default));

        // Two handoffs are proposed at version 1; accepting the first moves the task to version 2.
        var toNext = await handoffs.ProposeAsync(new(tenant, projectId, created.TaskId, worker, next, new EntityVersion(1), new OperationId("op-next"), "N", DateTimeOffset.UtcNow), default);
        // Proposed at version 1 while the handoff to next is still pending.
        var toThird = await handoffs.ProposeAsync(new(tenant, projectId, created.TaskId, worker, third, new EntityVersion(1), new OperationId("op-third"), "T", DateTimeOffset.UtcNow), default);
        Assert.Equal(TaskAssignmentHandoffStoreOutcome.Committed, (await handoffs.ResolveAsync(new(tenant, projectId, created.TaskId, toNext.HandoffId, next, TaskAssignmentHandoffDecision.Accept, new EntityVersion(1), new OperationId("op-accept-next"), "A", DateTimeOffset.UtcNow), default)).Outcome);

        // Supplies the current version 2, but the proposal itself was made at version 1 before the
        // other accept, so the store refuses it.
        var late = await handoffs.ResolveAsync(new(tenant, projectId, created.TaskId, toThird.HandoffId, third, TaskAssignmentHandoffDecision.Accept, new EntityVersion(2), new OperationId("op-accept-third"), "A", DateTimeOffset.UtcNow), default);
        Assert.Equal(TaskAssignmentHandoffStoreOutcome.Conflict, late.Outcome);
        // The refused accept leaves next as the assignee.
        Assert.Equal(next, (await new TaskAssignmentTypedGraphReaderAdapter(ledger, handoffs).ReadAsync(tenant, projectId, created.TaskId, default))!.AssigneeUserId);
    }

    /// <summary>
    /// A create that commits but loses its reply is reported as unknown, replayed on retry, and
    /// refused when the content changes.
    /// </summary>
    [Fact]
    public async Task ACreateStoredButReportedUnknownIsReplayedWhenRetried()
    {
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "倉庫改修" };
        var tenant = new TenantId(Guid.NewGuid());
        var projectId = new ResourceId(project.ProjectId);
        UserId responsible = new(Guid.NewGuid()), worker = new(Guid.NewGuid());
        var middleId = new ResourceId(Guid.NewGuid());
        var soon = DateTimeOffset.UtcNow.AddMinutes(5);
        var middle = new Middle(new MiddleTaskAuthorityReceipt(tenant, projectId, new ResourceId(Guid.NewGuid()), middleId, new EntityVersion(3), new string('A', 64), true, true, responsible, 1, new EntityVersion(1), new string('B', 64), soon));
        var ledger = new JsonTaskAssignmentAtomicRepository(new ProjectTaskAssignmentPathProvider(new ProjectFolderTaskInteractionRootAuthority()).Resolve(project, Directory.CreateTempSubdirectory("p010-task").FullName));
        var session = new ActiveSession(tenant, responsible, ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var request = new CreateTaskRequest(session, new ResourceKey(tenant, projectId, projectId), new OperationId("op-create"), middleId, TaskKind.Internal, "足場の点検", "",
            new ActiveTaskMemberReceipt(tenant, projectId, worker, new EntityVersion(1), new string('C', 64), true, soon), [], null, new EntityVersion(3));
        // Wraps the real ledger in LostReply, so the first ExecuteAsync commits and then throws.
        var service = new CreateTaskService(new AllowAll(), middle, middle, middle, new LostReply(ledger, middle));

        // The thrown IOException after commit surfaces as an unknown outcome, not a failure or
        // success.
        Assert.IsType<CreateTaskOutcomeUnknown>(await service.ExecuteAsync(request, default));
        // The retry reads the middle item at version 4, moved on by the stored create itself.
        var again = Assert.IsType<CreateTaskReady>(await service.ExecuteAsync(request, default));
        // The task id returned by the replayed create is readable from the ledger.
        Assert.NotNull(await ledger.ReadAsync(tenant, projectId, again.TaskId, default));
        // Same operation with a different title conflicts with the stored intent instead of
        // creating a second task.
        Assert.IsType<CreateTaskConflict>(await service.ExecuteAsync(request with { Title = "別の題名" }, default));
    }

    /// <summary>
    /// Same lost-reply sequence for external-order tasks, kept in memory by OrderStore with no
    /// ledger files.
    /// </summary>
    [Fact]
    public async Task AnExternalOrderStoredButReportedUnknownIsReplayedWhenRetried()
    {
        var tenant = new TenantId(Guid.NewGuid());
        var projectId = new ResourceId(Guid.NewGuid());
        UserId responsible = new(Guid.NewGuid()), worker = new(Guid.NewGuid());
        var middleId = new ResourceId(Guid.NewGuid());
        var soon = DateTimeOffset.UtcNow.AddMinutes(5);
        var middle = new Middle(new MiddleTaskAuthorityReceipt(tenant, projectId, new ResourceId(Guid.NewGuid()), middleId, new EntityVersion(3), new string('A', 64), true, true, responsible, 1, new EntityVersion(1), new string('B', 64), soon));
        var session = new ActiveSession(tenant, responsible, ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var request = new CreateExternalOrderTaskRequest(session, new ResourceKey(tenant, projectId, projectId), new OperationId("op-order"), middleId, "外注の塗装", "",
            new ActiveTaskMemberReceipt(tenant, projectId, worker, new EntityVersion(1), new string('C', 64), true, soon), [], null, new EntityVersion(3));
        // OrderStore shares the Middle instance, so its version bump is what the retry reads.
        var service = new CreateExternalOrderTaskService(new AllowAll(), middle, middle, middle, new OrderStore(middle));

        // First call stores the order and throws, giving an unknown outcome.
        Assert.IsType<CreateExternalOrderTaskOutcomeUnknown>(await service.ExecuteAsync(request, default));
        // Retry finds the stored create with a matching fingerprint and reports it ready.
        Assert.IsType<CreateExternalOrderTaskReady>(await service.ExecuteAsync(request, default));
        // A changed title under the same operation changes the fingerprint, so Find reports a
        // conflict.
        Assert.IsType<CreateExternalOrderTaskConflict>(await service.ExecuteAsync(request with { Title = "別の題名" }, default));
    }
}
