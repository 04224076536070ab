/*
 * Models the project explorer pane and saves each user's pane size. Tree node kinds map to routes,
 * and selection and tree-row records describe the explorer. The pane state keeps its width and
 * collapsed flag within fixed bounds. That state is stored as JSON at a path built from an actor
 * context, which is checked before every load, save or path build. The actor context comes from a
 * process-wide provider factory, which returns an always-unavailable provider until Configure
 * replaces it.
 */
using System.IO;

namespace ProgressBoard;

public static class ProjectExplorerNavigation
{
    /// <summary>
    /// Each listed kind maps to exactly one route; any other value, such as an undefined number
    /// cast to the enum, throws ArgumentOutOfRangeException.
    /// </summary>
    public static ProjectExplorerRoute Resolve(ProjectExplorerNodeKind kind) => kind switch
    {
        ProjectExplorerNodeKind.Project    => ProjectExplorerRoute.ProjectCover,
        ProjectExplorerNodeKind.BasicInfo  => ProjectExplorerRoute.BasicInfo,
        ProjectExplorerNodeKind.Major      => ProjectExplorerRoute.Major,
        ProjectExplorerNodeKind.Middle     => ProjectExplorerRoute.Middle,
        ProjectExplorerNodeKind.SmallTask  => ProjectExplorerRoute.SmallTask,
        ProjectExplorerNodeKind.Documents  => ProjectExplorerRoute.Documents,
        _                                  => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}

public sealed record ProjectExplorerSelection(ProjectExplorerNodeKind Kind, Guid StableId)
{
    public static ProjectExplorerSelection Project(Guid id)    => new(ProjectExplorerNodeKind.Project, id);
    public static ProjectExplorerSelection BasicInfo(Guid id)  => new(ProjectExplorerNodeKind.BasicInfo, id);
    public static ProjectExplorerSelection Major(Guid id)      => new(ProjectExplorerNodeKind.Major, id);
    public static ProjectExplorerSelection Middle(Guid id)     => new(ProjectExplorerNodeKind.Middle, id);
    public static ProjectExplorerSelection SmallTask(Guid id)  => new(ProjectExplorerNodeKind.SmallTask, id);
}

/// <summary>
/// One row of the explorer tree; record equality compares every field, so rows differing only in
/// IsSelected or IsSaved are unequal.
/// </summary>
public sealed record ProjectExplorerNode(
    ProjectExplorerNodeKind Kind,
    Guid StableId,
    string DisplayName,
    int Depth,
    Guid MajorId,
    Guid MiddleId,
    bool IsSelected,
    bool IsSaved,
    bool Deleted = false);

/// <summary>
/// Width is the current width; LastExpandedWidth is the width that Expand restores.
/// </summary>
public sealed record ProjectExplorerPaneState(double Width, bool IsCollapsed, double LastExpandedWidth)
{
    public const double RailWidth = 48;
    public const double MinimumWidth = 160;
    public const double MaximumWidth = 480;

    public static ProjectExplorerPaneState Default { get; } = new(280, false, 280);

    /// <summary>
    /// Example: (600, false, 100) becomes (480, false, 160); any collapsed state gets width 48
    /// whatever Width held.
    /// </summary>
    public ProjectExplorerPaneState Normalized()
    {
        var last = Math.Clamp(LastExpandedWidth, MinimumWidth, MaximumWidth);
        return IsCollapsed
            ? new ProjectExplorerPaneState(RailWidth, true, last)
            : new ProjectExplorerPaneState(Math.Clamp(Width, MinimumWidth, MaximumWidth), false, last);
    }

    /// <summary>
    /// When already collapsed, Width is the 48 rail, so the remembered LastExpandedWidth is kept;
    /// e.g. (48, true, 300) stays (48, true, 300), while (250, false, 300) becomes (48, true, 250).
    /// </summary>
    public ProjectExplorerPaneState Collapse() => new(
        RailWidth,
        true,
        Math.Clamp(IsCollapsed ? LastExpandedWidth : Width, MinimumWidth, MaximumWidth));

    /// <summary>
    /// Example: LastExpandedWidth 500 gives width 480.
    /// </summary>
    public ProjectExplorerPaneState Expand() => new(
        Math.Clamp(LastExpandedWidth, MinimumWidth, MaximumWidth),
        false,
        LastExpandedWidth);

    /// <summary>
    /// Resizing always expands and records the same clamped width as the remembered one; e.g. 100
    /// gives (160, false, 160).
    /// </summary>
    public ProjectExplorerPaneState Resize(double width) => new(
        Math.Clamp(width, MinimumWidth, MaximumWidth),
        false,
        Math.Clamp(width, MinimumWidth, MaximumWidth));

