namespace ProgressBoard;

/// <summary>Where a project cover's action leads. LegacyWindowType names an old window the route still points at, else null.</summary>
public sealed record ProjectWorkspaceRoute(Guid ProjectId, ProjectWorkspaceDestination Destination, Type? LegacyWindowType = null);

public static class ProjectWorkspaceNavigation
{
    /// <summary>The cover's actions and the workspaces share their names one to one.</summary>
    public static ProjectWorkspaceRoute ForCover(Guid projectId, ProjectCoverAction action) =>
        new(projectId, Enum.Parse<ProjectWorkspaceDestination>(action.ToString()));
}
