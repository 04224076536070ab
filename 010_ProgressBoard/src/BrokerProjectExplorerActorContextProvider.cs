/*
 * Builds the explorer's actor context (tenant, user, mapping generation) from the currently loaded
 * project and the login. Checks run in a fixed order: project available, project saved, session
 * user present, session still authorized, then identity resolution. The first failing check
 * returns false with its own reason code, and exceptions are never thrown to the caller.
 */
using System;
using LandeRia.Wpf;
using ProgressBoard.Application.Tasks;

namespace ProgressBoard;

// ロード済みドキュメントの Tenant mapping を唯一の解決起点にする。
public sealed class BrokerProjectExplorerActorContextProvider : IExplorerActorContextProvider
{
    private readonly ResolvedLogin login;
    private readonly IProjectTaskIdentityResolver identities;
    private readonly Func<ProjectData> currentProject;

    public BrokerProjectExplorerActorContextProvider(ResolvedLogin login, IProjectTaskIdentityResolver identities, Func<ProjectData> project)
    { this.login = login; this.identities = identities; currentProject = project; }

    public bool TryGetActorContext(out ExplorerActorContext actorContext, out string reasonCode)
    {
        // Set before any check so that every false return still leaves a defined Empty context in
        // the out parameter.
        actorContext = ExplorerActorContext.Empty;
        ProjectData project;
        try
        {
            // A null project is turned into an exception, so a null result and a throwing delegate
            // share the same PROJECT_UNAVAILABLE code.
            project = currentProject() ?? throw new InvalidOperationException();
        }
        catch
        {
            reasonCode = "EXPLORER_PROJECT_UNAVAILABLE"; return false;
        }
        // This is checked before the session, so an unsaved project reports UNSAVED even when no
        // user is signed in.
        if (project.ProjectId == Guid.Empty) { reasonCode = "EXPLORER_PROJECT_UNSAVED"; return false; }
        if (login.Session.UserId <= 0) { reasonCode = "EXPLORER_SESSION_UNAVAILABLE"; return false; }

        try
        {
            if (!login.IsStillAuthorized("brilevio.progressboard")) { reasonCode = "EXPLORER_SESSION_UNAUTHORIZED"; return false; }
            ProjectTaskIdentityResolution resolution = identities.ResolveIdentity(login.Session.UserId, project);
            // The resolution is accepted only if it succeeded, has both tenant and user, and has a
            // positive generation. For example, a generation of 0 is rejected.
            if (!resolution.IsSuccess || resolution.Tenant.IsNone || resolution.User.IsNone || resolution.MappingGeneration <= 0)
            { reasonCode = "EXPLORER_TENANT_MAPPING_UNAVAILABLE"; return false; }
            actorContext = new ExplorerActorContext(
                resolution.Tenant,
                resolution.User,
                "brilevio.progressboard",
                "ProjectExplorer",
                "v1",
                resolution.MappingGeneration);
            // reasonCode is empty only on this success path.
            reasonCode = ""; return true;
        }
        // Broker 境界の失敗を例外として露出させず、この Explorer の
        // stable な reason code に閉じ込める。
        catch
        {
            reasonCode = "EXPLORER_AUTHORITY_UNAVAILABLE"; return false;
        }
    }
}