    /// <summary>
    /// Returns 48 when the normalized state is collapsed and 160 otherwise.
    /// </summary>
    public static double EffectiveMinimumWidth(ProjectExplorerPaneState state)
        => state.Normalized().IsCollapsed ? RailWidth : MinimumWidth;
}

public sealed record ExplorerActorContext(
    Core.Identity.TenantId Tenant,
    Core.Identity.UserId User,
    string AppId,
    string SurfaceFamily,
    string SchemaVersion,
    int MappingGeneration)
{
    /// <summary>
    /// Has None ids and generation 0, so TryValidate rejects it as unavailable.
    /// </summary>
    public static ExplorerActorContext Empty { get; } = new(
        Core.Identity.TenantId.None,
        Core.Identity.UserId.None,
        "",
        "",
        "",
        0);
}

public sealed class UnavailableExplorerActorContextProvider : IExplorerActorContextProvider
{
    /// <summary>
    /// Always fails with the Empty context, so load and save are refused until Configure installs a
    /// real factory.
    /// </summary>
    public bool TryGetActorContext(out ExplorerActorContext actorContext, out string reasonCode)
    {
        actorContext = ExplorerActorContext.Empty;
        reasonCode = "EXPLORER_ACTOR_CONTEXT_UNAVAILABLE";
        return false;
    }
}

public static class ProjectExplorerActorContexts
{
    static Func<Func<ProjectData>, IExplorerActorContextProvider> factory = _ => new UnavailableExplorerActorContextProvider();

    /// <summary>
    /// The volatile read lets a factory set by Configure on another thread be seen. The project
    /// delegate is passed on without being called.
    /// </summary>
    public static IExplorerActorContextProvider For(Func<ProjectData> project)
        => System.Threading.Volatile.Read(ref factory)(project ?? throw new ArgumentNullException(nameof(project)));

    public static void Configure(Func<Func<ProjectData>, IExplorerActorContextProvider> providerFactory)
        => System.Threading.Volatile.Write(
            ref factory,
            providerFactory ?? throw new ArgumentNullException(nameof(providerFactory)));
}

public static class ProjectExplorerPanePreferenceStore
{
    public const string AppId = "brilevio.progressboard";
    public const string SurfaceFamily = "ProjectExplorer";
    public const string SchemaVersion = "v1";

    public static bool TryLoad(ExplorerActorContext actorContext, out ProjectExplorerPaneState state, out string reasonCode)
    {
        state = ProjectExplorerPaneState.Default;
        if (!TryValidate(actorContext, out reasonCode))
            return false;
        try
        {
            var path = FilePath(actorContext);
            // A missing file still succeeds with the default state. A file holding JSON null also
            // yields the default state.
            if (File.Exists(path))
                state = System.Text.Json.JsonSerializer.Deserialize<ProjectExplorerPaneState>(File.ReadAllText(path))
                    ?.Normalized() ?? ProjectExplorerPaneState.Default;
            reasonCode = "";
            return true;
        }
        catch
        {
            // Deserialize throws before the assignment, so state is still the default when read or
            // parse errors land here.
            reasonCode = "EXPLORER_PREFERENCE_READ_FAILED";
            return false;
        }
    }

    public static bool TrySave(ExplorerActorContext actorContext, ProjectExplorerPaneState state, out string reasonCode)
    {
        if (!TryValidate(actorContext, out reasonCode))
            return false;
        try
        {
            var path = FilePath(actorContext);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a uniquely named temporary file and then moving it over the target keeps
            // a half-written file off the real path. The GUID suffix keeps concurrent saves from
            // sharing a temporary file.
            var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(state.Normalized()));
            File.Move(temporary, path, overwrite: true);
            reasonCode = "";
            return true;
        }
        catch
        {
            reasonCode = "EXPLORER_PREFERENCE_WRITE_FAILED";
            return false;
        }
    }

    /// <summary>
    /// Layout is personal-view/app/surface/schema/tenant-key/user-key.json under the configured
    /// auth folder. An invalid context throws InvalidOperationException carrying the reason code.
    /// </summary>
    public static string FilePath(ExplorerActorContext actorContext)
    {
        if (!TryValidate(actorContext, out var reasonCode))
            throw new InvalidOperationException(reasonCode);
        return Path.Combine(
            AltaRo.NwsPaths.AuthFolder,
            "personal-view",
            actorContext.AppId,
            actorContext.SurfaceFamily,
            actorContext.SchemaVersion,
            "tenant-" + Key(actorContext.Tenant.Value),
            "user-" + Key(actorContext.User.Value) + ".json");
    }

    static bool TryValidate(ExplorerActorContext? actorContext, out string reasonCode)
    {
        // Missing ids or a non-positive generation are reported as unavailable before the
        // constants are compared. The constant comparison is ordinal and case-sensitive.
        if (actorContext is null || actorContext.Tenant.IsNone || actorContext.User.IsNone ||
            actorContext.MappingGeneration <= 0)
        {
            reasonCode = "EXPLORER_ACTOR_CONTEXT_UNAVAILABLE";
            return false;
        }
        if (!string.Equals(actorContext.AppId, AppId, StringComparison.Ordinal) ||
            !string.Equals(actorContext.SurfaceFamily, SurfaceFamily, StringComparison.Ordinal) ||
            !string.Equals(actorContext.SchemaVersion, SchemaVersion, StringComparison.Ordinal))
        {
            reasonCode = "EXPLORER_ACTOR_CONTEXT_MISMATCH";
            return false;
        }
        reasonCode = "";
        return true;
    }

    static string Key(Guid stableId)
    {
        // Hashes the id's hyphenated text with SHA-256 and keeps the first 32 lowercase hex
        // characters, 128 bits. The folder and file names therefore never contain the raw id.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(stableId.ToString("D")));
        return Convert.ToHexString(hash).ToLowerInvariant()[..32];
    }
}
