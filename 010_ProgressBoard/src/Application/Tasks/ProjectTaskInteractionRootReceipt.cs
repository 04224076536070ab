/*
 * Works out where a project's task interaction ledger and its backup live on disk, then wires a
 * service and repository to that ledger. The root authority supplies a storage root and a project
 * root. The path provider canonicalizes both roots and requires the project root to sit inside the
 * storage root. It also refuses reparse points on the project root and its existing ancestors. It
 * then builds a folder named after the project id under that root. The composition resolves these
 * paths first and only then builds the JSON repository and the service over the ledger path.
 */
namespace ProgressBoard.Application.Tasks;

/// <summary>The storage root and project root for a project's task interaction ledger.</summary>
public sealed record ProjectTaskInteractionRootReceipt(string CanonicalStorageRoot, string CanonicalProjectRoot);

/// <summary>Exact path receipt for a project's task interaction ledger and its backup.</summary>
public sealed record ProjectTaskInteractionPathReceipt(Guid ProjectId, string CanonicalProjectRoot, string LedgerPath, string BackupPath);

/// <summary>Resolves the root of a loaded project from its project folder.</summary>
public sealed class ProjectFolderTaskInteractionRootAuthority : IProjectTaskInteractionRootAuthority
{
    public ProjectTaskInteractionRootReceipt Resolve(ProjectData project, string dataFolder)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The same folder is returned as both storage and project root, so the provider's root
        // containment check always passes for this authority.
        var root = Path.GetFullPath(ProjectFolder.PathFor(dataFolder, project));
        return new(root, root);
    }
}

/// <summary>Resolves deterministic child paths and rejects reparse points before any ledger I/O.</summary>
public sealed class ProjectTaskInteractionPathProvider(IProjectTaskInteractionRootAuthority authority)
{
    public ProjectTaskInteractionPathReceipt Resolve(ProjectData project, string dataFolder)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (project.ProjectId == Guid.Empty) throw new InvalidOperationException("A stable project id is required.");
        var root = authority.Resolve(project, dataFolder);
        // Trailing separators are trimmed so that IsWithin's root + separator test does not see a
        // doubled separator, as in C:\data\p\\.
        var storageRoot = CanonicalDirectory(root.CanonicalStorageRoot);
        var projectRoot = CanonicalDirectory(root.CanonicalProjectRoot);
        if (!IsWithin(storageRoot, projectRoot)) throw new InvalidOperationException("Project path escaped its authority root.");
        // The check runs on the project root before the ledger folder path is built, so a linked
        // folder is rejected before any ledger I/O.
        RejectReparsePoints(projectRoot);
        // The "N" format writes the id as 32 hex digits without hyphens, so the folder name has no
        // separators to combine with the path.
        var folder = Path.GetFullPath(Path.Combine(projectRoot, ".nws", "task-interaction", project.ProjectId.ToString("N")));
        // The result of GetFullPath is checked again, so a combined path that resolved outside the
        // project root is refused.
        if (!IsWithin(projectRoot, folder)) throw new InvalidOperationException("Ledger path escaped its project root.");
        var ledger = Path.Combine(folder, "ledger.json");
        // The backup path is the ledger path with a suffix added, for example
        // .../ledger.json.previous next to .../ledger.json.
        return new(project.ProjectId, projectRoot, ledger, ledger + ".previous");
    }
    private static string CanonicalDirectory(string value) { if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Path authority returned no root."); return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value)); }
    /// <summary>
    /// The comparison ignores case, and the separator is required after a prefix, so a root of
    /// C:\data\p contains C:\data\p\x but not C:\data\p2.
    /// </summary>
    private static bool IsWithin(string root, string candidate) => candidate.Equals(root, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    private static void RejectReparsePoints(string path)
    {
        // The walk goes up parent by parent and stops at the first directory that does not exist.
        // If the project root does not exist yet, nothing is checked.
        for (var directory = new DirectoryInfo(path); directory is not null && directory.Exists; directory = directory.Parent)
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Reparse points are not accepted for the ledger root.");
    }
}

/// <summary>Explicit production dependency injection; no default providers or free-form authorities.</summary>
public sealed class TaskInteractionProductionComposition(ProjectTaskInteractionPathProvider paths, ProgressBoard.Core.Session.ICapabilityAuthorizer authorizer, ITaskInteractionAuthoritySource authoritySource, ITaskInteractionAuthorityVerifier authorityVerifier, IMonotonicTaskClock clock)
{
    public (TaskInteractionService Service, JsonTaskInteractionAtomicRepository Repository, ProjectTaskInteractionPathReceipt Paths) Create(ProjectData project, string dataFolder)
    {
        // Path resolution throws before any repository is created, so a rejected path never leaves
        // a repository or service behind.
        var path = paths.Resolve(project, dataFolder);
        var repository = new JsonTaskInteractionAtomicRepository(path.LedgerPath);
        return (new TaskInteractionService(authorizer, authoritySource, authorityVerifier, repository, clock), repository, path);
    }
}
