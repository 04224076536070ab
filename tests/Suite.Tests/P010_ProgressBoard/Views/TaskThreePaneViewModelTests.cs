/*
 * Runs a task message exchange between a requester and an assignee through TaskThreePaneViewModel,
 * TaskInteractionUiAdapter, TaskInteractionService and ProductionTaskInteractionAuthorityAdapter.
 * Both panes work over one in-memory store and one authority reader. The store keeps a single
 * snapshot and commits a command only while the version and state the authority read still match;
 * a commit raises the version and appends an event. The reader reports that snapshot's version and
 * state back as the authority. The test checks that a request commits, that a reply before
 * mark-read is refused, and that mark-read followed by reply leaves the exchange Replied with
 * three events.
 */
using ProgressBoard.Application.Tasks;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.ViewModels.Tasks;

namespace Suite.Tests.P010_ProgressBoard.Views;

public class TaskThreePaneViewModelTests
{
    /// <summary>
    /// Allows every capability, so only the exchange's own state rules decide each outcome.
    /// </summary>
    sealed class AllowAll : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode) => AuthorizationDecision.Allow;
    }

    // Stands in for the interaction store (its JSON repository is not in the build): one exchange, checked against the version and state the caller read.
    sealed class Store : ITaskInteractionAtomicRepository
    {
        /// <summary>
        /// The current snapshot; null means no exchange yet and is treated as version 0 in state
        /// None.
        /// </summary>
        public TaskInteractionSnapshot? Now;
        public Task<TaskInteractionStoreReceipt> ExecuteAsync(TaskInteractionCommandKey key, TaskInteractionRequest command, TaskInteractionAuthorityReceipt authority, DateTimeOffset at, CancellationToken ct)
        {
            var current = Now ?? new TaskInteractionSnapshot(key.TenantId, command.ProjectScope.Project, command.TaskId, new(0), TaskInteractionState.None, authority.RequesterUserId, authority.AssigneeUserId, []);
            // A stale version or state returns Conflict with the current snapshot and commits
            // nothing; for example, a caller that read version 0 after the request raised it to 1
            // gets Conflict.
            if (current.Version != authority.InteractionVersion || current.State != authority.State)
                return Task.FromResult(new TaskInteractionStoreReceipt(TaskInteractionStoreOutcome.Conflict, current, key.OperationId, key.IntentFingerprint, 0, 0));
            // Every kind other than Request, MarkRead and Reply maps to Completed.
            var next = command.Kind switch { TaskInteractionCommandKind.Request => TaskInteractionState.Requested, TaskInteractionCommandKind.MarkRead => TaskInteractionState.Read, TaskInteractionCommandKind.Reply => TaskInteractionState.Replied, _ => TaskInteractionState.Completed };
            // Events are numbered from 1 in the order they are appended.
            var e = new TaskInteractionEvent(current.Events.Count + 1, command.Kind, key.ActorUserId, command.TargetUserId, at, command.Summary, command.ArtifactReference, key.OperationId, key.IntentFingerprint);
            // Each commit raises the version by one: it is 1 after the request, 2 after mark-read
            // and 3 after the reply.
            Now = current with { Version = new(current.Version.Value + 1), State = next, Events = [.. current.Events, e] };
            return Task.FromResult(new TaskInteractionStoreReceipt(TaskInteractionStoreOutcome.Committed, Now, key.OperationId, key.IntentFingerprint, 1, 1));
        }
    }

    // Stands in for the common login's answer about the person, the task and where its exchange stands.
    sealed class CommonLogin(Store store, UserId requester, UserId assignee, Dictionary<UserId, int> commonIds) : ITaskInteractionCurrentAuthorityReader
    {
        /// <summary>
        /// Reads the store's snapshot at call time, so the authority follows every commit. The
        /// common id is looked up by actor, and the dictionary indexer throws for a user that is
        /// not in it. The grant expires an hour from now.
        /// </summary>
        public Task<TaskInteractionCurrentAuthorityRecord> ReadAsync(TaskInteractionCurrentAuthorityQuery q, CancellationToken ct)
        {
            var now = store.Now;
            return Task.FromResult(new TaskInteractionCurrentAuthorityRecord(q.TenantId, q.ProjectId, q.TaskId, commonIds[q.ActorUserId], q.ActorUserId,
                true, "member", true, q.Generation, DateTimeOffset.UtcNow.AddHours(1), requester, assignee,
                now?.Version ?? new EntityVersion(0), now?.State ?? TaskInteractionState.None));
        }
    }

    [Fact]
    public async Task TheRequesterPostsAMessage_AndTheAssigneeReadsAndSendsAQuickReply()
    {
        var store = new Store();
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var task = new ResourceId(Guid.NewGuid());
        var requester = new UserId(Guid.NewGuid());
        var assignee = new UserId(Guid.NewGuid());
        var login = new CommonLogin(store, requester, assignee, new() { [requester] = 11, [assignee] = 12 });
        // Builds a pane for one user on a fresh service stack, carrying the store's version as it
        // stands when the pane is built.
        TaskThreePaneViewModel Pane(UserId me, int commonId, UserId other)
        {
            var session = new ActiveSession(tenant, me, ExternalUserRef.FromCommonUser(commonId, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
            var authority = new ProductionTaskInteractionAuthorityAdapter(session, new TaskInteractionSessionBinding("handle", commonId, "g1", "brilevio.progressboard"), login);
            var service = new TaskInteractionService(new AllowAll(), authority, authority, store, () => DateTimeOffset.UtcNow);
            var version = store.Now?.Version ?? new EntityVersion(0);
            return new TaskThreePaneViewModel(new TaskInteractionUiAdapter(service), new TaskInteractionUiContext(session, new ResourceKey(tenant, project, project), task, other, version));
        }
        OperationId Op() => new(Guid.NewGuid().ToString());

        // The request is the first commit and takes the store to version 1.
        var asked = await Pane(requester, 11, assignee).RequestAsync("図面の寸法を見てください", Op(), default);
        Assert.True(asked.IsSuccess, asked.Message);
        Assert.Equal(TaskInteractionState.Requested, asked.InteractionState);

        var reply = Pane(assignee, 12, requester);
        // A reply before reading is refused and changes nothing.
        var early = await reply.ReplyAsync("見ました", Op(), default);
        Assert.False(early.IsSuccess);
        Assert.Equal(1, store.Now!.Version.Value);

        // Mark-read takes the store to version 2 and the reply to 3, although this pane was built
        // at version 1.
        Assert.True((await reply.MarkReadAsync(Op(), default)).IsSuccess);
        var answered = await reply.ReplyAsync("見ました。直します", Op(), default);
        Assert.True(answered.IsSuccess, answered.Message);
        var stored = store.Now!;
        Assert.Equal(TaskInteractionState.Replied, stored.State);
        // Mark-read carries no text, so its event's summary is empty.
        Assert.Equal(["図面の寸法を見てください", "", "見ました。直します"], stored.Events.Select(x => x.Summary));
    }
}
