/*
 * Runs TaskInteractionService over a real JSON interaction store to show that a request built
 * against an outdated version is refused. The authority reader reports whatever version and state
 * the store currently holds. Because of that, the second request, which still carries version 0,
 * is checked against the version left by the first.
 */
using ProgressBoard.Application.Tasks;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class TaskInteractionStaleTests
{
    /// <summary>
    /// Returns Allow for every resource and capability, so only the version check can refuse a
    /// request here.
    /// </summary>
    sealed class AllowAll : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode) => AuthorizationDecision.Allow;
    }

    // Stands in for the common login: it reports where the exchange stands in the real JSON store.
    sealed class CommonLogin(JsonTaskInteractionAtomicRepository store, UserId requester, UserId assignee) : ITaskInteractionCurrentAuthorityReader
    {
        /// <summary>
        /// Reads the store on every call, so the reported version and state follow each write. When
        /// nothing is stored yet, it reports version 0 and state None. The number 11 matches the
        /// common user id used in the session and the binding.
        /// </summary>
        public Task<TaskInteractionCurrentAuthorityRecord> ReadAsync(TaskInteractionCurrentAuthorityQuery q, CancellationToken ct)
        {
            var now = store.Read(q.TenantId, q.ProjectId, q.TaskId);
            return Task.FromResult(new TaskInteractionCurrentAuthorityRecord(q.TenantId, q.ProjectId, q.TaskId, 11, q.ActorUserId,
                true, "member", true, q.Generation, DateTimeOffset.UtcNow.AddHours(1), requester, assignee,
                now?.Version ?? new EntityVersion(0), now?.State ?? TaskInteractionState.None));
        }
    }

    [Fact]
    public async Task AStaleScreenCannotPostOverANewerExchange()
    {
        var store = new JsonTaskInteractionAtomicRepository(Path.Combine(Directory.CreateTempSubdirectory("p010-interaction").FullName, "interaction.json"));
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var task = new ResourceId(Guid.NewGuid());
        var requester = new UserId(Guid.NewGuid());
        var assignee = new UserId(Guid.NewGuid());
        var session = new ActiveSession(tenant, requester, ExternalUserRef.FromCommonUser(11, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        // The same adapter is passed to the service twice, filling both authority parameters.
        var authority = new ProductionTaskInteractionAuthorityAdapter(session, new TaskInteractionSessionBinding("handle", 11, "g1", "brilevio.progressboard"), new CommonLogin(store, requester, assignee));
        var service = new TaskInteractionService(new AllowAll(), authority, authority, store, () => DateTimeOffset.UtcNow);
        // Every request carries a new id string and expects EntityVersion(0). The second request
        // therefore differs from the first only in its text and id.
        TaskInteractionRequest Request(string text) => new(session, new ResourceKey(tenant, project, project), new(Guid.NewGuid().ToString()), task, TaskInteractionCommandKind.Request, assignee, text, "", new EntityVersion(0));

        Assert.IsType<TaskInteractionReady>(await service.ExecuteAsync(Request("図面を見てください"), default));
        // The screen still holds version 0; its new request must not land over the stored exchange.
        Assert.IsType<TaskInteractionConflict>(await service.ExecuteAsync(Request("もう一度"), default));
        // Exactly one event is stored, the one from the first request.
        Assert.Single(store.Read(tenant, project, task)!.Events);
    }
}
