/*
 * Builds, for one project, a factory that turns each task into either an interactive three-pane
 * view model or a disabled one showing a fixed message. CreateTaskWindowFactory picks the acting
 * user from the broker login, using the mapped resolver when one is given and the common resolver
 * otherwise, then checks the session, the project and membership. It then wires the assignment and
 * interaction JSON repositories, an SQLite-backed authority reader and a session binding into one
 * production composition. The returned delegate reads the current assignment graph for each task
 * and hands the counterpart user and interaction version to the UI. Resolver and path-lookup
 * failures produce the disabled view model instead of propagating.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;

namespace ProgressBoard.Application.Tasks;

public sealed class TaskInteractionCompositionRoot
{
    /// <summary>
    /// When null, every factory created here returns the disabled view model.
    /// </summary>
    LandeRia.Wpf.ResolvedLogin? login;
    ActiveSession baseSession;
    ICommonUserTaskIdentityResolver identityResolver;
    /// <summary>
    /// When set, this takes the place of identityResolver and may also replace baseSession with a
    /// mapped session.
    /// </summary>
    IProjectTaskIdentityResolver? mappedResolver;
    const string DisabledMessage = "正式な利用者確認ができないため、タスク連携は現在利用できません。";
    readonly Func<DateTimeOffset> now;
    public TaskInteractionCompositionRoot(LandeRia.Wpf.ResolvedLogin? brokerLogin, ActiveSession session,
        ICommonUserTaskIdentityResolver identities, Func<DateTimeOffset>? clock = null,
        IProjectTaskIdentityResolver? mappedIdentities = null)
    { login = brokerLogin; baseSession = session; identityResolver = identities; mappedResolver = mappedIdentities; now = clock ?? (() => DateTimeOffset.UtcNow); }
    /// <summary>
    /// Starts from an anonymous session and a resolver that always yields None, so tasks become
    /// usable only when the mapped resolver succeeds and supplies a usable session.
    /// </summary>
    public static TaskInteractionCompositionRoot FromBroker(LandeRia.Wpf.ResolvedLogin? brokerLogin,
        IProjectTaskIdentityResolver identities, Func<DateTimeOffset>? clock = null)
        => new(brokerLogin, ActiveSession.Anonymous, new DisabledIdentityResolver(), clock, identities);
    public Func<TaskData, ProgressBoard.ViewModels.Tasks.TaskThreePaneViewModel> CreateTaskWindowFactory(
        ProjectData project, string dataFolder)
    {
        var effectiveSession = baseSession;
        var actor = Core.Identity.UserId.None;
        // Without a login this is 0, which the later common <= 0 check rejects.
        int common = login?.Session.UserId ?? 0;
        if (login is not null && mappedResolver is not null)
        {
            ProjectTaskIdentityResolution mapped;
            // A throwing resolver is treated as a failed resolution with no tenant or user.
            try { mapped = mappedResolver.ResolveIdentity(common, project); } catch { mapped = new ProjectTaskIdentityResolution(false, TenantId.None, Core.Identity.UserId.None, 0); }
            // On success the session is rebuilt with the mapped tenant and user, and the external
            // reference is stamped with the current time. On failure baseSession is kept, but
            // actor becomes the failed result's user, so the second gate rejects.
            if (mapped.IsSuccess) effectiveSession = new ActiveSession(mapped.Tenant, mapped.User,
                ExternalUserRef.FromCommonUser(common, now()), now(), SessionState.Active);
            actor = mapped.User;
        }
        // First gate: no login, an unusable session, an empty project id, or no member with a
        // positive common user id.
        if ((login is null) || !effectiveSession.IsUsable || project.ProjectId == Guid.Empty
            || project.Members.All(x => x.CommonUserId <= 0))
            return _ => ProgressBoard.ViewModels.Tasks.TaskThreePaneViewModel.Disabled(DisabledMessage);
        // Used only without a mapped resolver, and any exception leaves the actor as None.
        if (mappedResolver is null) { try { actor = identityResolver.Resolve(common, project); } catch { actor = Core.Identity.UserId.None; } }
        // Second gate. The external reference is rebuilt with the session's own verification time,
        // so only the user part can differ. For example, common 42 with members {42, 7} passes,
        // while common 42 with members {7} is rejected.
        if (common <= 0 || actor.IsNone || effectiveSession.User != actor
            || effectiveSession.ExternalUser != ExternalUserRef.FromCommonUser(common, effectiveSession.ExternalUser.LastVerifiedAtUtc)
            || !project.Members.Any(x => x.CommonUserId == common && x.CommonUserId > 0))
            return _ => ProgressBoard.ViewModels.Tasks.TaskThreePaneViewModel.Disabled(DisabledMessage);
        ProjectTaskAssignmentPathReceipt assignmentPath;
        // A path that cannot be resolved disables the whole factory, not just one task.
        try { assignmentPath = new ProjectTaskAssignmentPathProvider(new ProjectFolderTaskInteractionRootAuthority()).Resolve(project, dataFolder); }
        catch { return _ => ProgressBoard.ViewModels.Tasks.TaskThreePaneViewModel.Disabled(DisabledMessage); }
        var assignmentLedger = new JsonTaskAssignmentAtomicRepository(assignmentPath);
        var assignmentHandoff = new JsonTaskAssignmentHandoffAtomicRepository(assignmentPath);
        // The ledger and handoff repositories share one assignment path receipt.
        var assignmentGraph = new TaskAssignmentTypedGraphReaderAdapter(assignmentLedger, assignmentHandoff);
        ProjectTaskInteractionPathReceipt path;
        try { path = new ProjectTaskInteractionPathProvider(new ProjectFolderTaskInteractionRootAuthority()).Resolve(project, dataFolder); }
        catch { return _ => ProgressBoard.ViewModels.Tasks.TaskThreePaneViewModel.Disabled(DisabledMessage); }
        var ledger = new JsonTaskInteractionAtomicRepository(path.LedgerPath);
        // Lays interaction state from the interaction ledger over the current assignments.
        var graph = new CurrentInteractionGraphReader(assignmentGraph, ledger);
        // Knows only this project, and any other project id resolves to null.
        var members = new ProjectDataTaskInteractionMembershipReader(id => id.Value == project.ProjectId ? project : null);
        var access = new SqliteTaskInteractionCurrentAuthorityReader(login.Authority, members, graph);
        var binding = new TaskInteractionSessionBinding(login.Session.Handle, common, login.Session.Generation, "brilevio.progressboard");
        var source = new ProductionTaskInteractionAuthorityAdapter(effectiveSession, binding, access, now);
        // The same adapter fills both authority parameters, and the clock is wrapped to be
        // monotonic.
        var composition = new TaskInteractionProductionComposition(new ProjectTaskInteractionPathProvider(new ProjectFolderTaskInteractionRootAuthority()), new TaskInteractionCapabilityAuthorizer(), source, source, new MonotonicTaskClock(now));
        // Created once per factory, so every view model from the delegate shares made.Item1.
        var made = composition.Create(project, dataFolder);
        return task =>
        {
            // The task id must parse as a non-empty GUID.
            if (!Guid.TryParse(task.Id, out var g) || g == Guid.Empty) return ProgressBoard.ViewModels.Tasks.TaskThreePaneViewModel.Disabled(DisabledMessage);
            var taskId = new ResourceId(g);
            TaskInteractionTypedGraphRecord? current;
            // Blocks on the async read, and any exception becomes null, which disables the task.
            try { current = graph.ReadAsync(effectiveSession.Tenant, new ResourceId(project.ProjectId), taskId, CancellationToken.None).GetAwaiter().GetResult(); } catch { current = null; }
            if (current is null || !current.IsCurrent) return ProgressBoard.ViewModels.Tasks.TaskThreePaneViewModel.Disabled(DisabledMessage);
            // If the actor is the requester, the counterpart is the assignee, and the reverse. If
            // the actor is neither, the result is None and the task is disabled.
            var other = actor == current.RequesterUserId ? current.AssigneeUserId : actor == current.AssigneeUserId ? current.RequesterUserId : UserId.None;
            if (other.IsNone) return ProgressBoard.ViewModels.Tasks.TaskThreePaneViewModel.Disabled(DisabledMessage);
            // Broker由来の利用者だけをUIへ渡す。匿名または検証前sessionはここで拒否済み。
            var context = new TaskInteractionUiContext(effectiveSession,
                new ResourceKey(effectiveSession.Tenant, new ResourceId(project.ProjectId), new ResourceId(project.ProjectId)), taskId, other, current.InteractionVersion);
            // The resource key uses the project id for both of its resource ids.
            return new ProgressBoard.ViewModels.Tasks.TaskThreePaneViewModel(new TaskInteractionUiAdapter(made.Item1), context);
        };
    }

    sealed class DisabledIdentityResolver : ICommonUserTaskIdentityResolver
    {
        public UserId Resolve(int commonUserId, ProjectData project) => UserId.None;
    }
    sealed class TaskInteractionCapabilityAuthorizer : ICapabilityAuthorizer
    {
        /// <summary>
        /// Allows only the "Task.Interact" capability and only for a usable session, and the
        /// resource is not consulted.
        /// </summary>
        public AuthorizationDecision Authorize(ActiveSession value, ResourceKey resource, string capabilityCode)
            => value.IsUsable && capabilityCode == "Task.Interact"
                ? AuthorizationDecision.Allow : AuthorizationDecision.Deny(DenyReason.NoGrant);
    }
    sealed class CurrentInteractionGraphReader : ITaskInteractionTypedGraphReader
    {
        ITaskInteractionTypedGraphReader assignmentReader; JsonTaskInteractionAtomicRepository interactionLedger;
        public CurrentInteractionGraphReader(ITaskInteractionTypedGraphReader assignments, JsonTaskInteractionAtomicRepository interactions)
        { assignmentReader = assignments; interactionLedger = interactions; }
        public async Task<TaskInteractionTypedGraphRecord?> ReadAsync(Core.Identity.TenantId tenant, ResourceId project, ResourceId task, CancellationToken ct)
        {
            // project+task中心の現在一対一割当に、現存永続タスクとの再照合を必須にする。
            var assignment = await assignmentReader.ReadAsync(tenant, project, task, ct);
            // A missing or non-current assignment hides the task, whatever the interaction ledger
            // holds.
            if (assignment is null || !assignment.IsCurrent) return null;
            var interaction = interactionLedger.Read(tenant, project, task);
            // With no interaction record, the version is 0 and the state is None, and all other
            // assignment fields are carried over by the with expression.
            return assignment with { InteractionVersion = interaction?.Version ?? new ProgressBoard.Domain.Common.EntityVersion(0), State = interaction?.State ?? TaskInteractionState.None };
        }
    }
}
