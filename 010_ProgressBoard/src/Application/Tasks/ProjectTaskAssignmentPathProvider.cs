/*
 * Works out where a project's task-assignment ledger and its backup live, and checks that path
 * against the storage root and the project root before the repositories receive it.
 */
namespace ProgressBoard.Application.Tasks;

public sealed record ProjectTaskAssignmentPathReceipt(Guid ProjectId, string CanonicalProjectRoot, string LedgerPath, string BackupPath);
public sealed class ProjectTaskAssignmentPathProvider(IProjectTaskInteractionRootAuthority authority)
{
    public ProjectTaskAssignmentPathReceipt Resolve(ProjectData project, string dataFolder)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (project.ProjectId == Guid.Empty) throw new InvalidOperationException("A stable project id is required.");
        // The authority supplies both roots; each is made canonical, and the project root must
        // equal or lie under the storage root.
        var receipt = authority.Resolve(project, dataFolder);
        var root = Canonical(receipt.CanonicalStorageRoot); var projectRoot = Canonical(receipt.CanonicalProjectRoot);
        if (!Within(root, projectRoot)) throw new InvalidOperationException("Project path escaped its authority root.");
        RejectReparse(projectRoot);
        // The folder name is the project id written as 32 hex digits without hyphens, giving one
        // folder per project.
        var assignment = Path.GetFullPath(Path.Combine(projectRoot, ".brilevio", "task-assignment", project.ProjectId.ToString("N")));
        if (!Within(projectRoot, assignment)) throw new InvalidOperationException("Assignment path escaped its project root.");
        var ledger = Path.Combine(assignment, "assignment-ledger.json");
        return new(project.ProjectId, projectRoot, ledger, Path.Combine(assignment, "assignment-ledger.previous.json"));
    }
    /// <summary>
    /// Trimming the trailing separator keeps the separator that Within appends from being doubled.
    /// </summary>
    private static string Canonical(string? value) => string.IsNullOrWhiteSpace(value) ? throw new InvalidOperationException("No root.") : Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
    /// <summary>
    /// Case-insensitive match on whole path segments: root D:\data accepts D:\data and D:\data\x
    /// but not D:\database.
    /// </summary>
    private static bool Within(string root, string candidate) => candidate.Equals(root, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    private static void RejectReparse(string path)
    {
        // Walks from the project root up through its parents while each one exists, and throws at
        // the first reparse point, such as a symbolic link or junction.
        for (var item = new DirectoryInfo(path); item is not null && item.Exists; item = item.Parent)
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Reparse point rejected.");
    }
}
