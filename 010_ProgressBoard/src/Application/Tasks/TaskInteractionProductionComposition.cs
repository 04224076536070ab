/*
 * Builds the current authority record for one task interaction by checking, in order, the query
 * fields, a fresh reauthorization of the session, project membership, and the current typed
 * requester/assignee relationship. Each failed check, and each exception from reauthorization,
 * membership or graph reads, yields null instead of a record. Membership is decided from the
 * loaded project's roster of common user ids.
 */
using LandeRia.Storage;

using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Tasks;

/// <summary>Current typed relationship between a task's requester and assignee.</summary>
public sealed record TaskInteractionTypedGraphRecord(TenantId TenantId, ResourceId ProjectId, ResourceId TaskId, UserId RequesterUserId, UserId AssigneeUserId, EntityVersion InteractionVersion, TaskInteractionState State, bool IsCurrent);

/// <summary>Reauthorizes the actual database session/user/handle and verifies the typed relationship root.</summary>
public sealed class SqliteTaskInteractionCurrentAuthorityReader : ITaskInteractionCurrentAuthorityReader
{
    private readonly IAuthSessionAuthority auth;
    private readonly ITaskInteractionProjectMembershipReader membership;
    private readonly ITaskInteractionTypedGraphReader graph;
    public SqliteTaskInteractionCurrentAuthorityReader(IAuthSessionAuthority auth, ITaskInteractionProjectMembershipReader membership, ITaskInteractionTypedGraphReader graph)
    { this.auth = auth; this.membership = membership; this.graph = graph; }
    public async Task<TaskInteractionCurrentAuthorityRecord?> ReadAsync(TaskInteractionCurrentAuthorityQuery query, CancellationToken ct)
    {
        // The app id must match exactly, and the handle and generation must be non-blank.
        // Otherwise null is returned before any reauthorization call.
        if (query.CommonUserId <= 0 || query.ActorUserId.IsNone || query.TenantId.IsNone || query.ProjectId.IsNone || query.TaskId.IsNone || query.AppId != "brilevio.progressboard" || string.IsNullOrWhiteSpace(query.Handle) || string.IsNullOrWhiteSpace(query.Generation)) return null;
        ct.ThrowIfCancellationRequested();
        ReauthorizeResult login;
        // The same app id is passed to reauthorization, and any exception it throws is turned into
        // null.
        try { login = auth.Reauthorize(new ReauthorizeRequest(query.Handle, query.CommonUserId, query.Generation, "brilevio.progressboard")); } catch { return null; }
        // An expiry is required because it becomes the record's expiry timestamp below.
        if (!login.Allowed || login.User is null || login.User.Id != query.CommonUserId || !login.User.IsEnabled || login.ExpiresAtUtc is null) return null;
        bool member; TaskInteractionTypedGraphRecord? relationship;
        // This catch also swallows an OperationCanceledException from the graph read, so
        // cancellation after the earlier check yields null rather than throwing.
        try { member = membership.IsActiveMember(query.TenantId, query.ProjectId, query.CommonUserId); relationship = await graph.ReadAsync(query.TenantId, query.ProjectId, query.TaskId, ct); } catch { return null; }
        // The relationship must be current and must match the queried tenant, project and task,
        // and both parties must be set.
        if (!member || relationship is null || !relationship.IsCurrent || relationship.TenantId != query.TenantId || relationship.ProjectId != query.ProjectId || relationship.TaskId != query.TaskId || relationship.RequesterUserId.IsNone || relationship.AssigneeUserId.IsNone) return null;
        // SpecifyKind relabels the expiry as UTC without converting it, so a value stored as 10:00
        // is taken as 10:00 UTC.
        return new(query.TenantId, query.ProjectId, query.TaskId, query.CommonUserId, query.ActorUserId, true, login.User.Role.ToString(), true, query.Generation, new DateTimeOffset(DateTime.SpecifyKind(login.ExpiresAtUtc.Value, DateTimeKind.Utc)), relationship.RequesterUserId, relationship.AssigneeUserId, relationship.InteractionVersion, relationship.State, true, true, true);
    }
}

/// <summary>Checks the loaded project's roster for the logged-in user.</summary>
public sealed class ProjectDataTaskInteractionMembershipReader(Func<ResourceId, ProjectData?> projects) : ITaskInteractionProjectMembershipReader
{
    public bool IsActiveMember(TenantId tenant, ResourceId project, int commonUserId)
        => commonUserId > 0 && projects(project) is { } loaded && loaded.Members.Any(x => x.CommonUserId == commonUserId && x.CommonUserId > 0);
}
